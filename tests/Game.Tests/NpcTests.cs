using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>Jobs 43–44: NPC ships on the server: the PvE claim of the first attacker, the kill reward, and the spawner
/// that fills and tops up each map from obtener_npcs.php.</summary>
public class NpcTests : MarPrueba
{
    // Balandros de 100: tres balas.
    public NpcTests() : base(d => d["npcs"][0]["hp"] = 100) { }

    static string Oro(string recursos) => System.Text.RegularExpressions.Regex.Match(recursos, "\"oro\":(\\d+)").Groups[1].Value;

    [Fact]
    public void ElPrimeroQueDisparaSeQuedaElNpcEnPveYAlHundirloCobraSuBotin()
    {
        Entrar();
        Assert.Contains("\"ok\"", Post("register.php", ("usuario", "ana"), ("correo", "ana@mar.com"), ("password", "clave2"), ("version", Application.version)));
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Ordenes("tecla F");
        Esperar(() => npc.hp < 100);
        int tras1 = npc.hp;

        // ana (otra conexión) llega y dispara al mismo balandro: el servidor lo rechaza.
        NetworkClient.ConectarOtro();
        JugadorDatos ana = null;
        Esperar(() => (ana = Object.FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None).FirstOrDefault(j => !j.isLocalPlayer)) != null);
        ana.CmdAsignarDatos(2, 1, 40, "Mapa_1_1", 2000, 2000, 1);
        Esperar(() => ana.mapaActual == "Mapa_1_1" && ana.GetComponent<JugadorVida>().hp == 2000);
        ana.transform.position = npc.transform.position + new Vector3(-1.5f, 0f, 0f);
        typeof(JugadorCombate).GetMethod("CmdDisparar", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(ana.GetComponent<JugadorCombate>(), new object[] { npc.netIdentity, 0, 0 });
        Assert.Equal(tras1, npc.hp);
        // (el aviso va a ana; aquí su cliente comparte el proceso y la pantalla)
        Assert.Equal(NPCBarco.MsgPveNpcAsegurado, NotificationManager.instance.textoNotificacion.text);

        // pepe lo termina y cobra: 20–60 de oro y 15 de EXP, guardados en el servicio; ana nada.
        Time.timeScale = 4f;
        Esperar(() => npc == null || npc.hp <= 0);
        System.Text.RegularExpressions.Match botin = null;
        Esperar(() => (botin = salida.Select(l => System.Text.RegularExpressions.Regex.Match(l, "^💰 Ganó recompensa: (\\d+) oro, 15 exp")).FirstOrDefault(m => m.Success)) != null);
        Assert.InRange(int.Parse(botin.Groups[1].Value), 20, 60);
        Esperar(() => int.Parse(Oro(Post("get_recursos.php", ("id_usuario", "1")))) >= 5000 + int.Parse(botin.Groups[1].Value));
        Assert.Equal("5000", Oro(Post("get_recursos.php", ("id_usuario", "2"))));
        Assert.Empty(errores);
    }

    static int Vivos(string mapa, int id) => Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None)
        .Count(n => n.mapaActual == mapa && n.npcId == id && n.hp > 0);

    [Fact]
    public void CadaMapaTieneLosNpcsDeSuPlantillaYUnHundidoSeReponeEnLaRevision()
    {
        Entrar();
        Esperar(() => Vivos("Mapa_1_1", 1) == 6 && Vivos("Mapa_1_2", 2) == 5 && Vivos("Mapa_5_1", 3) == 5);
        NPCBarco npc = Npc();
        Assert.Equal("Balandro pirata", npc.nombre);
        Assert.Equal((100, 100), (npc.hp, npc.hpMax));
        Assert.Equal(25, npc.danioAtaque);

        ApuntarA(npc.transform);
        Ordenes("tecla Q");
        Esperar(() => npc == null);
        Assert.Equal(5, Vivos("Mapa_1_1", 1));
        // La revisión (cada 60 s) repone solo el que falta.
        Time.timeScale = 30f;
        Esperar(() => Vivos("Mapa_1_1", 1) == 6, 5);
        Assert.Equal(5, Vivos("Mapa_1_2", 2));
        Assert.Empty(errores);
    }
}
