using System.Linq;
using System.Text.Json.Nodes;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>Taking hits and sinking (PvP accounting included), respawning, repairing with kits, the repair
/// bullet on an ally.</summary>
public class VidaTests : CombateBase
{
    public VidaTests() : base(d => d["npcs"][0]["hp"] = 5000) { }

    int VidaGuardada() => (int)Post("login.php", ("usuario", "pepe"), ("password", "clave1"), ("version", Application.version))["vida_actual"];

    bool EnCuaderno(int id, string linea) => Get("obtener_registros.php?idUsuario=" + id)["registros"].AsArray()
        .Any(r => ((string)r["descripcion"]).Contains(linea));

    /// <summary>ana (id 2) joins as a second connection, on the map and with the hull given, as her client sends them.</summary>
    JugadorDatos Ana(string mapa, int vida)
    {
        Cuenta("ana");
        NetworkClient.ConectarOtro();
        JugadorDatos ana = null;
        Esperar(() => (ana = Object.FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None).FirstOrDefault(j => !j.isLocalPlayer)) != null);
        ana.CmdAsignarDatos(2, 1, 40, mapa, vida, 2000, 5);
        Esperar(() => ana.mapaActual == mapa && ana.GetComponent<JugadorVida>().hp == vida);
        return ana;
    }

    [Fact]
    public void HundirAOtroJugadorLeDaPbAlAtacanteYSeLoQuitaALaVictima()
    {
        // Mapa_5_1: zona 5, donde los jugadores pueden pegarse.
        Zarpar("Mapa_5_1");
        JugadorDatos ana = Ana("Mapa_5_1", 30);
        var vidaAna = ana.GetComponent<JugadorVida>();
        // Lejos de los balandros y de las torres de la isla.
        ana.transform.position = new Vector3(-40f, -40f, 0f);
        ApuntarA(ana.transform);
        Ordenes("tecla F");
        Esperar(() => vidaAna.estaMuerto);
        // registrar_hundimiento.php: +10 PB a pepe, −5 a ana, y sus líneas en el cuaderno.
        Esperar(() => EnCuaderno(1, "(ID 2). +10 PB") && EnCuaderno(2, "Te hundió pepe (ID 1). -5 PB"));
        Assert.Empty(errores);
    }

    [Fact]
    public void HundidoPorUnBalandroTrasLaCuentaAtrasReapareceConEl7PorCiento()
    {
        Zarpar(vida: 30);
        var vida = Yo.GetComponent<JugadorVida>();
        Assert.Equal(30, vida.hp);
        ApuntarA(Npc().transform);
        Ordenes("tecla F");
        // El balandro contesta con 25 por disparo; la vida se guarda 1.5 s después.
        Esperar(() => vida.hp == 5);
        Esperar(() => VidaGuardada() == 5);
        Esperar(() => vida.estaMuerto && GameObject.Find("Panel/panelReaparecer") != null);
        Assert.Equal("Fuiste hundido por el NPC Balandro pirata.", NotificationManager.instance.textoNotificacion.text);
        Esperar(() => EnCuaderno(1, "Te hundió el NPC Balandro pirata"));

        // Hundido en combate: el botón espera 10 s.
        Ordenes("clic botonAparecer");
        Assert.True(vida.estaMuerto);
        Esperar(() => Texto("panelReaparecer/textoCuentaRegresiva") == "¡Listo!");
        Ordenes("clic botonAparecer");
        Esperar(() => !vida.estaMuerto);
        Assert.Equal(140, vida.hp);   // 7 % de 2000
        Esperar(() => GameObject.Find("Panel/panelReaparecer") == null);
        Assert.Equal("Mapa_1_1", Yo.GetComponent<JugadorDatos>().mapaActual);
        Assert.True(Yo.GetComponent<Collider2D>().enabled);
        Esperar(() => VidaGuardada() == 140);
        Assert.Empty(errores);
    }

    [Fact]
    public void LaTeclaRGastaUnKitYReparaHastaQueOtraLaDetieneYLaHTambien()
    {
        Zarpar(vida: 500);
        var vida = Yo.GetComponent<JugadorVida>();
        Yo.transform.position = new Vector3(-40f, -40f, 0f);   // lejos de los balandros
        Esperar(() => SessionManager.instance.reparar == 3);
        Ordenes("tecla R");
        Esperar(() => vida.hp > 500);
        Assert.Equal(2, SessionManager.instance.reparar);
        Esperar(() => Recurso("reparar") == 2);

        Ordenes("tecla R");
        Assert.False(vida.EstaReparandoLocal);
        int parado = vida.hp;

        Ordenes("tecla H");
        Esperar(() => vida.hp > parado);
        Assert.Equal(1, SessionManager.instance.reparar);
        Esperar(() => Recurso("reparar") == 1);
        Assert.Empty(errores);
    }

    [Fact]
    public void LaBalaReparadoraElegidaEnElHudCuraAUnAliadoYGastaUna()
    {
        // pepe lleva 5 balas reparadoras; ana entra herida en el mismo mapa.
        Zarpar(antesDelLogin: () => Post("actualizar_municion_combate.php", ("id_usuario", "1"), ("stock_balas", "{\"3\":5}")));
        Esperar(() => Combate.StockTipo(3) == 5);
        var vidaAna = Ana("Mapa_1_1", 1000).GetComponent<JugadorVida>();
        vidaAna.transform.position = new Vector3(-40f, -40f, 0f);
        ApuntarA(vidaAna.transform, 2f);
        Ordenes("clic BtnBalas", "clic BtnMunTipo3", "tecla F");
        Esperar(() => vidaAna.hp > 1000);
        // cura_hp 1500 con la habilidad de cura base: hasta el máximo.
        Assert.Equal(2000, vidaAna.hp);
        Assert.Equal(4, Combate.StockTipo(3));
        Esperar(() => Stock(3) == 4);
        Assert.Empty(errores);
    }
}
