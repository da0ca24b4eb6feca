using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The map screen, as a player at sea uses it (keys and clicks through the console).</summary>
public class HudTests : PartidaBase
{
    static bool Activo(string nombre) => GameObject.Find(nombre) != null;

    /// <summary>A console drag, until the mouse is released (it presses, holds and moves over frames).</summary>
    void Arrastrar(string linea)
    {
        Ordenes("arrastrar " + linea);
        Esperar(() => !Input.GetMouseButton(0));
    }

    [Fact]
    public void AjustesSeAbrenConSuTeclaSeReasignaYEligenGraficos()
    {
        Entrar();
        Ordenes("tecla O");
        Assert.True(Activo("ConfiguracionRoot/ConfigPanel"));
        Ordenes("clic Cel_config/Caja", "tecla K");
        Assert.Equal(KeyCode.K, KeybindPrefs.Get("config"));
        Assert.Equal("K", Texto("Cel_config/Caja/Label"));
        // The last cell of the graphics row is the highest level.
        Ordenes("clic GfxGrid/Cel_/Caja");
        Assert.Equal(3, GraficaCalidad.Nivel);

        Ordenes("tecla O");
        Assert.True(Activo("ConfiguracionRoot/ConfigPanel"));
        Ordenes("tecla K");
        Assert.False(Activo("ConfiguracionRoot/ConfigPanel"));
    }

    [Fact]
    public void ConElCandadoAbiertoLaBarraSeArrastraYCerradoNo()
    {
        Entrar();
        var fila = (RectTransform)GameObject.Find("HudHpExpRow").transform;
        Vector2 inicio = fila.anchoredPosition;
        Arrastrar("HudHpExpRow 40 30");
        Assert.Equal(inicio, fila.anchoredPosition);

        Ordenes("clic HudLockButton");
        Assert.Equal("ED", Texto("HudLockButton/T"));
        Arrastrar("HudHpExpRow 40 30");
        Assert.Equal(inicio + new Vector2(40f, 30f), fila.anchoredPosition);
        Assert.Equal((40f, 30f), (HudPrefs.UiHotbarOffsetX, HudPrefs.UiHotbarOffsetY));

        // Locked again from the settings panel: the button follows and nothing moves.
        Ordenes("tecla O", "clic Cel_Bloquear HUD/Caja", "tecla O");
        Assert.Equal("LK", Texto("HudLockButton/T"));
        Arrastrar("HudHpExpRow -100 0");
        Assert.Equal(inicio + new Vector2(40f, 30f), fila.anchoredPosition);
    }

    [Fact]
    public void UnaAccionArrastradaAUnQuickSlotSeGuardaAhi()
    {
        Entrar();
        Arrastrar("BtnBalas BtnHotbarUp2");
        Assert.Equal("balas", HudPrefs.GetQuickSlot(2));
        Assert.Null(GameObject.Find("HotbarDragGhost"));
    }

    [Fact]
    public void ElAvisoSaleArribaSeVaSoloYNoEnseñaErroresInternos()
    {
        Entrar();
        Ordenes("tecla O", "clic Cel_Niebla/Caja");
        Assert.False(HudPrefs.EfectoNiebla);
        Assert.True(Activo("PanelNotificacion"));
        Assert.Equal("Niebla desactivada.", Texto("PanelNotificacion/TextoNotificacion"));
        Esperar(() => !Activo("PanelNotificacion"));

        NotificationManager.instance.ShowMessage("Error al guardar: mysqli no conecta");
        Motor.Cuadro();
        Assert.False(Activo("PanelNotificacion"));
    }

    [Fact]
    public void LasCoordenadasDeLosBordesSiguenALaCamara()
    {
        JugadorDatos yo = Entrar();
        yo.transform.position = Libre();   // away from the edges, where the camera can scroll east
        string[] Etiquetas(string eje) => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
            .Where(t => t.name == eje && t.gameObject.activeInHierarchy).Select(t => t.text).ToArray();
        string Columna(float x) => CodigoCuadricula.TextoXDosDigitos(CodigoCuadricula.IndiceDesdeMundo(x, SpawnZonaMapa.CuadMin, SpawnZonaMapa.CuadMax));
        string Fila(float y) => CodigoCuadricula.TextoY(CodigoCuadricula.IndiceDesdeMundo(y, SpawnZonaMapa.CuadMin, SpawnZonaMapa.CuadMax), SpawnZonaMapa.CuadMin, SpawnZonaMapa.CuadMax);

        Vector3 barco = yo.transform.position;
        // The labels are read once the camera has followed the ship there and a frame has redrawn them (near the spawn
        // point the spawn's labels could already hold that column).
        var camara = Camera.main.GetComponent<CameraController>();
        Esperar(() => camara.PuntoMirada == (Vector2)barco);
        Motor.Cuadro();
        Esperar(() => Etiquetas("X").Contains(Columna(barco.x)) && Etiquetas("Y").Contains(Fila(barco.y)));
        string[] antes = Etiquetas("X");

        // Holding the right arrow scrolls the camera east: the columns move with it.
        Input.MantenerTecla(KeyCode.RightArrow, true);
        Esperar(() => camara.PuntoMirada.x > barco.x + 6f);
        Input.MantenerTecla(KeyCode.RightArrow, false);
        Motor.Cuadro();
        Esperar(() => Etiquetas("X").Contains(Columna(camara.PuntoMirada.x)) && !Etiquetas("X").SequenceEqual(antes));
        Assert.DoesNotContain(antes.Min(), Etiquetas("X"));
        Assert.Contains(Fila(barco.y), Etiquetas("Y"));
    }
}
