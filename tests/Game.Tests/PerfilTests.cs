using Xunit;

/// <summary>The player's profile panel, opened with the "profile" key (P) or the top-bar button.</summary>
public class PerfilTests : EnElMar
{
    [Fact]
    public void LaTeclaDePerfilAbreYCierraElPanelConLosDatosDelPirata()
    {
        JugadorDatos yo = Entrar();
        Ordenes("tecla P");
        Assert.Equal($"Pirata: pepe\nID: {yo.idUsuario}\nNivel: 1\nPEL: 0\nClan: Sin clan", Texto("Datos"));
        Ordenes("tecla P");
        Assert.Null(UnityEngine.GameObject.Find("PerfilPanel"));
        Ordenes("clic BtnPerfil");
        Assert.NotNull(UnityEngine.GameObject.Find("PerfilPanel"));
        Assert.Empty(errores);
    }
}
