using UnityEngine;
using Xunit;

/// <summary>Job 36: the server posts each player's damage (registrar_danio.php) with its PEL and syncs the new elite rank.</summary>
public class PelEliteTests : MarPrueba
{
    public PelEliteTests() : base(d => d["npcs"][0]["hp"] = 2000) { }

    [Fact]
    public void ElDanioDeUnCoheteSumaSuPelYAlPasarElUmbralSubeAGoleta()
    {
        Entrar();
        // 480 PEL: a 20 de la Goleta (500).
        Assert.Contains("Recompensa guardada", Post("guardar_recompensa.php", ("id_usuario", "1"), ("pel", "480")));
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Ordenes("tecla Q");
        // 900 de cohete pesan ×2 en el registro: 1800 de daño, 27 PEL.
        var datos = Yo.GetComponent<JugadorDatos>();
        Esperar(() => datos.elite == 2 && GuardadoTemporal.elite == 2);
        Assert.Equal(507, GuardadoTemporal.pel);
        Assert.Equal(507, SessionManager.instance.pel);
        Assert.Contains("\"pel\":507", Post("get_recursos.php", ("id_usuario", "1")));
        Assert.Empty(errores);
    }
}
