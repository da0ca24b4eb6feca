// The start: plays the Unity host's part outside the engine. Reads the settings, runs the
// [RuntimeInitializeOnLoadMethod] hooks in Unity's order, loads the first scene and runs the frame loop,
// feeding the console device's actions between frames.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        string escena = "login";
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            string Valor() => i + 1 < args.Length ? args[++i] : "";
            if (a == "-batchmode") Application.isBatchMode = true;
            else if (a == "--api") PirateRealmsApi.UrlServicio = Valor();
            else if (a == "--escena") escena = Valor();
            else if (a == "--datos") Application.CarpetaDatos = Valor();
        }
        Iniciar(escena);
        var consola = new Consola(Console.In);
        while (!Motor.Saliendo)
        {
            float inicio = Time.realtimeSinceStartup;
            Motor.Cuadro();
            consola.Atender();   // after the frame: the first action meets a scene that has run its Start
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            int resto = (int)((1f / fps - (Time.realtimeSinceStartup - inicio)) * 1000f);
            if (resto > 0) Thread.Sleep(resto);
        }
        return 0;
    }

    /// <summary>Start-up hooks in Unity's order around the first scene, as a player build does.</summary>
    public static void Iniciar(string escena)
    {
        Escenas.Registrar();
        Ganchos(RuntimeInitializeLoadType.SubsystemRegistration);
        Ganchos(RuntimeInitializeLoadType.AfterAssembliesLoaded);
        Ganchos(RuntimeInitializeLoadType.BeforeSplashScreen);
        Ganchos(RuntimeInitializeLoadType.BeforeSceneLoad);
        SceneManager.CargarAhora(escena);
        Ganchos(RuntimeInitializeLoadType.AfterSceneLoad);
    }

    static void Ganchos(RuntimeInitializeLoadType cuando)
    {
        var metodos = typeof(Program).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == cuando);
        foreach (var m in metodos)
        {
            try { m.Invoke(null, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
