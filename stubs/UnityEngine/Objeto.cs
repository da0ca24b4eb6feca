// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour and MonoBehaviour: the object model the game's scripts run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        static int siguienteId;
        readonly int idInstancia = ++siguienteId;
        internal bool destruido;
        string nombre = "";
        public virtual string name { get => nombre; set => nombre = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => idInstancia;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destruido, bn = b is null || b.destruido;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destruido;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destruido;
        public override int GetHashCode() => idInstancia;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Motor.Destruir(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) Motor.DestruirYa(obj); }
        public static void DontDestroyOnLoad(Object obj) { Motor.NoDestruirAlCargar(obj); }

        public static T Instantiate<T>(T original) where T : Object => (T)Motor.Clonar(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Motor.Clonar(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Motor.Clonar(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Motor.Clonar(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Motor.Clonar(original, parent, true, position, rotation);

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactivos) where T : Object => Motor.Buscar<T>(inactivos == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        /// <summary>
        /// The sort mode is ignored here, so asking for InstanceID gives the registration order
        /// unchanged. Unity sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode orden) where T : Object => Motor.Buscar<T>(false).ToArray();
        /// <summary>
        /// Here too the sort mode is ignored, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactivos, FindObjectsSortMode orden) where T : Object => Motor.Buscar<T>(inactivos == FindObjectsInactive.Include).ToArray();
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.CompareTag(t);
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool incluirInactivos) => go.GetComponentInChildren<T>(incluirInactivos);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool incluirInactivos) => go.GetComponentsInChildren<T>(incluirInactivos);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool incluirInactivos) => go.GetComponentInParent<T>(incluirInactivos);
        public T[] GetComponents<T>() => go.GetComponents<T>();
    }

    public class Behaviour : Component
    {
        bool habilitado = true;
        public bool enabled
        {
            get => habilitado;
            set { if (habilitado == value) return; habilitado = value; Motor.CambioHabilitado(this); }
        }
        public bool isActiveAndEnabled => habilitado && go != null && go.activeInHierarchy;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> componentes = new List<Component>();
        bool activo = true;
        internal int escena;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] tipos)
        {
            this.name = name;
            escena = Motor.EscenaActual;
            Motor.Registrar(this);
            AddComponentInterno(tipos.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in tipos) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public Transform transform => (Transform)componentes[0];
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activo;
        public bool activeInHierarchy => activo && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(escena);
        public bool isStatic { get; set; }
        public bool CompareTag(string t) => tag == t;
        internal void SetActiveSinAvisar(bool valor) { activo = valor; }
        public void SetActive(bool valor)
        {
            if (activo == valor) return;
            bool antes = activeInHierarchy;
            activo = valor;
            if (antes != activeInHierarchy) Motor.CambioActivo(this, !antes);
        }

        internal Component AddComponentInterno(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            if (c is Transform tr && componentes.Count > 0) { componentes[0] = tr; return tr; }
            componentes.Add(c);
            return c;
        }
        public Component AddComponent(Type t)
        {
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            if (typeof(RectTransform).IsAssignableFrom(t) && !(transform is RectTransform))
            {
                var viejo = transform; var rt = (RectTransform)AddComponentInterno(t);
                rt.CopiarDe(viejo); return rt;
            }
            if (typeof(Transform).IsAssignableFrom(t)) return transform;
            var c = AddComponentInterno(t);
            Motor.ComponenteAgregado(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        static bool Vivo(Component c) => !c.destruido;
        public T GetComponent<T>() { foreach (var c in componentes) if (c is T t && Vivo(c)) return t; return default; }
        public Component GetComponent(Type t) { foreach (var c in componentes) if (t.IsInstanceOfType(c) && Vivo(c)) return c; return null; }
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => componentes.Where(Vivo).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool incluirInactivos) => GetComponentsInChildren<T>(incluirInactivos).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool incluirInactivos)
        {
            var lista = new List<T>();
            Recorrer(transform, incluirInactivos, lista);
            return lista.ToArray();
        }
        static void Recorrer<T>(Transform t, bool inactivos, List<T> lista)
        {
            if (!inactivos && !t.gameObject.activeInHierarchy) return;
            lista.AddRange(t.gameObject.GetComponents<T>());
            foreach (var h in t.hijos.ToArray()) if (h) Recorrer(h, inactivos, lista);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool incluirInactivos)
        {
            for (var t = transform; t != null; t = t.parent)
                if (incluirInactivos || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        public static GameObject Find(string nombre)
        {
            bool desdeRaiz = nombre.StartsWith("/");
            var partes = nombre.Trim('/').Split('/');
            foreach (var g in Motor.Objetos())
            {
                if (!g.activeInHierarchy || g.name != partes[partes.Length - 1]) continue;
                var t = g.transform;
                int i = partes.Length - 2;
                for (; i >= 0; i--) { t = t.parent; if (t == null || t.name != partes[i]) break; }
                if (i < 0 && (!desdeRaiz || t.parent == null)) return g;
            }
            return null;
        }
        public static GameObject FindGameObjectWithTag(string t) => Motor.Objetos().FirstOrDefault(g => g.activeInHierarchy && g.tag == t);
        public static GameObject[] FindGameObjectsWithTag(string t) => Motor.Objetos().Where(g => g.activeInHierarchy && g.tag == t).ToArray();
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator rutina) => Motor.IniciarCorrutina(this, rutina);
        public void StopCoroutine(Coroutine c) => Motor.DetenerCorrutina(this, c);
        public void StopCoroutine(IEnumerator rutina) => Motor.DetenerCorrutina(this, rutina);
        public void StopAllCoroutines() => Motor.DetenerCorrutinas(this);
        public void Invoke(string metodo, float t) => Motor.Invocar(this, metodo, t, -1f);
        public void InvokeRepeating(string metodo, float t, float repetir) => Motor.Invocar(this, metodo, t, repetir);
        public void CancelInvoke() => Motor.CancelarInvocaciones(this, null);
        public void CancelInvoke(string metodo) => Motor.CancelarInvocaciones(this, metodo);
        public bool IsInvoking(string metodo) => Motor.EstaInvocando(this, metodo);
        public static void print(object mensaje) => Debug.Log(mensaje);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only runs the constructor, so neither Awake nor OnEnable is called. Unity calls
        /// both on the new instance before returning it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }
}
