using System.Diagnostics;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>What the admin panel (admin.php) sets in the web service reaches the game server's polls.</summary>
public class AdminServidorTests : PartidaBase
{
    static int[] Ids<T>() where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Select(c => c.gameObject.GetInstanceID()).ToArray();

    [Fact]
    public void ReinicioProgramadoAvisaAlJugadorYLoDevuelveAlLogin()
    {
        Entrar();
        Assert.Contains("programado", Post("admin.php", ("accion", "reinicio"), ("segundos", "2")));
        // The warning may come and go within one frame on a busy machine: the server's log keeps it.
        Esperar(() => { lock (log) return log.Contains("[ReinicioServidor] Aviso: El servidor se reiniciará en 10 segundos. Guarda tu posición."); });
        Esperar(() => SceneManager.GetActiveScene().name == "login" && !NetworkClient.active);
        Assert.Equal("El servidor se está reiniciando. Serás desconectado.", Texto("ReinicioFranja/Texto"));
        Assert.True(ConexionAutomatica.SalidaVoluntaria);
        using (var http = new System.Net.Http.HttpClient())   // the host cleared the schedule before it stopped
            Assert.Contains("\"reinicio_en\":0,", http.GetStringAsync(backend.Urls.First() + "/obtener_servidor.php").GetAwaiter().GetResult());

        // Later in the same session (the admin moves the next restart to well after the new login), a restart sends the
        // player out again.
        Post("admin.php", ("accion", "reinicio"), ("segundos", "600"));
        Esperar(() => GameObject.Find("UsuarioInput")?.GetComponent<TMPro.TMP_InputField>().text == "pepe");   // the remembered account
        Ordenes("clic BtnIniciar");
        Esperar(() => NetworkClient.localPlayer != null && EnSuMapa(NetworkClient.localPlayer.GetComponent<JugadorDatos>()));
        Post("admin.php", ("accion", "reinicio"), ("segundos", "2"));
        Esperar(() => SceneManager.GetActiveScene().name == "login" && !NetworkClient.active);
    }

    [Fact]
    public void UnReinicioCanceladoTrasSuAvisoDejaAlJugadorEnElMar()
    {
        Entrar();
        Post("admin.php", ("accion", "reinicio"), ("segundos", "15"));
        Esperar(() => GameObject.Find("ReinicioFranja") != null);
        float plazo = Time.realtimeSinceStartup + 16f;   // the client's exit deadline: 15 s and its margin
        Assert.Contains("cancelado", Post("admin.php", ("accion", "cancelar_reinicio")));
        // The warning goes, and the old deadline passes with the player still at sea.
        Esperar(() => GameObject.Find("ReinicioFranja") == null || !NetworkClient.active);
        Esperar(() => Time.realtimeSinceStartup > plazo || !NetworkClient.active);
        Assert.True(NetworkClient.active);
        Assert.Equal("mapa", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void ReinicioProgramadoCierraElProcesoDelServidorDedicado()
    {
        // `Game -batchmode --api URL` en su propio proceso: el cierre termina el proceso.
        var arranque = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string a in new[] { Path.Combine(System.AppContext.BaseDirectory, "Game.dll"), "-batchmode", "--api", backend.Urls.First(), "--datos", Application.CarpetaDatos })
            arranque.ArgumentList.Add(a);
        using Process servidor = Process.Start(arranque);
        var salida = new System.Collections.Concurrent.ConcurrentQueue<string>();
        servidor.OutputDataReceived += (_, l) => { if (l.Data != null) salida.Enqueue(l.Data); };
        servidor.BeginOutputReadLine();
        try
        {
            Esperar(() => salida.Any(l => l.StartsWith("[EventoJefePoll] Servidor activo")) || servidor.HasExited);
            Post("admin.php", ("accion", "reinicio"), ("segundos", "1"));
            Esperar(() => servidor.HasExited);
            Assert.Contains("[ReinicioServidor] Cerrando proceso del servidor dedicado...", salida);
            using var http = new System.Net.Http.HttpClient();
            Assert.Contains("\"reinicio_en\":0,", http.GetStringAsync(backend.Urls.First() + "/obtener_servidor.php").GetAwaiter().GetResult());   // la programación quedó borrada
        }
        finally
        {
            if (!servidor.HasExited) servidor.Kill(true);
        }
    }

    [Fact]
    public void AvisosDeModeracionLleganAlChatYElKickCallaAlJugador()
    {
        JugadorDatos yo = Entrar();
        Post("admin.php", ("accion", "aviso"), ("tipo", "mod"), ("texto", "Hola marineros"));
        Esperar(() => Texto("ChatLog").Contains("MOD: Hola marineros"));

        Post("admin.php", ("accion", "aviso"), ("tipo", "kick"), ("id_usuario", yo.idUsuario.ToString()));
        Esperar(() => Texto("ChatLog").Contains("pepe ha sido Kick"));
        Cuadros(1.3f);   // la pausa entre mensajes de un mismo jugador
        Ordenes("escribir ChatInput hola a todos", "enviar ChatInput");
        Esperar(() => Texto("ChatLog").Contains("Kick del chat: sal del juego y vuelve a entrar para hablar."));
        Assert.DoesNotContain("hola a todos", Texto("ChatLog"));
    }

    [Fact]
    public void ReinicioDelMundoRellenaBarcosCofresYMonstruosNuevos()
    {
        ServidorDedicado();
        Esperar(() => Ids<Monster>().Length > 0 && Ids<Cofre>().Length > 0 && Ids<Brillo>().Length > 0);
        Cuadros(1f);   // the watchers have read the current counter
        int[] barcos = Ids<NPCBarco>(), cofres = Ids<Cofre>(), monstruos = Ids<Monster>(), brillos = Ids<Brillo>();

        Assert.Contains("Mundo reiniciado", Post("admin.php", ("accion", "mundo_reset")));
        Esperar(() => !Ids<NPCBarco>().Intersect(barcos).Any() && Ids<NPCBarco>().Length == barcos.Length
            && !Ids<Monster>().Intersect(monstruos).Any() && Ids<Monster>().Length == monstruos.Length);
        // Chests and sparkles are new and back at their count at once, not on their spawners' next 60 s round.
        Assert.Empty(Ids<Cofre>().Intersect(cofres));
        Assert.Equal(cofres.Length, Ids<Cofre>().Length);
        Assert.Empty(Ids<Brillo>().Intersect(brillos));
        Assert.Equal(brillos.Length, Ids<Brillo>().Length);
        // Both watchers (NPCs' and monsters') see the new counter: the world is still reset only once.
        Cuadros(2.2f);
        Assert.Equal(monstruos.Length, Ids<Monster>().Length);
        Assert.Empty(errores);
    }
}
