using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The account notebook, opened from the top bar at sea, and the lines the game writes into it.</summary>
public class CuadernoTests : EnElMar
{
    static string[] Filas() => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
        .Where(t => t.name == "Texto" && t.transform.parent.name == "FilaRegistro").Select(t => t.text).ToArray();

    [Fact]
    public void ElCuadernoPaginaDeVeinticincoEnVeinticincoHastaTresPaginas()
    {
        JugadorDatos yo = Entrar();
        // 80 lines besides the sign-up and the login: more than the three pages the notebook shows.
        for (int i = 1; i <= 80; i++)
            Post("registrar_accion.php", ("idUsuario", yo.idUsuario.ToString()), ("descripcion", "Línea " + i), ("razon", "prueba"));

        Ordenes("clic BtnCuaderno");
        Esperar(() => Filas().Length == 25 && Filas()[0].EndsWith("Línea 80"));
        Ordenes("clic BtnSiguiente");
        Esperar(() => Texto("PaginaTexto").Contains("2") && Filas().Length == 25 && Filas()[0].EndsWith("Línea 55"));
        Ordenes("clic BtnSiguiente");
        Esperar(() => Texto("PaginaTexto").Contains("3") && Filas()[0].EndsWith("Línea 30"));
        // The third page is the last one, though the account has more lines.
        Assert.False(GameObject.Find("BtnSiguiente").GetComponent<UnityEngine.UI.Button>().interactable);
        Ordenes("clic BtnAnterior");
        Esperar(() => Texto("PaginaTexto").Contains("2"));
        Assert.Empty(errores);
    }

    [Fact]
    public void RecogerUnBrilloDejaSuLineaEnElCuaderno()
    {
        JugadorDatos yo = Entrar();
        Brillo brillo = null;
        Esperar(() => (brillo = Object.FindObjectsByType<Brillo>(FindObjectsSortMode.None).FirstOrDefault(b => b.mapa == yo.mapaActual)) != null);
        // The ship reaches the sparkle and stays on it (the sparkle's trigger pays after 0.2 s inside).
        Esperar(() => { if (brillo != null) yo.transform.position = brillo.transform.position; return brillo == null; });

        Ordenes("clic BtnCuaderno");
        Esperar(() => Filas().Any(f => f.Contains("Recogiste un brillo: ")));
        Assert.Empty(errores);
    }
}
