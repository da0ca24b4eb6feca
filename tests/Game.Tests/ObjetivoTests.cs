using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Jobs 41–42: the selection frame on a clicked target and the combat bar of the target under fire.</summary>
public class ObjetivoTests : MarPrueba
{
    public ObjetivoTests() : base(d => d["npcs"][0]["hp"] = 2000) { }

    static GameObject Marco(NPCBarco n) => n.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "MarcoSeleccionado")?.gameObject;

    [Fact]
    public void ClicEnUnNpcLeEnciendeElMarcoYClicDerechoLoSuelta()
    {
        Entrar();
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Assert.True(Marco(npc) != null && Marco(npc).activeInHierarchy);
        Assert.True(Marco(npc).GetComponentInChildren<SpriteRenderer>().enabled);

        // Clic derecho en el mar: se suelta el objetivo y se apaga el marco.
        var cam = Camera.main;
        var p = cam.WorldToScreenPoint(Yo.transform.position + new Vector3(-3f, 3f, 0f));
        Input.ClicRaton(new Vector2(p.x, p.y), 1);
        Motor.Cuadro();
        Motor.Cuadro();
        Assert.False(Marco(npc).activeInHierarchy);
        Assert.Null(Yo.GetComponent<JugadorCombate>().objetivoActual);
        Assert.Empty(errores);
    }

    [Fact]
    public void AlDispararLaBarraDeCombateMuestraElObjetivoYSuVida()
    {
        Entrar();
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Ordenes("tecla F");
        Esperar(() => npc.hp < npc.hpMax);
        CombatHUD barra = null;
        Esperar(() => (barra = Object.FindObjectsByType<CombatHUD>(FindObjectsSortMode.None)
            .FirstOrDefault(h => h.gameObject.activeInHierarchy && h.nombreTexto != null && h.nombreTexto.text == "Balandro pirata")) != null);
        Assert.Equal($"{npc.hp:N0} / 2,000", barra.vidaTexto.text);
        Assert.Empty(errores);
    }
}
