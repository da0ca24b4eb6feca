/*
 * Checks that the disk cache survives an unchanged app version and is wiped when the version
 * changes.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class RecursoDiskCacheTests : Entorno
{
    [Fact]
    public void LaCacheSeBorraSoloCuandoCambiaLaVersionDeLaApp()
    {
        Application.version = "1.0";
        Assert.True(RecursoDiskCache.InvalidarSiCambioVersionApp());
        RecursoDiskCache.Guardar("Ships/3.glb", new byte[16]);
        RecursoDiskCache.Guardar("Ships/4.glb", new byte[4]);
        Assert.True(RecursoDiskCache.Existe("Ships/3.glb"));
        // The 4-byte save is not reported as present, unlike the 16-byte one.
        Assert.False(RecursoDiskCache.Existe("Ships/4.glb"));

        Assert.False(RecursoDiskCache.InvalidarSiCambioVersionApp());
        Assert.True(RecursoDiskCache.Existe("Ships/3.glb"));

        Application.version = "1.1";
        Assert.True(RecursoDiskCache.InvalidarSiCambioVersionApp());
        // Invalidation removes the whole root folder, not only the saved files.
        Assert.False(Directory.Exists(RecursoDiskCache.CarpetaRaiz));
    }
}
