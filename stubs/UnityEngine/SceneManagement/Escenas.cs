// Stand-in for UnityEngine.SceneManagement: scenes are built by code (start/), loaded at the end of the frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly int indice;
        internal Scene(int i) { indice = i; }
        public string name => SceneManager.Nombre(indice);
        public bool IsValid() => indice >= 0 && SceneManager.Nombre(indice) != null;
        public bool isLoaded => IsValid();
        public int buildIndex => indice;
    }

    public static class SceneManager
    {
        static readonly List<string> nombres = new List<string>();
        static int activa = -1;
        static string pendiente;
        /// <summary>Builders of the scenes by name (start/ fills it): each one creates the scene's objects.</summary>
        public static readonly Dictionary<string, Action> Constructores = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static string Nombre(int i) => i >= 0 && i < nombres.Count ? nombres[i] : null;
        public static Scene GetActiveScene() => new Scene(activa);
        public static void LoadScene(string nombre) => pendiente = nombre;
        public static void LoadScene(string nombre, LoadSceneMode modo) => pendiente = nombre;

        internal static void CargarPendiente()
        {
            if (pendiente == null) return;
            string n = pendiente; pendiente = null;
            CargarAhora(n);
        }
        /// <summary>Unloads the active scene and builds the named one (the host's first scene goes through here too).</summary>
        public static void CargarAhora(string nombre)
        {
            if (!Constructores.TryGetValue(nombre, out var construir))
            {
                Debug.LogError("Scene '" + nombre + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            Motor.DescargarEscena();
            nombres.Add(nombre);
            activa = nombres.Count - 1;
            Motor.EscenaActual = activa;
            construir();
            sceneLoaded?.Invoke(new Scene(activa), LoadSceneMode.Single);
        }
    }
}
