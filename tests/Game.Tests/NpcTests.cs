using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>NPC ships on the server: the PvE claim of the first attacker and the kill reward.</summary>
public class NpcTests : CombateBase
{
    // Balandros de 100: tres balas.
    public NpcTests() : base(d => d["npcs"][0]["hp"] = 100) { }

    [Fact]
    public void ElPrimeroQueDisparaSeQuedaElNpcEnPveYAlHundirloCobraSuBotin()
    {
        Zarpar();
        Cuenta("ana");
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
        Esperar(() => npc == null || npc.hp <= 0);
        Match botin = null;
        Esperar(() => (botin = salida.ToArray().Select(l => Regex.Match(l, "^💰 Ganó recompensa: (\\d+) oro, 15 exp")).FirstOrDefault(m => m.Success)) != null);
        int oro = int.Parse(botin.Groups[1].Value);
        Assert.InRange(oro, 20, 60);
        Esperar(() => Recurso("oro") >= 5000 + oro && Recurso("exp") >= 15);   // (plus any sparkle met on the way)
        Assert.Equal(5000, (int)Post("get_recursos.php", ("id_usuario", "2"))["oro"]);
        Assert.Empty(errores);
    }
}
