using System;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The chat at sea, typed in the chat box, routed by the server to the players of each channel.</summary>
public class ChatRedTests : EnElMar
{
    public ChatRedTests() : base(d => d["ajustes"]["coste_crear_clan"] = 1000) { }

    static string[] Llegado(NetworkConnectionToClient c, string canal) =>
        c.Recibidos.OfType<ChatRecibirMessage>().Where(m => m.canal == canal).Select(m => m.autor + ": " + m.texto).ToArray();

    void Decir(string canal, string texto)
    {
        // The server drops a second line from one player within 1.25 s.
        DateTime fin = DateTime.Now.AddSeconds(1.3);
        while (DateTime.Now < fin) Cuadros(1);
        Ordenes("clic ChatCanal" + canal, "escribir ChatInput " + texto, "enviar ChatInput");
        Cuadros(3);
    }

    [Fact]
    public void ClanSoloALosSuyosBarcoSoloEnSuMapaYComoGlobo()
    {
        int pepe = Cuenta("pepe");
        var clan = Post("clan_accion.php", ("idUsuario", pepe.ToString()), ("accion", "crear"), ("nombre", "Hermanos"), ("tag", "HDM"));
        int clanId = (int)clan["clan_id"];
        JugadorDatos yo = Entrar("pepe", crearCuenta: false);
        // Opening the clan panel fetches the clan at once (the background poll runs every 8 s); the ship takes its tag.
        Ordenes("clic BtnClan");
        Esperar(() => yo.GetComponent<MostrarNombreEnPrefab>().clanId == clanId);
        Ordenes("clic BtnCerrarPanel");

        var ana = OtroJugador(901, "ana", yo.mapaActual, clanId, "HDM");     // same clan, same map
        var luis = OtroJugador(902, "luis", "Tortuga_1");                   // no clan, another map

        Decir("Clan", "a las armas");
        Assert.Equal(new[] { "pepe: a las armas" }, Llegado(ana, "clan"));
        Assert.Empty(Llegado(luis, "clan"));
        Assert.Contains("[Clan] pepe: a las armas", Texto("ChatLog"));

        Decir("Barco", "ahoy");
        Assert.Equal(new[] { "pepe: ahoy" }, Llegado(ana, "barco"));
        Assert.Empty(Llegado(luis, "barco"));
        // On the own screen the ship line is a bubble over the own ship, not a chat-log line.
        Assert.Equal("ahoy", yo.transform.Find("ChatBurbujaWorld").GetComponentInChildren<TextMeshProUGUI>().text);
        Assert.DoesNotContain("ahoy", Texto("ChatLog"));

        Decir("Global", "hola a todos");
        Assert.Equal(new[] { "pepe: hola a todos" }, Llegado(luis, "global"));
        Assert.Empty(errores);
    }
}
