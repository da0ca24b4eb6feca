/*
 * Checks DestinoNavegacionMarca's static helpers. Mostrar places a single marker named
 * "DestinoNavegacionMarca" at a 2D destination under a map transform. OcultarSiLlego hides it once
 * a position is close enough, and Ocultar hides it anywhere. The tests find the marker by that
 * name, and check that it is reused for a new destination but rebuilt when its map is gone.
 */
using UnityEngine;
using Xunit;

public class DestinoNavegacionMarcaTests : Entorno
{
    readonly Transform mapa = new GameObject("Mapa_1_1").transform;

    public override void Dispose()
    {
        Object.DestroyImmediate(mapa.gameObject);
        base.Dispose();
    }

    static GameObject Marca() => GameObject.Find("DestinoNavegacionMarca");

    [Fact]
    public void LaMarcaQuedaEnElDestinoHastaQueElBarcoLlega()
    {
        // With the map at x 100, the marker ending at 105 shows that Mostrar takes world
        // coordinates, not coordinates relative to the map.
        mapa.position = new Vector3(100f, 0f, 0f);
        DestinoNavegacionMarca.Mostrar(new Vector2(105f, 5f), mapa);
        GameObject marca = Marca();
        Assert.NotNull(marca);
        Assert.Same(mapa, marca.transform.parent);
        Assert.Equal(new Vector3(105f, 5f, 0f), marca.transform.position);
        Assert.NotNull(marca.transform.Find("Anillo").GetComponent<SpriteRenderer>().sprite);
        Assert.NotNull(marca.transform.Find("Punto").GetComponent<SpriteRenderer>().sprite);

        // Parado lejos del destino sigue a la vista; al llegar se oculta (la z del barco no cuenta).
        DestinoNavegacionMarca.OcultarSiLlego(new Vector3(103f, 5f, 0f));
        Assert.True(marca.activeSelf);
        DestinoNavegacionMarca.OcultarSiLlego(new Vector3(105.3f, 5.2f, -4f));
        Assert.False(marca.activeSelf);

        // Un destino nuevo reutiliza la marca; Ocultar la apaga en cualquier sitio.
        DestinoNavegacionMarca.Mostrar(new Vector2(90f, -10f), mapa);
        Assert.Same(marca, Marca());
        Assert.Equal(new Vector3(90f, -10f, 0f), marca.transform.position);
        DestinoNavegacionMarca.Ocultar();
        Assert.False(marca.activeSelf);
        // Once hidden, standing on the destination does not show the marker again.
        DestinoNavegacionMarca.OcultarSiLlego(new Vector3(90f, -10f, 0f));
        Assert.False(marca.activeSelf);
    }

    [Fact]
    public void SiElMapaDesapareceLaMarcaSeVuelveACrear()
    {
        var otro = new GameObject("Mapa_2_1").transform;
        DestinoNavegacionMarca.Mostrar(Vector2.zero, otro);
        // Destroying the map also destroys the marker under it, so the next Mostrar has to create
        // a new one under the other map.
        Object.DestroyImmediate(otro.gameObject);
        DestinoNavegacionMarca.Mostrar(new Vector2(1f, 1f), mapa);
        Assert.NotNull(Marca());
        Assert.Same(mapa, Marca().transform.parent);
    }
}
