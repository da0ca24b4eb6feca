// Stand-in for UnityEngine's core services: attributes, Time, Debug, Application, coroutine yield types, PlayerPrefs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// The header, tooltip and range arguments are dropped here. Unity keeps them in public fields
    /// (header, tooltip, min and max) for the Inspector to read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t) { loadType = t; }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch reloj = System.Diagnostics.Stopwatch.StartNew();
        static float tiempo, tiempoReal, anterior;
        public static float time => tiempo;
        public static float unscaledTime => tiempoReal;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)reloj.Elapsed.TotalSeconds;
        internal static void AvanzarCuadro()
        {
            float ahora = realtimeSinceStartup;
            unscaledDeltaTime = Math.Min(ahora - anterior, 0.333f);
            anterior = ahora;
            deltaTime = unscaledDeltaTime * timeScale;
            tiempo += deltaTime; tiempoReal += unscaledDeltaTime;
            frameCount++;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        public static event Action<string, LogType> Escrito;
        static void Escribir(object m, LogType t)
        {
            string s = m?.ToString() ?? "Null";
            Console.Out.WriteLine(t == LogType.Log ? s : "[" + t + "] " + s);
            Escrito?.Invoke(s, t);
        }
        public static void Log(object m) => Escribir(m, LogType.Log);
        /// <summary>
        /// The context object is ignored in this stub. In Unity it only links the console entry to
        /// that object in the Editor.
        /// </summary>
        public static void Log(object m, Object contexto) => Escribir(m, LogType.Log);
        public static void LogWarning(object m) => Escribir(m, LogType.Warning);
        public static void LogWarning(object m, Object contexto) => Escribir(m, LogType.Warning);
        public static void LogError(object m) => Escribir(m, LogType.Error);
        public static void LogError(object m, Object contexto) => Escribir(m, LogType.Error);
        public static void LogException(Exception e) => Escribir(e, LogType.Exception);
        public static void LogException(Exception e, Object contexto) => Escribir(e, LogType.Exception);
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer, Android, IPhonePlayer, WebGLPlayer, WindowsEditor, LinuxServer }
    public static class Application
    {
        /// <summary>The data folder (a start setting): persistentDataPath, temporaryCachePath and streamingAssetsPath live under it.</summary>
        public static string CarpetaDatos { get; set; } = Path.Combine(Path.GetTempPath(), "juego-datos");
        public static bool isBatchMode { get; set; }
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => false;
        /// <summary>
        /// These are fixed values whatever the host is: always LinuxPlayer, never the Editor, never
        /// mobile. Unity reports the platform the player actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string persistentDataPath => Carpeta("persistent");
        public static string temporaryCachePath => Carpeta("cache");
        public static string streamingAssetsPath => Carpeta("StreamingAssets");
        static string Carpeta(string n) { string p = Path.Combine(CarpetaDatos, n); Directory.CreateDirectory(p); return p; }
        public static void Quit() => Motor.Salir();
        /// <summary>
        /// This stub only prints the URL. Unity hands it to the system to open, for example in the
        /// browser.
        /// </summary>
        public static void OpenURL(string url) => Console.Out.WriteLine("[OpenURL] " + url);
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal object rutina; }
    public sealed class WaitForSeconds : YieldInstruction { internal float segundos; public WaitForSeconds(float s) { segundos = s; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float hasta = -1f;
        public WaitForSecondsRealtime(float t) { waitTime = t; }
        public override bool keepWaiting
        {
            get { if (hasta < 0) hasta = Time.realtimeSinceStartup + waitTime; if (Time.realtimeSinceStartup < hasta) return true; hasta = -1f; return false; }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> f; public WaitUntil(Func<bool> f) { this.f = f; }
        public override bool keepWaiting => !f();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> f; public WaitWhile(Func<bool> f) { this.f = f; }
        public override bool keepWaiting => f();
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Progress is only ever 0 or 1 in this stub. Unity's scene and asset loads report
        /// fractional values while they run.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public event Action<AsyncOperation> completed;
        internal void Completar() { isDone = true; completed?.Invoke(this); }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> datos;
        static string Archivo => Path.Combine(Application.persistentDataPath, "playerprefs.txt");
        static Dictionary<string, string> Valores
        {
            get
            {
                if (datos != null) return datos;
                datos = new Dictionary<string, string>();
                if (File.Exists(Archivo))
                    foreach (var l in File.ReadAllLines(Archivo))
                    { int i = l.IndexOf('\t'); if (i > 0) datos[Uri.UnescapeDataString(l.Substring(0, i))] = Uri.UnescapeDataString(l.Substring(i + 1)); }
                return datos;
            }
        }
        /// <summary>Forgets the loaded values (after the data folder moves).</summary>
        public static void Recargar() { datos = null; }
        public static bool HasKey(string k) => Valores.ContainsKey(k);
        public static void DeleteKey(string k) => Valores.Remove(k);
        public static void DeleteAll() => Valores.Clear();
        public static string GetString(string k, string def = "") => Valores.TryGetValue(k, out var v) ? v : def;
        public static void SetString(string k, string v) => Valores[k] = v ?? "";
        public static int GetInt(string k, int def = 0) => Valores.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : def;
        public static void SetInt(string k, int v) => Valores[k] = v.ToString();
        public static float GetFloat(string k, float def = 0f) => Valores.TryGetValue(k, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : def;
        public static void SetFloat(string k, float v) => Valores[k] = v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        public static void Save()
        {
            var l = new List<string>();
            foreach (var kv in Valores) l.Add(Uri.EscapeDataString(kv.Key) + "\t" + Uri.EscapeDataString(kv.Value));
            File.WriteAllLines(Archivo, l);
        }
    }
}
