/*
 * Tests UrlSprites: a relative path is resolved against the PirateRealmsApi base URL, two requests
 * for one path made together share a single download, a failed load answers null and is not
 * cached, and AplicarManteniendoTamanoMundo swaps a sprite while keeping its world size. Esperar
 * steps engine frames so the asynchronous loads can finish. Dispose clears the base URL again so
 * it does not carry over into later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

public class UrlSpritesTests : Entorno
{
    // 4x4 PNG, transparent except two red pixels side by side (x 1..2, one row).
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAYAAACp8Z5+AAAAE0lEQVR4nGNgIAr8B6L/YAoLAABl3gP9NLXG6QAAAABJRU5ErkJggg==");

    static void Esperar(Func<bool> listo)
    {
        // Each check runs one engine frame and sleeps 5 ms, for up to 60 s; the final assert
        // re-runs the check so a timeout fails the test.
        for (var fin = DateTime.Now.AddSeconds(60); !listo() && DateTime.Now < fin; Thread.Sleep(5)) Motor.Cuadro();
        Assert.True(listo());
    }

    public override void Dispose()
    {
        PirateRealmsApi.SetBaseUrl("");
        base.Dispose();
    }

    [Fact]
    public void UrlRelativaVaSobreLaBaseYPeticionesSimultaneasCompartenUnaDescarga()
    {
        // The web-service stand-in: a sea image the admin never uploaded is the blank placeholder.
        WebApplication backend = Backend.Servicio.Crear(0);
        backend.StartAsync().GetAwaiter().GetResult();
        try
        {
            // The server's first bound address becomes the base for the relative upload path.
            PirateRealmsApi.SetBaseUrl(backend.Urls.First());
            Sprite a = null, b = null, c = null;
            int llamadas = 0;
            // Both requests are made before any frame runs, so the second arrives while the first
            // is still loading.
            UrlSprites.Asegurar().Pedir("uploads/mares/Mapa_1_1.png", sp => { a = sp; llamadas++; });
            UrlSprites.Asegurar().Pedir("uploads/mares/Mapa_1_1.png", sp => { b = sp; llamadas++; });
            Esperar(() => llamadas == 2);

            Assert.NotNull(a);
            Assert.Same(a, b);   // one download for both
            Assert.True(UrlSprites.Asegurar().TryGet("uploads/mares/Mapa_1_1.png", out Sprite enCache));
            Assert.Same(a, enCache);
            // Already loaded: answered at once from memory.
            UrlSprites.Asegurar().Pedir("uploads/mares/Mapa_1_1.png", sp => c = sp);
            Assert.Same(a, c);
        }
        finally
        {
            backend.StopAsync().GetAwaiter().GetResult();
            backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    [Fact]
    public void UnFalloDevuelveNullYNoQuedaGuardado()
    {
        string url = ArponesLocalAssets.Url(2);
        bool respondio = false;
        Sprite sp = null;
        // No file exists yet at RutaDisco(2), so this load fails.
        UrlSprites.Asegurar().Pedir(url, s => { sp = s; respondio = true; });
        Esperar(() => respondio);
        Assert.Null(sp);
        // Had the null been cached, the retry below would return null again instead of loading the
        // new file.
        Assert.False(UrlSprites.Asegurar().TryGet(url, out _));

        Directory.CreateDirectory(Path.GetDirectoryName(ArponesLocalAssets.RutaDisco(2)));
        File.WriteAllBytes(ArponesLocalAssets.RutaDisco(2), Png);
        respondio = false;
        UrlSprites.Asegurar().Pedir(url, s => { sp = s; respondio = true; });
        Esperar(() => respondio);
        Assert.NotNull(sp);
        // Width 4 is the whole image: Pedir does not trim transparency.
        Assert.Equal(4f, sp.rect.width);
    }

    [Fact]
    public void AplicarManteniendoTamanoMundoConservaElLadoMayorYRecortaLoTransparente()
    {
        string ruta = Path.Combine(Application.persistentDataPath, "bala.png");
        File.WriteAllBytes(ruta, Png);
        string url = new Uri(ruta).AbsoluteUri;
        // The white texture only marks the original sprites, so the wait below can see when they
        // are replaced.
        var tex = Texture2D.whiteTexture;
        var entero = new GameObject("Entera").AddComponent<SpriteRenderer>();
        var recortado = new GameObject("Recortada").AddComponent<SpriteRenderer>();
        // 4 pixels at 2 pixels per unit give 2 × 2 world units.
        entero.sprite = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 2f);     // 2 x 2 world units
        recortado.sprite = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 2f);

        UrlSprites.Asegurar().AplicarManteniendoTamanoMundo(url, entero, false);
        UrlSprites.Asegurar().AplicarManteniendoTamanoMundo(url, recortado, true);
        Esperar(() => entero.sprite.texture != tex && recortado.sprite.texture != tex);

        Assert.Equal(new Vector3(2f, 2f, 0.2f), entero.sprite.bounds.size);
        // Trimming keeps only the 2 × 1 opaque block at (1,1); its larger side, 2 pixels, is
        // scaled to the old 2 units, so its world size becomes 2 × 1.
        Assert.Equal(new Rect(1, 1, 2, 1), recortado.sprite.rect);
        Assert.Equal(new Vector3(2f, 1f, 0.2f), recortado.sprite.bounds.size);
    }
}
