// Stand-in for the Unity engine's player loop: object registry, lifecycle messages by reflection, coroutines,
// Invoke, end-of-frame destruction, DontDestroyOnLoad and Instantiate's deep copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Motor
    {
        const BindingFlags Todos = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly List<GameObject> objetos = new List<GameObject>();
        static readonly HashSet<Component> despiertos = new HashSet<Component>();
        static readonly HashSet<Component> iniciados = new HashSet<Component>();
        static readonly List<(Object obj, float cuando)> porDestruir = new List<(Object, float)>();
        internal static int EscenaActual;
        internal const int EscenaPersistente = -1;

        internal static void Registrar(GameObject g) => objetos.Add(g);
        internal static IEnumerable<GameObject> Objetos() => objetos.Where(g => !g.destruido).ToArray();

        /// <summary>Assets are never found: Unity's Find* returns no prefabs and no HideFlags.DontSave objects; here that is whatever hangs from a root marked DontSave (the start's prefab holder).</summary>
        internal static bool EsRecurso(GameObject g) => (g.transform.root.gameObject.hideFlags & HideFlags.DontSave) == HideFlags.DontSave;
        internal static IEnumerable<T> Buscar<T>(bool inactivos)
        {
            foreach (var g in Objetos())
            {
                if (!inactivos && !g.activeInHierarchy || EsRecurso(g)) continue;
                foreach (var c in g.GetComponents<T>())
                    if (inactivos || !(c is Behaviour b) || b.enabled) yield return c;
            }
        }

        // ---- messages ----
        static readonly Dictionary<(Type, string), MethodInfo> cacheMetodos = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Metodo(Type t, string nombre)
        {
            if (cacheMetodos.TryGetValue((t, nombre), out var m)) return m;
            for (var tt = t; tt != null && tt != typeof(MonoBehaviour); tt = tt.BaseType)
            {
                m = tt.GetMethods(Todos | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == nombre && x.GetParameters().Length == 0);
                if (m != null) break;
            }
            cacheMetodos[(t, nombre)] = m;
            return m;
        }
        internal static bool Tiene(Component c, string nombre) => Metodo(c.GetType(), nombre) != null;
        internal static void Enviar(Component c, string nombre)
        {
            var m = Metodo(c.GetType(), nombre);
            if (m == null) return;
            try
            {
                var r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb) IniciarCorrutina(mb, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static void ComponenteAgregado(Component c)
        {
            if (c.go.activeInHierarchy) Despertar(c);
        }
        static void Despertar(Component c)
        {
            if (c.destruido || !despiertos.Add(c)) return;
            Enviar(c, "Awake");
            if (!c.destruido && c is Behaviour b && b.enabled && c.go.activeInHierarchy) Enviar(c, "OnEnable");
        }
        internal static void CambioHabilitado(Behaviour b)
        {
            if (b.go == null || !b.go.activeInHierarchy || !despiertos.Contains(b)) return;
            Enviar(b, b.enabled ? "OnEnable" : "OnDisable");
        }
        internal static void CambioActivo(GameObject g, bool activado)
        {
            foreach (var c in ComponentesBajo(g, true).OrderBy(x => x is Behaviour b ? Orden(b) : 0))
            {
                if (activado) { if (!despiertos.Contains(c)) Despertar(c); else if (c is Behaviour b && b.enabled) Enviar(c, "OnEnable"); }
                else if (despiertos.Contains(c) && c is Behaviour b && b.enabled) { Enviar(c, "OnDisable"); DetenerCorrutinas(c as MonoBehaviour); }
            }
        }
        /// <summary>The components of g and its children; with soloActivos, children that are inactive themselves are left out with their subtree (their state does not change with g's).</summary>
        static List<Component> ComponentesBajo(GameObject g, bool soloActivos = false)
        {
            var lista = new List<Component>();
            void Rec(Transform t) { lista.AddRange(t.gameObject.componentes); foreach (var h in t.hijos.ToArray()) if (!soloActivos || h.gameObject.activeSelf) Rec(h); }
            Rec(g.transform);
            return lista;
        }

        // ---- destruction ----
        internal static void Destruir(Object o, float t) => porDestruir.Add((o, Time.time + t));
        /// <summary>
        /// Destroying a Transform here destroys its whole GameObject, whereas Unity refuses to
        /// destroy a Transform component and logs an error instead.
        /// </summary>
        internal static void DestruirYa(Object o)
        {
            if (o.destruido) return;
            if (o is GameObject g)
            {
                foreach (var c in ComponentesBajo(g)) DestruirComponente(c);
                void Marcar(Transform t) { foreach (var h in t.hijos.ToArray()) Marcar(h); t.gameObject.destruido = true; }
                g.transform.padre?.hijos.Remove(g.transform);
                Marcar(g.transform);
                objetos.RemoveAll(x => x.destruido);
            }
            else if (o is Transform tr) DestruirYa(tr.gameObject);
            else if (o is Component c) { DestruirComponente(c); c.go.componentes.Remove(c); }
            else o.destruido = true;
        }
        static void DestruirComponente(Component c)
        {
            if (c.destruido) return;
            if (despiertos.Contains(c))
            {
                if (c is Behaviour b && b.enabled && c.go.activeInHierarchy) Enviar(c, "OnDisable");
                Enviar(c, "OnDestroy");
            }
            DetenerCorrutinas(c as MonoBehaviour);
            CancelarInvocaciones(c as MonoBehaviour, null);
            despiertos.Remove(c); iniciados.Remove(c);
            c.destruido = true;
        }
        internal static void NoDestruirAlCargar(Object o)
        {
            var g = o is Component c ? c.go : o as GameObject;
            if (g == null) return;
            void Rec(Transform t) { t.gameObject.escena = EscenaPersistente; foreach (var h in t.hijos) Rec(h); }
            Rec(g.transform.root);
        }
        /// <summary>Destroys every object, DontDestroyOnLoad ones too, and drops pending work (a fresh engine between tests).</summary>
        public static void DestruirTodo()
        {
            foreach (var g in Objetos().Where(g => g.transform.parent == null).ToArray()) DestruirYa(g);
            rutinas.Clear(); invocaciones.Clear(); porDestruir.Clear();
        }
        /// <summary>Destroys every object that is not DontDestroyOnLoad (scene change).</summary>
        public static void DescargarEscena()
        {
            foreach (var g in Objetos().Where(g => g.transform.parent == null && g.escena != EscenaPersistente).ToArray()) DestruirYa(g);
        }

        // ---- Instantiate: deep copy of the hierarchy and of the components' fields ----
        internal static Object Clonar(Object original, Transform padre, bool mundo, Vector3? pos, Quaternion? rot)
        {
            GameObject origen = original is Component oc ? oc.go : original as GameObject;
            // Instantiating an Object that is neither a GameObject, a Component nor a
            // ScriptableObject hands back the same instance in this stub, while Unity returns a
            // new copy (a Material, for one).
            if (origen == null) return original is ScriptableObject ? (Object)original.MemberwiseCloneObj() : original;
            var mapa = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copia = CopiarJerarquia(origen, mapa);
            foreach (var par in mapa.ToArray())
                if (par.Key is Component co && !(co is Transform)) CopiarCampos(co, (Component)par.Value, mapa);
            var t = copia.transform;
            t.posLocal = origen.transform.posLocal; t.localRotation = origen.transform.localRotation; t.localScale = origen.transform.localScale;
            if (padre != null) t.SetParent(padre, mundo && pos == null);
            if (pos != null) { t.position = pos.Value; t.rotation = rot.Value; }
            copia.name = origen.name + "(Clone)";
            if (copia.activeInHierarchy) foreach (var c in ComponentesBajo(copia, true)) Despertar(c);
            return original is Component ? (Object)mapa[original] : copia;
        }
        static GameObject CopiarJerarquia(GameObject g, Dictionary<object, object> mapa)
        {
            var ng = new GameObject(g.name) { tag = g.tag, layer = g.layer };
            ng.SetActiveSinAvisar(g.activeSelf);
            mapa[g] = ng;
            if (g.transform is RectTransform rt) { var nrt = (RectTransform)ng.AddComponentInterno(typeof(RectTransform)); nrt.anchorMin = rt.anchorMin; nrt.anchorMax = rt.anchorMax; nrt.pivot = rt.pivot; nrt.sizeDelta = rt.sizeDelta; }
            mapa[g.transform] = ng.transform;
            foreach (var c in g.componentes.Skip(1)) mapa[c] = ng.AddComponentInterno(c.GetType());
            foreach (var h in g.transform.hijos)
            {
                var nh = CopiarJerarquia(h.gameObject, mapa);
                nh.transform.padre = ng.transform; ng.transform.hijos.Add(nh.transform);
                nh.transform.posLocal = h.posLocal; nh.transform.localRotation = h.localRotation; nh.transform.localScale = h.localScale;
            }
            return ng;
        }
        // As Unity's serializer: a script's public or [SerializeField] fields of serializable types are copied; its other fields
        // (private state, dictionaries, sets, delegates) keep what the copy's constructor gives them. The engine's own
        // components (this assembly's types) keep all their state.
        static bool SeCopia(FieldInfo f) => f.DeclaringType.Assembly == typeof(Motor).Assembly
            || (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType));
        static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.Assembly == typeof(Motor).Assembly) return true;
            return !t.IsGenericType && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.IsSerializable;
        }
        static void CopiarCampos(Component de, Component a, Dictionary<object, object> mapa)
        {
            for (var t = de.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(Todos | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || !SeCopia(f)) continue;
                    var v = f.GetValue(de);
                    if (v != null && mapa.TryGetValue(v, out var nuevo)) v = nuevo;
                    else if (v is IList lista && !(v is Array) && f.FieldType.IsGenericType)
                    {
                        var nl = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var x in lista) nl.Add(x != null && mapa.TryGetValue(x, out var nx) ? nx : x);
                        v = nl;
                    }
                    else if (v is Array arr && !arr.GetType().GetElementType().IsValueType)
                    {
                        var na = (Array)arr.Clone();
                        for (int i = 0; i < na.Length; i++) { var x = na.GetValue(i); if (x != null && mapa.TryGetValue(x, out var nx)) na.SetValue(nx, i); }
                        v = na;
                    }
                    f.SetValue(a, v);
                }
        }

        // ---- coroutines ----
        sealed class Rutina
        {
            public MonoBehaviour duenio; public Stack<IEnumerator> pila = new Stack<IEnumerator>();
            public Coroutine handle; public IEnumerator raiz; public object espera; public float hasta; public bool real; public bool fin;
        }
        static readonly List<Rutina> rutinas = new List<Rutina>();
        internal static Coroutine IniciarCorrutina(MonoBehaviour mb, IEnumerator e)
        {
            if (e == null) return null;
            var r = new Rutina { duenio = mb, raiz = e, handle = new Coroutine() };
            r.handle.rutina = r;
            r.pila.Push(e);
            rutinas.Add(r);
            Avanzar(r);
            return r.handle;
        }
        internal static bool Terminada(Coroutine c) => c?.rutina is Rutina r && r.fin;
        internal static void DetenerCorrutina(MonoBehaviour mb, Coroutine c) { if (c?.rutina is Rutina r) r.fin = true; }
        internal static void DetenerCorrutina(MonoBehaviour mb, IEnumerator e) { foreach (var r in rutinas) if (r.duenio == (object)mb && r.raiz == e) r.fin = true; }
        internal static void DetenerCorrutinas(MonoBehaviour mb) { if (mb is null) return; foreach (var r in rutinas) if (ReferenceEquals(r.duenio, mb)) r.fin = true; }

        static bool Lista(Rutina r)
        {
            switch (r.espera)
            {
                case null: return true;
                case WaitForSeconds _: case WaitForSecondsRealtime _: return (r.real ? Time.realtimeSinceStartup : Time.time) >= r.hasta;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case Coroutine co: return co.rutina == null || ((Rutina)co.rutina).fin;
                case AsyncOperation op: return op.isDone;
                // WaitForEndOfFrame resumes at the next frame's coroutine pass, after that frame's
                // Update, whereas Unity resumes it at the end of the same frame in which it was
                // yielded.
                case WaitForEndOfFrame _: case WaitForFixedUpdate _: return true;
                default: return true;
            }
        }
        static void Avanzar(Rutina r)
        {
            while (!r.fin)
            {
                if (r.duenio is null || r.duenio.destruido || !r.duenio.go.activeInHierarchy) { r.fin = true; return; }
                if (!Lista(r)) return;
                r.espera = null;
                var top = r.pila.Peek();
                bool siguio;
                try { siguio = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); r.fin = true; return; }
                if (!siguio) { r.pila.Pop(); if (r.pila.Count == 0) { r.fin = true; return; } continue; }
                var y = top.Current;
                if (y is IEnumerator anidado) { r.pila.Push(anidado); continue; }
                r.espera = y;
                if (y is WaitForSeconds ws) { r.hasta = Time.time + ws.segundos; r.real = false; }
                else if (y is WaitForSecondsRealtime wr) { r.hasta = Time.realtimeSinceStartup + wr.waitTime; r.real = true; }
                return;
            }
        }

        // ---- Invoke ----
        sealed class Invocacion { public MonoBehaviour mb; public string metodo; public float cuando, repetir; public bool fin; }
        static readonly List<Invocacion> invocaciones = new List<Invocacion>();
        internal static void Invocar(MonoBehaviour mb, string metodo, float t, float repetir) =>
            invocaciones.Add(new Invocacion { mb = mb, metodo = metodo, cuando = Time.time + t, repetir = repetir });
        internal static void CancelarInvocaciones(MonoBehaviour mb, string metodo)
        {
            if (mb is null) return;
            foreach (var i in invocaciones) if (ReferenceEquals(i.mb, mb) && (metodo == null || i.metodo == metodo)) i.fin = true;
        }
        internal static bool EstaInvocando(MonoBehaviour mb, string metodo) => invocaciones.Any(i => !i.fin && ReferenceEquals(i.mb, mb) && i.metodo == metodo);

        // ---- the frame ----
        /// <summary>Called after each frame (the network stand-in compares SyncVars here).</summary>
        public static event Action DespuesDelCuadro;
        /// <summary>Called before Update each frame (the input device stand-in feeds its actions here).</summary>
        public static event Action AntesDelCuadro;
        static float ultimoFijo;

        public static void Cuadro()
        {
            Time.AvanzarCuadro();
            AntesDelCuadro?.Invoke();
            var activos = Objetos().Where(g => g.activeInHierarchy).SelectMany(g => g.componentes).OfType<Behaviour>()
                .Where(b => b.enabled && !b.destruido).OrderBy(Orden).ToList();
            foreach (var b in activos) if (!iniciados.Contains(b) && despiertos.Contains(b) && Vivo(b)) { iniciados.Add(b); Enviar(b, "Start"); }
            // As many fixed steps run as the elapsed time allows, with no ceiling such as the one
            // Unity's Time.maximumDeltaTime puts on a long frame.
            while (Time.time - ultimoFijo >= Time.fixedDeltaTime)
            {
                ultimoFijo += Time.fixedDeltaTime;
                Physics2D.PasoFijo();
                foreach (var b in activos) if (Vivo(b)) Enviar(b, "FixedUpdate");
            }
            foreach (var b in activos) if (Vivo(b) && iniciados.Contains(b)) Enviar(b, "Update");
            foreach (var inv in invocaciones.ToArray())
            {
                if (inv.fin || Time.time < inv.cuando) continue;
                if (inv.mb is null || inv.mb.destruido) { inv.fin = true; continue; }
                if (inv.repetir >= 0) inv.cuando += Math.Max(inv.repetir, 0.0001f); else inv.fin = true;
                Enviar(inv.mb, inv.metodo);
            }
            invocaciones.RemoveAll(i => i.fin);
            foreach (var r in rutinas.ToArray()) Avanzar(r);
            rutinas.RemoveAll(r => r.fin);
            foreach (var b in activos) if (Vivo(b) && iniciados.Contains(b)) Enviar(b, "LateUpdate");
            foreach (var d in porDestruir.ToArray()) if (Time.time >= d.cuando) { porDestruir.Remove(d); DestruirYa(d.obj); }
            DespuesDelCuadro?.Invoke();
            SceneManagement.SceneManager.CargarPendiente();
        }
        static bool Vivo(Behaviour b) => !b.destruido && b.enabled && b.go.activeInHierarchy;
        static int Orden(Behaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        /// <summary>Application.Quit: OnApplicationQuit to all, then the loop ends.</summary>
        public static bool Saliendo { get; internal set; }
        internal static void Salir()
        {
            if (Saliendo) return;
            Saliendo = true;
            foreach (var c in Objetos().SelectMany(g => g.componentes).ToArray()) Enviar(c, "OnApplicationQuit");
        }
    }

    static class ExtensionObjeto
    {
        static readonly System.Reflection.MethodInfo clonar = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        internal static object MemberwiseCloneObj(this object o) => clonar.Invoke(o, null);
    }
}
