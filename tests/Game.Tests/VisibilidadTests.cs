using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>In the mapa scene: on the client, NPC ships, monsters and loot show only on the player's map and inside its vision.</summary>
public class VisibilidadTests : MundoBase
{
    static bool Visto(Component c) => c.GetComponentsInChildren<SpriteRenderer>().Any(r => r.enabled);

    [Fact]
    public void BarcosNpcMonstruosYBotinSoloSeVenEnTuMapaYDentroDeTuVision()
    {
        Zarpar(60);
        Yo.transform.position = Libre();   // open water inside the NPCs' patrol box, wherever the ship came out
        NPCBarco npcAca = Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).First(n => n.mapaActual == "Mapa_1_1");
        NPCBarco npcAlla = Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).First(n => n.mapaActual == "Mapa_1_2");
        Cofre cofreAca = Object.FindObjectsByType<Cofre>(FindObjectsSortMode.None).First(c => c.mapa == "Mapa_1_1");
        Cofre cofreAlla = Object.FindObjectsByType<Cofre>(FindObjectsSortMode.None).First(c => c.mapa == "Mapa_1_2");
        Monster monstruoAlla = null;
        Esperar(() => (monstruoAlla = Object.FindObjectsByType<Monster>(FindObjectsSortMode.None).FirstOrDefault(m => m.mapaActual == "Mapa_1_2")) != null);
        // All the maps share one place in the world: the other map's ship and chest sit right beside this map's ones.
        void Cerca(float dx)
        {
            Vector3 p = Yo.transform.position;
            npcAca.transform.position = npcAlla.transform.position = p + new Vector3(dx, 2f, 0f);
            cofreAca.transform.position = cofreAlla.transform.position = p + new Vector3(dx, -2f, 0f);
            monstruoAlla.transform.position = p + new Vector3(-dx, 0f, 0f);
        }

        Cerca(3f);
        Esperar(() => Visto(npcAca) && Visto(cofreAca));
        Assert.False(Visto(npcAlla) || Visto(cofreAlla) || Visto(monstruoAlla));
        // Nor can the other map's monster be clicked: the player's target stays empty.
        consola.Ejecutar(System.FormattableString.Invariant($"mar {monstruoAlla.transform.position.x} {monstruoAlla.transform.position.y}"));
        Cuadros(2);
        Assert.Null(Yo.GetComponent<JugadorCombate>().objetivoActual);

        Cerca(Pos.x > 0f ? -30f : 30f);   // beyond the 18 × 12 vision ellipse, towards the middle (within ±32 from |x| ≤ 28)
        Esperar(() => !Visto(npcAca) && !Visto(cofreAca));
        Assert.False(Visto(npcAlla) || Visto(cofreAlla));
    }
}
