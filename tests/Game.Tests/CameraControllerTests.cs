using System.Threading;
using UnityEngine;
using Xunit;

public class CameraControllerTests : Entorno
{
    readonly GameObject mapas = new GameObject("Mapas");
    readonly Transform barco;
    readonly CameraController cam;

    public CameraControllerTests()
    {
        var mapa = new GameObject("Mapa_1_1").transform;
        mapa.SetParent(mapas.transform, false);
        mapa.position = new Vector3(100f, 0f, 0f);
        // Barco inactivo: la cámara solo lee su posición, sin arrancar la lógica del jugador.
        var go = new GameObject("Barco");
        go.SetActive(false);
        go.transform.SetParent(mapa, false);
        JugadorDatos.localJugador = go.AddComponent<JugadorDatos>();
        barco = go.transform;
        barco.position = new Vector3(105f, 3f, 0f);
        cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.AddComponent<CameraController>();
    }

    public override void Dispose()
    {
        JugadorDatos.localJugador = null;
        Object.DestroyImmediate(cam.gameObject);
        Object.DestroyImmediate(mapas);
        base.Dispose();
    }

    static void Cuadros(int n)
    {
        for (int i = 0; i < n; i++) { Thread.Sleep(20); Motor.Cuadro(); }
    }

    [Fact]
    public void SigueAlBarcoLasTeclasLaSueltanYCentrarLaDevuelve()
    {
        Cuadros(1);
        Assert.Equal(new Vector3(105f, 3f, -10f), cam.transform.position);
        barco.position = new Vector3(106f, 4f, 0f);
        Cuadros(1);
        Assert.Equal(new Vector2(106f, 4f), cam.PuntoMirada);

        // Flecha derecha (cam_right): la cámara se desplaza y deja de seguir al barco.
        Input.MantenerTecla(KeyCode.RightArrow, true);
        Cuadros(5);
        Input.MantenerTecla(KeyCode.RightArrow, false);
        Cuadros(1);
        Assert.True(cam.PuntoMirada.x > 106.5f);
        Assert.Equal(4f, cam.PuntoMirada.y, 3);
        barco.position = new Vector3(90f, -5f, 0f);
        Vector2 suelta = cam.PuntoMirada;
        Cuadros(2);
        Assert.Equal(suelta, cam.PuntoMirada);

        // Espacio (cam_center) vuelve al barco y lo sigue otra vez.
        Input.PulsarTecla(KeyCode.Space);
        Cuadros(2);
        Assert.Equal(new Vector2(90f, -5f), cam.PuntoMirada);
        barco.position = new Vector3(91f, -5f, 0f);
        Cuadros(1);
        Assert.Equal(new Vector2(91f, -5f), cam.PuntoMirada);
    }

    [Fact]
    public void MirarANoSaleDelMapaYForzarSeguirLaInclinadaApuntaAlBarco()
    {
        cam.MirarA(new Vector2(1000f, -1000f));
        Assert.Equal(new Vector2(150f, -50f), cam.PuntoMirada);

        // Inclinada, la cámara se aparta a lo largo de su eje: el centro de la pantalla cae sobre el barco.
        cam.transform.rotation = Quaternion.Euler(35f, 0f, 0f);
        cam.ForzarSeguirJugador();
        Assert.Equal(new Vector2(105f, 3f), cam.PuntoMirada);
        Assert.True(MapaPantalla.PantallaAPlanoMapa(new Vector2(Screen.width / 2f, Screen.height / 2f), out Vector2 centro));
        Assert.True((centro - new Vector2(105f, 3f)).magnitude < 0.01f);
    }
}
