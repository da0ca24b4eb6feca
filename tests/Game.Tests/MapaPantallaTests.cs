/*
 * Tests projecting screen points onto the map plane at z = 0, the logical orthographic bounds, and
 * flattening map layers onto that plane. The constructor builds an orthographic main camera of
 * size 5, and the expected values assume a 1920×1080 screen. Dispose removes the camera and any
 * Mapas root.
 */
using UnityEngine;
using Xunit;

public class MapaPantallaTests : Entorno
{
    readonly Camera cam;

    public MapaPantallaTests()
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        cam = go.AddComponent<Camera>();
        cam.orthographic = true;
        cam.orthographicSize = 5f;
    }

    public override void Dispose()
    {
        if (cam != null) Object.DestroyImmediate(cam.gameObject);
        var mapas = GameObject.Find("Mapas");
        if (mapas != null) Object.DestroyImmediate(mapas);
        base.Dispose();
    }

    /// <summary>Cámara inclinada sobre el eje X que mira al punto (x, y) del plano desde 10 unidades.</summary>
    void Inclinar(float grados, Vector2 mirada)
    {
        cam.transform.rotation = Quaternion.Euler(grados, 0f, 0f);
        // Sets the camera 10 units back along its view from the aim point, so the centre ray hits
        // (x, y, 0).
        cam.transform.position = new Vector3(mirada.x, mirada.y, 0f) - cam.transform.forward * 10f;
    }

    static Vector2 Plano(float x, float y)
    {
        Assert.True(MapaPantalla.PantallaAPlanoMapa(new Vector2(x, y), out Vector2 mundo));
        return mundo;
    }

    static void Cerca(Vector2 esperado, Vector2 real)
    {
        Assert.InRange(real.x, esperado.x - 0.01f, esperado.x + 0.01f);
        Assert.InRange(real.y, esperado.y - 0.01f, esperado.y + 0.01f);
    }

    [Fact]
    public void ElPuntoDePantallaCaeEnElPlanoDelMapaConLaCamaraRectaOInclinada()
    {
        cam.transform.position = new Vector3(3f, 4f, -10f);
        Cerca(new Vector2(3f, 4f), Plano(960f, 540f));
        // 1920×1080: media anchura 5 × 16/9.
        Cerca(new Vector2(3f + 5f * 16f / 9f, 9f), Plano(1920f, 1080f));
        Cerca(new Vector2(3f - 5f * 16f / 9f, -1f), Plano(0f, 0f));

        // Inclinada 60°: el centro sigue en el punto de mira y el borde superior llega el doble de lejos.
        Inclinar(60f, new Vector2(2f, -3f));
        Cerca(new Vector2(2f, -3f), Plano(960f, 540f));
        // At 60° the half height of 5 stretches on the plane to 5 / cos 60° = 10, while widths
        // stay the same.
        Cerca(new Vector2(2f, -3f + 10f), Plano(960f, 1080f));
        Cerca(new Vector2(2f + 5f * 16f / 9f, -3f), Plano(1920f, 540f));

        // Mirando en paralelo al plano o de espaldas a él no hay punto; sin cámara principal tampoco.
        cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        Assert.False(MapaPantalla.PantallaAPlanoMapa(new Vector2(960f, 540f), out _));
        cam.transform.rotation = Quaternion.identity;
        // From z = 5 looking towards +z, the plane is behind the camera.
        cam.transform.position = new Vector3(0f, 0f, 5f);
        Assert.False(MapaPantalla.PantallaAPlanoMapa(new Vector2(960f, 540f), out _));
        // Without the MainCamera tag there is no main camera.
        cam.gameObject.tag = "Untagged";
        Assert.False(MapaPantalla.PantallaAPlanoMapa(new Vector2(960f, 540f), out _));
    }

    [Fact]
    public void LosLimitesLogicosRodeanElPuntoDeMiraYCrecenEnVerticalAlInclinar()
    {
        // Flat: ±8.889 around x = 10 and ±5 around y = 20.
        MapaPantalla.BoundsOrthoLogicos(cam, new Vector2(10f, 20f), out float l, out float r, out float b, out float t);
        Assert.Equal(10f - 5f * 16f / 9f, l, 3);
        Assert.Equal(10f + 5f * 16f / 9f, r, 3);
        Assert.Equal(15f, b, 3);
        Assert.Equal(25f, t, 3);

        // Los límites inclinados coinciden con lo que la cámara proyecta en los bordes de la pantalla.
        Inclinar(60f, new Vector2(10f, 20f));
        // Tilted: the vertical range doubles to 10 to 30, which matches the projections of the top
        // and bottom screen edges.
        MapaPantalla.BoundsOrthoLogicos(cam, new Vector2(10f, 20f), out l, out r, out b, out t);
        Assert.Equal(10f - 5f * 16f / 9f, l, 3);
        Assert.Equal(10f, b, 3);
        Assert.Equal(30f, t, 3);
        Assert.Equal(t, Plano(960f, 1080f).y, 2);
        Assert.Equal(b, Plano(960f, 0f).y, 2);
    }

    [Fact]
    public void AplanarDejaMarArenaYTierraEnElPlanoSinTocarLoDemas()
    {
        var mapas = new GameObject("Mapas");
        var mapa = new GameObject("Mapa_1_1").transform;
        mapa.SetParent(mapas.transform, false);
        // The map sits at z = 2, so flattening must reach world z = 0, not local z.
        mapa.position = new Vector3(50f, 0f, 2f);
        SpriteRenderer Capa(string nombre, string tag, Vector3 pos, Vector3 giro)
        {
            var go = new GameObject(nombre, typeof(SpriteRenderer)) { tag = tag };
            go.transform.SetParent(mapa, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = giro;
            return go.GetComponent<SpriteRenderer>();
        }
        var mar = Capa("Mar", "Untagged", new Vector3(1f, 2f, 3f), new Vector3(25f, 0f, 30f));
        var roca = Capa("Roca", "Tierra", new Vector3(0f, 0f, -1f), new Vector3(0f, 40f, 0f));
        var barco = Capa("Barco", "Untagged", new Vector3(4f, 4f, -3f), new Vector3(0f, 0f, 10f));
        // The land layer is inactive yet is still expected to be flattened.
        roca.gameObject.SetActive(false);

        MapaPantalla.AplanarTodosLosMapas();

        // World x and y are kept (50 + 1, 2), z goes to 0, and only the 30° turn about z survives.
        Assert.True((mar.transform.position - new Vector3(51f, 2f, 0f)).magnitude < 1e-3f);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, 0f, 30f), mar.transform.rotation), 2);
        Assert.Equal(0f, roca.transform.position.z, 4);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, roca.transform.rotation), 2);
        // The ship layer is left alone at 2 − 3 = −1, although it shares the sea layer's tag, so
        // the choice does not rest on the tag alone.
        Assert.Equal(-1f, barco.transform.position.z, 4);
    }
}
