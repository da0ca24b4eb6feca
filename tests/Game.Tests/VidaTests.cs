using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>Jobs 37–39: taking hits and sinking, respawning, repairing with kits.</summary>
public class VidaTests : MarPrueba
{
    public VidaTests() : base(d => d["npcs"][0]["hp"] = 5000) { }

    string VidaGuardada() => System.Text.RegularExpressions.Regex.Match(
        Post("login.php", ("usuario", "pepe"), ("password", "clave1"), ("version", Application.version)), "\"vida_actual\":(\\d+)").Groups[1].Value;

    [Fact]
    public void ElBalandroRespondeAlFuegoYHundeElBarcoQueQuedaAnotadoEnElCuaderno()
    {
        Entrar(vida: 30);
        var vida = Yo.GetComponent<JugadorVida>();
        Assert.Equal(30, vida.hp);
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Time.timeScale = 5f;
        Ordenes("tecla F");
        // El balandro contesta con 25 por disparo; la vida se guarda 1.5 s después.
        Esperar(() => vida.hp < 30);
        Assert.Equal(5, vida.hp);
        Esperar(() => VidaGuardada() == "5");
        Esperar(() => vida.estaMuerto);
        Assert.Equal(0, vida.hp);
        Assert.Equal("Fuiste hundido por el NPC Balandro pirata.", NotificationManager.instance.textoNotificacion.text);
        Esperar(() => GameObject.Find("Panel/panelReaparecer") != null);
        Esperar(() => Get("obtener_registros.php?id_usuario=1").Contains("Te hundió el NPC Balandro pirata"));
        Assert.Empty(errores);
    }

    /// <summary>Provokes a balandro and lets it sink the ship (entered with 30 HP).</summary>
    JugadorVida Hundirse()
    {
        Entrar(vida: 30);
        var vida = Yo.GetComponent<JugadorVida>();
        ApuntarA(Npc().transform);
        Time.timeScale = 5f;
        Ordenes("tecla F");
        Esperar(() => vida.estaMuerto && GameObject.Find("Panel/panelReaparecer") != null);
        return vida;
    }

    [Fact]
    public void TrasLaCuentaAtrasElBotonReaparecerDevuelveElBarcoAlAguaConEl7PorCiento()
    {
        JugadorVida vida = Hundirse();
        // Hundido en combate: el botón espera 10 s.
        Ordenes("clic botonAparecer");
        Motor.Cuadro();
        Assert.True(vida.estaMuerto);
        Esperar(() => GameObject.Find("panelReaparecer/textoCuentaRegresiva").GetComponent<TMPro.TMP_Text>().text == "¡Listo!");
        Time.timeScale = 1f;
        Ordenes("clic botonAparecer");
        Esperar(() => !vida.estaMuerto);
        Assert.Equal(140, vida.hp);   // 7 % de 2000
        Esperar(() => GameObject.Find("Panel/panelReaparecer") == null);
        Assert.Equal("Mapa_1_1", Yo.GetComponent<JugadorDatos>().mapaActual);
        Assert.True(Yo.GetComponent<Collider2D>().enabled);
        Esperar(() => VidaGuardada() == "140");
        Assert.Empty(errores);
    }

    [Fact]
    public void LaTeclaRGastaUnKitYReparaElCascoHastaQueOtraRLaDetiene()
    {
        Entrar(vida: 500);
        var vida = Yo.GetComponent<JugadorVida>();
        Esperar(() => SessionManager.instance.reparar == 3);
        Time.timeScale = 4f;
        Ordenes("tecla R");
        Esperar(() => vida.hp > 500);
        int tick = vida.hp - 500;
        Esperar(() => vida.hp >= 500 + 2 * tick);
        Assert.Equal(2, SessionManager.instance.reparar);
        Esperar(() => Post("get_recursos.php", ("id_usuario", "1")).Contains("\"reparar\":2"));

        Ordenes("tecla R");
        Motor.Cuadro();
        int parado = vida.hp;
        Cuadros(1.5);
        Assert.Equal(parado, vida.hp);
        Assert.Equal(2, SessionManager.instance.reparar);
        Assert.Empty(errores);
    }

    [Fact]
    public void HundirAOtroJugadorEnMapaPvpLeDaPbAlAtacanteYSeLoQuitaALaVictima()
    {
        Entrar("Mapa_5_1");
        Assert.Contains("\"ok\"", Post("register.php", ("usuario", "ana"), ("correo", "ana@mar.com"), ("password", "clave2"), ("version", Application.version)));
        NetworkClient.ConectarOtro();
        JugadorDatos ana = null;
        Esperar(() => (ana = Object.FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None).FirstOrDefault(j => !j.isLocalPlayer)) != null);
        ana.CmdAsignarDatos(2, 1, 40, "Mapa_5_1", 30, 2000, 5);
        var vidaAna = ana.GetComponent<JugadorVida>();
        Esperar(() => ana.mapaActual == "Mapa_5_1" && vidaAna.hp == 30);
        Cuadros(0.5);
        // Lejos de las torres de la isla.
        ana.transform.position = new Vector3(-40f, -40f, 0f);
        ApuntarA(ana.transform);
        Ordenes("tecla F");
        Esperar(() => vidaAna.estaMuerto);
        Esperar(() => Get("obtener_registros.php?id_usuario=1").Contains("Hundiste a ID 2 (ID 2). +10 PB"));
        Esperar(() => Get("obtener_registros.php?id_usuario=2").Contains("Te hundió pepe (ID 1). -5 PB"));
        Assert.Empty(errores);
    }
}
