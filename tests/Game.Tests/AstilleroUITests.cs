using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The shipyard at sea: the web-service stand-in's ships with their PEL lock; the chosen ship is saved in the account.</summary>
public class AstilleroUITests : EnElMar
{
    static Button Boton(int id) => GameObject.Find("BtnElite_" + id).GetComponent<Button>();

    [Fact]
    public void ElCandadoSigueLosPelYElegirGuardaElBarcoEnLaCuenta()
    {
        int id = Cuenta("pepe");
        Post("admin.php", ("accion", "aviso"), ("tipo", "premio"), ("id_usuario", id.ToString()), ("recurso", "pel"), ("cantidad", "500"));
        Entrar("pepe", crearCuenta: false);
        Ordenes("clic BtnAbrirAstillero");
        Esperar(() => GameObject.Find("BtnElite_3") != null);

        Assert.True(Boton(2).interactable);     // Goleta: 500 PEL
        Assert.False(Boton(3).interactable);    // Bergantín: 2,000 PEL
        Ordenes("clic BtnElite_3");
        Assert.NotEqual(3, GuardadoTemporal.diseño);

        Ordenes("clic BtnElite_2");
        Assert.Equal(2, GuardadoTemporal.diseño);
        Esperar(() => (int)Post("login.php", ("usuario", "pepe"), ("password", "clave1"), ("version", Application.version))["diseño"] == 2);
        // El barco en uso queda marcado y no se vuelve a elegir.
        Assert.False(Boton(2).interactable);
        Assert.Equal(Loc.T("astillero.en_uso"), Boton(2).GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
    }
}
