using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>The boss event driven from the admin panel (admin_evento_jefe.php → evento_jefe_poll.php), its
/// engine on the server, its state on a player's screen and the "Bala Evento" toggle.</summary>
public class EventoJefeTests : PartidaBase
{
    const string Definicion = "{\"nombreEvento\":\"Asalto\",\"mapa\":\"Mapa_1_1\",\"duracionSegundos\":300,\"cantidadAyudantes\":3," +
        "\"esbirrosParaJefe\":2,\"nombreJefe\":\"Barbanegra\",\"jefeHp\":900,\"porcentajeReducirNormales\":0.5}";

    static NPCBarco[] Npcs(int rol, string mapa = "Mapa_1_1") =>
        Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).Where(n => n.rolEventoNpc == rol && n.mapaActual == mapa && n.hp > 0).ToArray();

    static EventoJefeServidor Evento => EventoJefeServidor.Instance;

    [Fact]
    public void ElPanelEmpiezaElEventoEnElServidorYAlFinalizarloVuelvenLosNormales()
    {
        ServidorDedicado();
        Esperar(() => Npcs(0).Length >= 4);
        int normales = Npcs(0).Length;

        Assert.Contains("empezar", Post("admin_evento_jefe.php", ("accion", "empezar"), ("definicion", Definicion)));
        Esperar(() => Evento != null && Evento.EventoActivo && !Evento.Poblando && Npcs(1).Length == 3);
        // La mitad de los normales del mapa deja sitio a los esbirros; los otros mapas no tienen evento.
        Assert.Equal(normales - normales / 2, Npcs(0).Length);
        Assert.Empty(Npcs(1, "Mapa_1_2"));
        Assert.StartsWith("Asalto | Esbirros: 3", Evento.textoEstadoEvento);

        Assert.Contains("finalizar", Post("admin_evento_jefe.php", ("accion", "finalizar")));
        Esperar(() => !Evento.EventoActivo && Npcs(1).Length == 0 && Npcs(0).Length == normales);
        Assert.Empty(errores);
    }

    [Fact]
    public void LosEsbirrosHundidosLlamanAlJefeYSuMuerteReabreLaCuenta()
    {
        ServidorDedicado();
        Evento.TryIniciarEventoDesdePoll(Definicion);
        Esperar(() => Evento.EventoActivo && !Evento.Poblando && Npcs(1).Length == 3);
        // Un cañón en el mismo mapa (el daño exige atacante y objetivo en el mismo mapa).
        var canon = new GameObject("Canon");
        canon.transform.SetParent(MapasDesdeAdmin.Buscar("Mapa_1_1"), false);

        Npcs(1)[0].RecibirDanio(10000, canon);
        Cuadros(0.2f);
        Assert.Empty(Npcs(2));
        Npcs(1)[0].RecibirDanio(10000, canon);
        Esperar(() => Npcs(2).Length == 1);
        NPCBarco jefe = Npcs(2)[0];
        Assert.Equal(("Barbanegra", 900), (jefe.nombre, jefe.hp));
        // Los esbirros perdidos se reponen aunque el jefe esté en el agua.
        Esperar(() => Npcs(1).Length == 3);

        // Mientras vive el jefe, los esbirros no cuentan para otro; al hundirlo la cuenta empieza de cero.
        Npcs(1)[0].RecibirDanio(10000, canon);
        jefe.RecibirDanio(10000, canon);
        Cuadros(0.5f);
        Assert.Empty(Npcs(2));
        Npcs(1)[0].RecibirDanio(10000, canon);
        Cuadros(0.3f);
        Assert.Empty(Npcs(2));
        Npcs(1)[0].RecibirDanio(10000, canon);
        Esperar(() => Npcs(2).Length == 1);
    }

    [Fact]
    public void ElJugadorVeElEventoSuTiempoYLaCuentaHastaElJefe()
    {
        Entrar();
        Assert.Contains("empezar", Post("admin_evento_jefe.php", ("accion", "empezar"), ("definicion", Definicion)));
        Esperar(() => Texto("EventoInfoPanel/Texto").Contains("Esbirro: 3/3"));
        string panel = Texto("EventoInfoPanel/Texto");
        Assert.StartsWith("<b>Asalto</b>", panel);
        Assert.Matches("[45]:[0-9]{2}", panel);

        var canon = new GameObject("Canon");
        canon.transform.SetParent(MapasDesdeAdmin.Buscar("Mapa_1_1"), false);
        Npcs(1)[0].RecibirDanio(10000, canon);
        Esperar(() => Texto("EventoInfoPanel/Texto").Contains("Faltan 1 para que aparezca Barbanegra"));

        Post("admin_evento_jefe.php", ("accion", "finalizar"));
        Esperar(() => GameObject.Find("EventoInfoPanel") == null);
        Assert.False(EventoJefeServidor.ClienteEventoActivo);
    }

    [Fact]
    public void LaCasillaBalaEventoCambiaLaBalaDelBarco()
    {
        var combate = Entrar().GetComponent<JugadorCombate>();
        Ordenes("clic Bala Evento");
        Assert.Equal(1, combate.tipoBalaLocal);
        Ordenes("clic Bala Evento");
        Assert.Equal(0, combate.tipoBalaLocal);
    }
}
