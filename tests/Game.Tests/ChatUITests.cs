/*
 * Runs the chat box on a bare client: the constructor loads an empty "mapa" scene, adds ChatUI and
 * a NetworkManager, starts a client without a player and runs one frame, and Dispose removes them
 * all, plus any ChatRed instance. One test swaps the server's ChatEnviarMessage handler to capture
 * what the input field sends. The other registers the client's chat handlers and sends
 * ChatRecibirMessage over the server's local connection, then reads the text of "ChatLog".
 */
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class ChatUITests : Entorno
{
    readonly NetworkManager red;
    readonly ChatUI chat;

    public ChatUITests()
    {
        SceneManager.Constructores["mapa"] = () => { };
        SceneManager.CargarAhora("mapa");
        chat = new GameObject("ChatUIManager").AddComponent<ChatUI>();
        red = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // No player object is spawned, so these tests rely on the connection alone.
        red.autoCreatePlayer = false;
        red.StartClient();
        Motor.Cuadro();
    }

    public override void Dispose()
    {
        red.StopHost();
        Object.DestroyImmediate(red.gameObject);
        Object.DestroyImmediate(chat.gameObject);
        // ChatRed.Instance is null when a test never registered the client handlers, so it is only
        // destroyed when present.
        if (ChatRed.Instance != null) Object.DestroyImmediate(ChatRed.Instance.gameObject);
        Motor.DescargarEscena();
        SceneManager.Constructores.Remove("mapa");
        base.Dispose();
    }

    static string Registro() => GameObject.Find("ChatLog").GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void EscribirYEnviarMandaElTextoPorElCanalElegido()
    {
        var recibidos = new List<ChatEnviarMessage>();
        // The captured messages are only recorded, never routed; false lets them through without
        // authentication.
        NetworkServer.ReplaceHandler<ChatEnviarMessage>((c, m) => recibidos.Add(m), false);
        GameObject.Find("ChatCanalBarco").GetComponent<Button>()
            .OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        TMP_InputField campo = GameObject.Find("ChatInput").GetComponent<TMP_InputField>();

        campo.Escribir("hola barco");
        // Mientras se escribe, los atajos de teclado (reparar, 1-9) quedan bloqueados.
        Assert.True(ChatUI.EstaEscribiendo());
        campo.Enviar();
        Assert.False(ChatUI.EstaEscribiendo());
        Assert.Equal("", campo.text);
        // Un envío en blanco no sale.
        campo.Escribir("   ");
        campo.Enviar();
        // One frame delivers what was sent. Exactly one message must arrive, so the
        // whitespace-only send never left the client.
        Motor.Cuadro();

        ChatEnviarMessage m = Assert.Single(recibidos);
        Assert.Equal(("barco", "hola barco"), (m.canal, m.texto));
    }

    [Fact]
    public void LoQueLlegaSeVePorCanalYSoloLasUltimasVeinteLineas()
    {
        ChatRed.RegistrarCliente();
        NetworkConnectionToClient yo = NetworkServer.localConnection;
        yo.Send(new ChatRecibirMessage { canal = "global", autor = "Ana", texto = "hola" });
        yo.Send(new ChatRecibirMessage { canal = "clan", autor = "Bea", texto = "al ataque" });
        yo.Send(new ChatRecibirMessage { canal = "global", autor = "Admin", texto = "reinicio", esModerador = true });
        // Lo de barco va solo en globo sobre el barco, no al registro.
        yo.Send(new ChatRecibirMessage { canal = "barco", autor = "Cid", idAutor = 9, texto = "globo" });
        yo.Send(new ChatRecibirMessage { canal = "aviso", autor = "Sistema", texto = "Pepe ha sido Kick" });
        Motor.Cuadro();
        // Global lines carry no prefix, clan lines "[Clan] ", moderator lines "[MOD] " and notices
        // "⚠ ". The barco line is absent, which leaves four lines.
        Assert.Equal("Ana: hola\n[Clan] Bea: al ataque\n[MOD] Admin: reinicio\n⚠ Pepe ha sido Kick", Registro());

        // Four lines are already there, so this makes 4 + MaxEnPantalla received. Only the last
        // MaxEnPantalla stay, and the first shown is "Ana: m0".
        for (int i = 0; i < ChatRed.MaxEnPantalla; i++)
            yo.Send(new ChatRecibirMessage { canal = "global", autor = "Ana", texto = "m" + i });
        Motor.Cuadro();
        string[] lineas = Registro().Split('\n');
        Assert.Equal(ChatRed.MaxEnPantalla, lineas.Length);
        Assert.Equal("Ana: m0", lineas[0]);

        // Sesión de red nueva (GameNetworkManager.OnStartClient): registro vacío.
        chat.ReiniciarSesionChat();
        Assert.Equal("", Registro());
    }
}
