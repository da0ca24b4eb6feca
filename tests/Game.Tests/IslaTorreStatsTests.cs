using SimpleJSON;
using Xunit;

public class IslaTorreStatsTests : Entorno
{
    [Fact]
    public void StatsNivelesCambiaSoloLoEnviadoYRespetaLosMinimos()
    {
        IslaTorreStats.AplicarDesdeJson(JSON.Parse(
            "{\"1\":{\"hp\":4000,\"danio\":50,\"rango\":7.5,\"cadencia\":3},\"2\":{\"hp\":8000,\"danio\":80,\"rango\":8.5,\"cadencia\":2.5}}"));
        // Como lo manda islas_obtener.php: el nivel 2 solo trae daño; rango y cadencia bajo el mínimo.
        IslaTorreStats.AplicarDesdeJson(JSON.Parse("{\"2\":{\"danio\":111,\"rango\":0.2,\"cadencia\":0.1}}"));

        Assert.Equal((4000, 50, 7.5f, 3f), IslaTorreStats.De(1));
        Assert.Equal((8000, 111, 1f, 0.3f), IslaTorreStats.De(2));
        // Fuera de 1–3 vale el nivel más cercano.
        Assert.Equal(IslaTorreStats.De(1), IslaTorreStats.De(0));
        Assert.Equal(IslaTorreStats.De(3), IslaTorreStats.De(9));
    }
}
