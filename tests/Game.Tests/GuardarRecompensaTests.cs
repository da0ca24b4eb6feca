/*
 * Checks that a kill reward and the last map sent through GuardarRecompensa reach the account in
 * the local service, and that with the service stopped a reward send logs its error twice, the
 * first attempt plus one retry.
 */
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>Kill rewards and the last map (GuardarRecompensa) reach the account in the web-service stand-in; a failed send is retried once.</summary>
public class GuardarRecompensaTests : ConServicio
{
    public override void Dispose()
    {
        // Destroys the object left by Asegurar so the next test does not start with it.
        if (GuardarRecompensa.instance != null) Object.DestroyImmediate(GuardarRecompensa.instance.gameObject);
        base.Dispose();
    }

    [Fact]
    public void LaRecompensaYElMapaLleganALaCuenta()
    {
        int id = Cuenta("pepe");
        // Balances are read first so the checks below are deltas matching the call's arguments:
        // 100 gold, 20 exp, 2 pearls and 7 PEL.
        int oro = Recurso(id, "oro"), exp = Recurso(id, "exp"), perlas = Recurso(id, "perlas"), pel = Recurso(id, "pel");
        GuardarRecompensa.Asegurar().EnviarRecompensa(id, 100, 20, null, null, 2, "Hundiste al NPC X", 7, false, false);
        GuardarRecompensa.PersistirMapa(id, "Mapa_2_1", "salir");
        // One wait covers both sends; the other balances are checked only after gold and map have
        // arrived.
        Esperar(() => Recurso(id, "oro") == oro + 100 && Mapa("pepe") == "Mapa_2_1");
        Assert.Equal((exp + 20, perlas + 2, pel + 7), (Recurso(id, "exp"), Recurso(id, "perlas"), Recurso(id, "pel")));
    }

    [Fact]
    public void UnEnvioFallidoSeReintentaUnaVez()
    {
        int fallos = 0;
        // Only logs with this error prefix count; the counter uses Interlocked and Volatile
        // because the log may be written from a thread other than the test's.
        System.Action<string, LogType> anotar = (texto, tipo) => { if (texto.StartsWith("guardar_recompensa.php error")) Interlocked.Increment(ref fallos); };
        Debug.Escrito += anotar;
        try
        {
            backend.StopAsync().GetAwaiter().GetResult();   // a cut: the service does not answer
            GuardarRecompensa.Asegurar().EnviarRecompensa(3, 100, 20, null, null, 2, "Hundiste al NPC X", 7, false, false);
            // Exactly two errors means the first attempt and the single retry both failed.
            Esperar(() => Volatile.Read(ref fallos) == 2);
        }
        finally { Debug.Escrito -= anotar; }
    }
}
