using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Job 45: the monster spawner fills each map from obtener_monstruos.php; a harpooned monster pays its hunter
/// and the next check puts a new one at sea.</summary>
public class MonstruoTests : MarPrueba
{
    // Un kraken de 40: cae con un arpón de bronce.
    public MonstruoTests() : base(d => d["monstruos"][0]["hp"] = 40) { }

    static Monster[] Vivos(string mapa) => Object.FindObjectsByType<Monster>(FindObjectsSortMode.None)
        .Where(m => m.mapaActual == mapa && m.hp > 0).ToArray();

    [Fact]
    public void ElKrakenArponeadoPagaAlCazadorYLaRevisionPoneOtro()
    {
        Entrar("Mapa_1_2");
        Esperar(() => Vivos("Mapa_1_2").Length == 2 && Vivos("Mapa_5_1").Length == 2);
        Monster kraken = Vivos("Mapa_1_2")[0];
        Assert.Equal(("Kraken joven", 40, 2), (kraken.nombre, kraken.hpMax, kraken.nivel));

        ApuntarA(kraken.transform);
        Ordenes("clic BtnArpones", "clic BtnArpBronce", "tecla F");
        Esperar(() => kraken == null);
        Assert.Single(Vivos("Mapa_1_2"));
        // 100–250 de oro y 60 de EXP, guardados en el servicio.
        System.Text.RegularExpressions.Match botin = null;
        Esperar(() => (botin = salida.Select(l => System.Text.RegularExpressions.Regex.Match(l, "^💰 Ganó recompensa: (\\d+) oro, 60 exp")).FirstOrDefault(m => m.Success)) != null);
        int oro = int.Parse(botin.Groups[1].Value);
        Assert.InRange(oro, 100, 250);
        Esperar(() => int.Parse(System.Text.RegularExpressions.Regex.Match(Post("get_recursos.php", ("id_usuario", "1")), "\"oro\":(\\d+)").Groups[1].Value) >= 5000 + oro);

        Time.timeScale = 30f;
        Esperar(() => Vivos("Mapa_1_2").Length == 2, 5);
        Assert.Empty(errores);
    }
}
