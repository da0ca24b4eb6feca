using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The clan's island towers from the clan panel's islands tab, with the ship inside its island.</summary>
public class IslaClanTests : EnElMar
{
    public IslaClanTests() : base(d =>
    {
        d["ajustes"]["coste_crear_clan"] = 1000;
        d["torres"]["costes"]["colocar"] = 0;
        d["torres"]["costes"]["mejorar_2"] = 0;
    }) { }

    static TorreIsla Torre(int slot) => Object.FindObjectsByType<TorreIsla>(FindObjectsSortMode.None).FirstOrDefault(t => t.mapaActual == "Mapa_5_1" && t.slot == slot);

    [Fact]
    public void ElLiderColocaYMejoraUnaTorreDeSuIsla()
    {
        int pepe = Cuenta("pepe");
        int clanId = (int)Post("clan_accion.php", ("idUsuario", pepe.ToString()), ("accion", "crear"), ("nombre", "Hermanos"), ("tag", "HDM"))["clan_id"];
        // The clan took the island (the server's conquest resolves it) and the pirate last sailed on that map.
        Assert.Equal(clanId, (int)Post("islas_accion.php", ("accion", "resolver"), ("mapa", "Mapa_5_1"), ("forzar", "1"), ("clan_ganador", clanId.ToString()))["clan_id"]);
        Post("actualizar_mapa.php", ("id_usuario", pepe.ToString()), ("mapa", "Mapa_5_1"));
        JugadorDatos yo = Entrar("pepe", crearCuenta: false);
        Esperar(() => yo.mapaActual == "Mapa_5_1");
        // The ship sails into the island's lagoon.
        Transform mapa = MapasDesdeAdmin.Buscar("Mapa_5_1");
        yo.transform.position = mapa.TransformPoint(IslaLayout.CentroLocalDeMapa("Mapa_5_1"));
        Cuadros(3);

        // Opening the panel fetches the clan; its tabs (islands among them) show once the clan is known.
        Ordenes("clic BtnClan");
        Esperar(() => GameObject.Find("Tab_islas") != null);
        Ordenes("clic Tab_islas");
        Esperar(() => Botones().Contains("Colocar en slot 0"));
        Ordenes("clic B#1");
        Esperar(() => Torre(0) != null);
        Assert.Equal((clanId, 1), (Torre(0).clanIdDueño, Torre(0).nivel));
        Esperar(() => Botones().FirstOrDefault() is string b && b.StartsWith("Mejorar") && b.EndsWith("Nv2 (100k)"));
        Ordenes("clic B#1");
        Esperar(() => Torre(0).nivel == 2);
        Assert.Empty(errores);
    }

    static string[] Botones() => Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
        .Where(b => b.name == "B" && b.gameObject.activeInHierarchy).Select(b => b.GetComponentInChildren<TMPro.TMP_Text>().text).ToArray();
}
