// Stand-in for UnityEngine.Input: key, mouse and touch state that a device stand-in (the console) feeds between frames.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum TouchPhase { Began, Moved, Stationary }
    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> mantenidas = new HashSet<KeyCode>(), abajo = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pulsadasPendientes = new HashSet<KeyCode>(), deUnCuadro = new HashSet<KeyCode>();
        static readonly List<(KeyCode tecla, bool mantener)> cambiosPendientes = new List<(KeyCode, bool)>();

        static Input() { Motor.AntesDelCuadro += NuevoCuadro; }

        /// <summary>Applies what the device queued since the last frame (runs by itself at the start of every frame, before Update).</summary>
        static void NuevoCuadro()
        {
            abajo.Clear();
            foreach (var k in deUnCuadro) mantenidas.Remove(k);
            deUnCuadro.Clear();
            foreach (var (k, mantener) in cambiosPendientes)
                if (mantener) { if (mantenidas.Add(k)) abajo.Add(k); }
                else mantenidas.Remove(k);
            foreach (var k in pulsadasPendientes) { if (mantenidas.Add(k)) abajo.Add(k); deUnCuadro.Add(k); }
            cambiosPendientes.Clear(); pulsadasPendientes.Clear();
        }

        /// <summary>Presses a key for one frame: down and held in the next frame, up in the one after.</summary>
        public static void PulsarTecla(KeyCode tecla) => pulsadasPendientes.Add(tecla);
        /// <summary>Holds (true) or releases (false) a key from the next frame on, e.g. a modifier such as LeftControl.</summary>
        public static void MantenerTecla(KeyCode tecla, bool mantener) => cambiosPendientes.Add((tecla, mantener));
        /// <summary>Moves the mouse to a screen point (pixels, origin bottom-left).</summary>
        public static void MoverRaton(Vector2 pantalla) => mousePosition = new Vector3(pantalla.x, pantalla.y, 0f);
        /// <summary>Moves the mouse there and clicks a button (0 left, 1 right, 2 middle) for one frame.</summary>
        public static void ClicRaton(Vector2 pantalla, int boton)
        {
            MoverRaton(pantalla);
            PulsarTecla(KeyCode.Mouse0 + boton);
        }

        public static Vector3 mousePosition { get; private set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        public static bool GetKey(KeyCode k) => mantenidas.Contains(k);
        public static bool GetKeyDown(KeyCode k) => abajo.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool anyKeyDown => abajo.Count > 0;
        /// <summary>No mouse wheel on the console device.</summary>
        public static Vector2 mouseScrollDelta => Vector2.zero;
        /// <summary>No touch screen here.</summary>
        public static int touchCount => 0;
        public static Touch GetTouch(int indice) => throw new System.ArgumentException("Index out of bounds.");
    }
}
