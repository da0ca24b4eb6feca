using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Job 22 in the mapa scene: on the client, NPC ships and loot show only on the player's map and inside its vision.</summary>
public class VisibilidadTests : MundoBase
{
    static bool Visto(Component c) => c.GetComponentsInChildren<SpriteRenderer>().Any(r => r.enabled);

    [Fact]
    public void BarcosNpcYBotinSoloSeVenEnTuMapaYDentroDeTuVision()
    {
        Zarpar(60);
        NPCBarco npcAca = Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).First(n => n.mapaActual == "Mapa_1_1");
        NPCBarco npcAlla = Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).First(n => n.mapaActual == "Mapa_1_2");
        Cofre cofreAca = Object.FindObjectsByType<Cofre>(FindObjectsSortMode.None).First(c => c.mapa == "Mapa_1_1");
        Cofre cofreAlla = Object.FindObjectsByType<Cofre>(FindObjectsSortMode.None).First(c => c.mapa == "Mapa_1_2");
        // All the maps share one place in the world: the other map's ship and chest sit right beside this map's ones.
        void Cerca(float dx)
        {
            Vector3 p = Yo.transform.position;
            npcAca.transform.position = npcAlla.transform.position = p + new Vector3(dx, 2f, 0f);
            cofreAca.transform.position = cofreAlla.transform.position = p + new Vector3(dx, -2f, 0f);
        }

        Cerca(3f);
        Esperar(() => Visto(npcAca) && Visto(cofreAca));
        Assert.False(Visto(npcAlla) || Visto(cofreAlla));

        Cerca(30f);   // beyond the 18 × 12 vision ellipse
        Esperar(() => !Visto(npcAca) && !Visto(cofreAca));
        Assert.False(Visto(npcAlla) || Visto(cofreAlla));
    }
}
