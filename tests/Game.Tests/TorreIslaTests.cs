/*
 * Tests island towers on a live Mirror server that the constructor starts and Dispose stops. The
 * service's saved state is read back through Get. Torre builds and spawns a configured tower. The
 * tests check capped damage, the saved hp and the conquest, repair progress, and background
 * removal on a tower sprite that Png writes to disk.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>Island towers on the dedicated server: damage, its saving in the web-service stand-in, the conquest; the repair.</summary>
public class TorreIslaTests : ConServicio
{
    /// <summary>
    /// The server has to be active before NetworkServer.Spawn in Torre, so each test instance
    /// starts its own.
    /// </summary>
    public TorreIslaTests() => new GameObject("NetworkManager").AddComponent<NetworkManager>().StartServer();

    public override void Dispose()
    {
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        base.Dispose();
    }

    /// <summary>The tower of that slot of Mapa_5_1 as the service holds it (null once destroyed).</summary>
    System.Text.Json.Nodes.JsonNode EnServicio(int slot) =>
        Get("islas_obtener.php?mapa=Mapa_5_1")["torres"].AsArray().FirstOrDefault(t => (int)t["slot"] == slot);

    /// <summary>
    /// Configurar sets the slot and starting hp, and AplicarProgreso adds hpMax. The object is
    /// created with a NetworkIdentity so that it can be spawned.
    /// </summary>
    static TorreIsla Torre(string mapa, int slot, int hp, int hpMax)
    {
        var go = new GameObject("TorreIsla", typeof(NetworkIdentity));
        var t = go.AddComponent<TorreIsla>();
        t.Configurar(mapa, slot, 1, hp, 3, "DEF");
        t.AplicarProgreso(1, hp, hpMax, 10, 5f, 2f, 3, "DEF");
        NetworkServer.Spawn(go);
        return t;
    }

    [Fact]
    public void ElDañoSeTopaEnLaVidaSeGuardaYLaUltimaTorreCaidaDaLaIslaAlClanQueLaAtaco()
    {
        int clan = Clan("pepe", "HDM");
        IslaBeneficios.SetDueño("Mapa_5_1", 0, "[MOD]");
        var barco = new GameObject("Barco");
        barco.AddComponent<MostrarNombreEnPrefab>().clanId = clan;
        var a = Torre("Mapa_5_1", 0, 100, 100);
        var b = Torre("Mapa_5_1", 4, 50, 100);

        // The return value is the damage actually taken. 30 of 100 leaves 70, which the service
        // then stores; a further 500 is capped at those 70, and a dead tower takes 0.
        Assert.Equal(30, a.RecibirDanioDeJugador(30, barco));
        Esperar(() => (int)EnServicio(0)["hp"] == 70);
        Assert.Equal(70, a.RecibirDanioDeJugador(500, barco));
        Assert.False(a.EstaViva);
        Assert.Equal(0, a.RecibirDanioDeJugador(10, barco));
        Esperar(() => EnServicio(0) == null);

        // b has only 50 hp, so 60 is capped at 50. With slot 0 already gone, this fall is expected
        // to move the island from "[MOD]" to the attacking ship's clan.
        Assert.Equal(50, b.RecibirDanioDeJugador(60, barco));
        Esperar(() => IslaBeneficios.JugadorEsDueñoEnMapa(clan, "Mapa_5_1"));
        Assert.Equal(clan, (int)Get("islas_obtener.php?mapa=Mapa_5_1")["clan_id"]);
    }

    [Fact]
    public void LaReparacionSubeLaVidaHastaQueUnGolpeLaCorta()
    {
        var t = Torre("Mapa_9_2", 0, 40, 100);
        // Reparación de 100 s que va por la mitad: 40 + 60 × 0.5.
        t.AplicarEstadoReparacion(true, 40, 100, 50);
        Motor.Cuadro();
        Assert.Equal(70, t.hp);

        // The hit interrupts the repair: hp goes from 70 to 60 and the next frame does not raise
        // it again.
        t.RecibirDanioDeJugador(10, null);
        Motor.Cuadro();
        Assert.Equal(60, t.hp);

        // Reparación ya cumplida: vida completa.
        t.AplicarEstadoReparacion(true, 60, 30, 0);
        Motor.Cuadro();
        Assert.Equal(100, t.hp);
    }

    [Fact]
    public void LaImagenDeLaTorrePierdeElFondoDelBordeYNoElClaroDeDentro()
    {
        // A light-grey canvas; a brown tower in the middle with a light window that the border's background never reaches.
        byte[] claro = { 230, 228, 225 }, marron = { 120, 80, 40 };
        string ruta = IslaLocalAssets.RutaDisco(IslaLocalAssets.TorreSpritePng);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta));
        // The brown square covers 3..8 on both axes. The light window at 5..6 is enclosed by
        // brown, so it has no light path to the border.
        File.WriteAllBytes(ruta, Png(12, 12, (x, y) => x >= 3 && x < 9 && y >= 3 && y < 9 && !(x is 5 or 6 && y is 5 or 6) ? marron : claro));

        Color32[] px = IslaLocalAssets.CargarSpritePng(IslaLocalAssets.TorreSpritePng).texture.GetPixels32();
        // Indices are y·12+x. The checked pixels stay in the same region whichever way rows are
        // counted (row 5 maps to 6, row 3 to 8).
        Assert.Equal(0, px[0].a);             // the border's background
        Assert.Equal(255, px[5 * 12 + 5].a);  // the window
        Assert.Equal(255, px[3 * 12 + 3].a);  // the tower
    }

    /// <summary>An 8-bit RGB PNG of <paramref name="w"/>×<paramref name="h"/> pixels.</summary>
    static byte[] Png(int w, int h, Func<int, int, byte[]> rgb)
    {
        var filas = new MemoryStream();
        // Each scanline starts with filter byte 0 and then holds 3 bytes per pixel. leaveOpen
        // keeps filas readable after the zlib stream is disposed and flushed.
        using (var z = new ZLibStream(filas, CompressionLevel.Fastest, true))
            for (int y = 0; y < h; y++) { z.WriteByte(0); for (int x = 0; x < w; x++) z.Write(rgb(x, y)); }
        var png = new MemoryStream();
        // The fixed eight-byte PNG signature.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Writes one chunk: the big-endian length of the data alone, then the type and data, then
        // a CRC over the type and data.
        void Trozo(string tipo, byte[] datos)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(tipo).Concat(datos).ToArray(), n = new byte[4];
            uint crc = ~0u;
            // Bitwise CRC-32 with the reflected polynomial, starting from all ones; the result is
            // inverted when written.
            foreach (byte b in t) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            BinaryPrimitives.WriteInt32BigEndian(n, datos.Length); png.Write(n); png.Write(t);
            BinaryPrimitives.WriteUInt32BigEndian(n, ~crc); png.Write(n);
        }
        byte[] cabecera = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(cabecera, w);
        BinaryPrimitives.WriteInt32BigEndian(cabecera.AsSpan(4), h);
        // Colour type 2 is truecolour. The zeroed bytes 10–12 select deflate, the standard filters
        // and no interlacing.
        cabecera[8] = 8; cabecera[9] = 2;   // 8 bits, RGB
        Trozo("IHDR", cabecera);
        // The whole zlib stream goes into a single IDAT chunk.
        Trozo("IDAT", filas.ToArray());
        Trozo("IEND", new byte[0]);
        return png.ToArray();
    }
}
