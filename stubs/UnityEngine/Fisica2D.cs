// Stand-in for UnityEngine's 2D physics: colliders in world space, trigger messages by overlap each fixed step, queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }
    public enum CapsuleDirection2D { Vertical, Horizontal }

    public class PhysicsMaterial2D : Object { }

    // Bodies do not integrate motion here: the game moves everything through transforms.
    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public float gravityScale { get; set; } = 1f;
        public bool simulated { get; set; } = true;
        public RigidbodyConstraints2D constraints { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public Vector2 linearVelocity { get; set; }
        public float angularVelocity { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }
    }

    public abstract class Collider2D : Behaviour
    {
        public enum CompositeOperation { None, Merge, Intersect, Difference, Flip }
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        /// <summary>
        /// usedByEffector and compositeOperation are only stored; nothing here reads them to change
        /// shapes or forces, as Unity's effectors and composite colliders do.
        /// </summary>
        public bool usedByEffector { get; set; }
        public CompositeOperation compositeOperation { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public Bounds bounds
        {
            get
            {
                var f = FormaMundo(); float z = transform.position.z;
                var b = new Bounds(); b.SetMinMax(new Vector3(f.min.x, f.min.y, z), new Vector3(f.max.x, f.max.y, z));
                return b;
            }
        }
        public bool OverlapPoint(Vector2 punto) => Geo.Contiene(FormaMundo(), punto);

        // Local outline(s) including offset; the circle overrides FormaMundo instead.
        internal virtual Vector2[][] LazosLocales() => Array.Empty<Vector2[]>();
        internal virtual Forma FormaMundo()
        {
            var t = transform;
            return Forma.Poligono(LazosLocales().Select(l => l.Select(p => (Vector2)t.TransformPoint(p)).ToArray()).ToArray());
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override Forma FormaMundo()
        {
            var s = transform.lossyScale;
            return Forma.Circulo(transform.TransformPoint(offset), radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)));
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public float edgeRadius { get; set; }
        /// <summary>
        /// edgeRadius is not applied: Unity grows the box outline by it and rounds the corners,
        /// while this outline stays the bare rectangle.
        /// </summary>
        internal override Vector2[][] LazosLocales()
        {
            Vector2 o = offset, h = size * 0.5f;
            return new[] { new[] { o - h, o + new Vector2(h.x, -h.y), o + h, o + new Vector2(-h.x, h.y) } };
        }
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }
        /// <summary>
        /// Unity tests an exact capsule; here it is a 16-point polygon, two eight-point half
        /// circles pushed apart by h, e.g. size (0.5, 1) vertical gives r = 0.25, h = 0.25.
        /// </summary>
        internal override Vector2[][] LazosLocales()
        {
            bool vertical = direction == CapsuleDirection2D.Vertical;
            float r = (vertical ? size.x : size.y) * 0.5f, h = Mathf.Max(0f, (vertical ? size.y : size.x) * 0.5f - r);
            var puntos = new Vector2[16];
            for (int k = 0; k < 16; k++)
            {
                float a = (k + 0.5f) * Mathf.PI / 8f, u = r * Mathf.Cos(a), v = r * Mathf.Sin(a);
                v += v > 0 ? h : -h;
                puntos[k] = offset + (vertical ? new Vector2(u, v) : new Vector2(v, u));
            }
            return new[] { puntos };
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        List<Vector2[]> caminos = new List<Vector2[]>();
        public int pathCount
        {
            get => caminos.Count;
            set { while (caminos.Count > value) caminos.RemoveAt(caminos.Count - 1); while (caminos.Count < value) caminos.Add(Array.Empty<Vector2>()); }
        }
        public Vector2[] GetPath(int i) => (Vector2[])caminos[i].Clone();
        public void SetPath(int i, Vector2[] puntos)
        {
            if (i >= pathCount) pathCount = i + 1;
            caminos[i] = (Vector2[])puntos.Clone();
        }
        internal override Vector2[][] LazosLocales() => caminos.Select(c => c.Select(p => p + offset).ToArray()).ToArray();
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
        public static implicit operator bool(RaycastHit2D h) => h.collider != null;
    }

    // A world shape: a circle (r >= 0) or closed outlines tested by the even-odd rule (so inner paths are holes).
    internal sealed class Forma
    {
        public Vector2 c, min, max; public float r = -1f; public Vector2[][] lazos;
        public static Forma Circulo(Vector2 c, float r) => new Forma { c = c, r = r, min = c - Vector2.one * r, max = c + Vector2.one * r };
        public static Forma Poligono(Vector2[][] lazos)
        {
            var f = new Forma { lazos = lazos.Where(l => l.Length > 0).ToArray() };
            var todos = f.lazos.SelectMany(l => l).ToArray();
            if (todos.Length == 0) { f.min = new Vector2(float.MaxValue, float.MaxValue); f.max = -f.min; }
            else { f.min = todos.Aggregate(Vector2.Min); f.max = todos.Aggregate(Vector2.Max); }
            return f;
        }
        public IEnumerable<(Vector2 a, Vector2 b)> Lados()
        {
            foreach (var l in lazos) for (int i = 0; i < l.Length; i++) yield return (l[i], l[(i + 1) % l.Length]);
        }
    }

    internal static class Geo
    {
        static float Cruz(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        public static bool Contiene(Forma f, Vector2 p)
        {
            if (f.r >= 0) return (p - f.c).sqrMagnitude <= f.r * f.r;
            if (p.x < f.min.x || p.y < f.min.y || p.x > f.max.x || p.y > f.max.y) return false;
            bool dentro = false;
            foreach (var (a, b) in f.Lados())
                if ((a.y > p.y) != (b.y > p.y) && p.x < a.x + (p.y - a.y) * (b.x - a.x) / (b.y - a.y)) dentro = !dentro;
            return dentro;
        }
        static float DistSegmento(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a; float l2 = ab.sqrMagnitude;
            float t = l2 > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2) : 0f;
            return (p - (a + ab * t)).magnitude;
        }
        static bool Cruzan(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float d1 = Cruz(b - a, c - a), d2 = Cruz(b - a, d - a), d3 = Cruz(d - c, a - c), d4 = Cruz(d - c, b - c);
            return d1 * d2 <= 0 && d3 * d4 <= 0 && !(d1 == 0 && d2 == 0 && d3 == 0 && d4 == 0 && !CajasTocan(a, b, c, d));
        }
        static bool CajasTocan(Vector2 a, Vector2 b, Vector2 c, Vector2 d) =>
            Math.Max(a.x, b.x) >= Math.Min(c.x, d.x) && Math.Max(c.x, d.x) >= Math.Min(a.x, b.x) && Math.Max(a.y, b.y) >= Math.Min(c.y, d.y) && Math.Max(c.y, d.y) >= Math.Min(a.y, b.y);
        public static bool Solapan(Forma a, Forma b)
        {
            if (a.min.x > b.max.x || b.min.x > a.max.x || a.min.y > b.max.y || b.min.y > a.max.y) return false;
            if (a.r >= 0 && b.r >= 0) return (a.c - b.c).magnitude <= a.r + b.r;
            if (a.r >= 0) (a, b) = (b, a);
            if (b.r >= 0) return Contiene(a, b.c) || a.Lados().Any(l => DistSegmento(b.c, l.a, l.b) <= b.r);
            if (a.lazos.Length == 0 || b.lazos.Length == 0) return false;
            return Contiene(b, a.lazos[0][0]) || Contiene(a, b.lazos[0][0]) || a.Lados().Any(x => b.Lados().Any(y => Cruzan(x.a, x.b, y.a, y.b)));
        }
        // Distance along the unit direction d to where the ray enters f (0 if o is inside).
        public static bool Rayo(Forma f, Vector2 o, Vector2 d, out float t)
        {
            t = float.MaxValue;
            if (Contiene(f, o)) { t = 0; return true; }
            if (d == Vector2.zero) return false;
            if (f.r >= 0)
            {
                Vector2 w = o - f.c; float b = Vector2.Dot(w, d), disc = b * b - (w.sqrMagnitude - f.r * f.r);
                if (disc < 0) return false;
                t = -b - Mathf.Sqrt(disc);
                return t >= 0;
            }
            foreach (var (p, q) in f.Lados())
            {
                Vector2 e = q - p, w = p - o; float den = Cruz(d, e);
                if (Math.Abs(den) < 1e-9f) continue;
                float tt = Cruz(w, e) / den, s = Cruz(w, d) / den;
                if (tt >= 0 && s >= 0 && s <= 1 && tt < t) t = tt;
            }
            return t < float.MaxValue;
        }
    }

    public static class Physics2D
    {
        /// <summary>
        /// Queries take no layer mask and always skip layer 2, which matches Unity's default mask
        /// that leaves out the Ignore Raycast layer.
        /// </summary>
        const int CapaIgnorarRayos = 2;
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Empty here; Unity pushes transform changes into the physics scene on this call, but
        /// these queries read every collider's transform afresh each time.
        /// </summary>
        public static void SyncTransforms() { }

        struct Vivo { public Collider2D col; public Forma forma; public Rigidbody2D rb; public bool movil; }
        static List<Vivo> Vivos(bool consulta)
        {
            var lista = new List<Vivo>();
            foreach (var c in Object.FindObjectsByType<Collider2D>(FindObjectsSortMode.None))
            {
                var rb = c.attachedRigidbody;
                if (rb != null && !rb.simulated) continue;
                if (consulta && (c.gameObject.layer == CapaIgnorarRayos || (c.isTrigger && !queriesHitTriggers))) continue;
                lista.Add(new Vivo { col = c, forma = c.FormaMundo(), rb = rb, movil = rb != null && rb.bodyType != RigidbodyType2D.Static });
            }
            return lista;
        }

        public static Collider2D[] OverlapPointAll(Vector2 point) => Vivos(true).Where(v => Geo.Contiene(v.forma, point)).Select(v => v.col).ToArray();

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity)
        {
            var d = direction.normalized; var mejor = new RaycastHit2D(); float mejorT = float.MaxValue;
            foreach (var v in Vivos(true))
                if (Geo.Rayo(v.forma, origin, d, out float t) && t <= distance && t < mejorT)
                { mejorT = t; mejor = new RaycastHit2D { collider = v.col, point = origin + d * t, distance = t }; }
            return mejor;
        }

        // ---- triggers: pairs with a trigger and a non-static simulated body on at least one side ----
        static HashSet<(Collider2D, Collider2D)> pares = new HashSet<(Collider2D, Collider2D)>();
        /// <summary>
        /// Only trigger messages are sent: solid pairs never get OnCollisionEnter2D,
        /// OnCollisionStay2D or OnCollisionExit2D as they would in Unity.
        /// </summary>
        internal static void PasoFijo()
        {
            var vivos = Vivos(false);
            var actuales = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < vivos.Count; i++)
            {
                var a = vivos[i];
                if (!a.movil) continue;
                for (int j = 0; j < vivos.Count; j++)
                {
                    var b = vivos[j];
                    if (j == i || (b.movil && j < i) || (!a.col.isTrigger && !b.col.isTrigger) || ReferenceEquals(a.rb, b.rb)) continue;
                    if (!Geo.Solapan(a.forma, b.forma)) continue;
                    actuales.Add(a.col.GetInstanceID() < b.col.GetInstanceID() ? (a.col, b.col) : (b.col, a.col));
                }
            }
            foreach (var p in actuales) EnviarPar(p, pares.Contains(p) ? "OnTriggerStay2D" : "OnTriggerEnter2D");
            foreach (var p in pares) if (!actuales.Contains(p)) EnviarPar(p, "OnTriggerExit2D");
            pares = actuales;
        }
        static void EnviarPar((Collider2D a, Collider2D b) p, string nombre) { EnviarA(p.a, p.b, nombre); EnviarA(p.b, p.a, nombre); }
        // Unity sends trigger messages to the collider's object and its body's object, disabled scripts included.
        static void EnviarA(Collider2D col, Collider2D otro, string nombre)
        {
            if (col.go == null || col.go.destruido) return;
            var destinos = col.go.GetComponents<MonoBehaviour>().ToList();
            var rb = col.GetComponentInParent<Rigidbody2D>(true);
            if (rb != null && rb.go != col.go) destinos.AddRange(rb.go.GetComponents<MonoBehaviour>());
            foreach (var mb in destinos) if (mb) Invocar(mb, nombre, otro);
        }

        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        static void Invocar(MonoBehaviour mb, string nombre, Collider2D otro)
        {
            var tipo = mb.GetType();
            if (!cache.TryGetValue((tipo, nombre), out var m))
            {
                for (var t = tipo; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == nombre && x.GetParameters().Length <= 1 && x.GetParameters().All(q => q.ParameterType.IsAssignableFrom(typeof(Collider2D))));
                cache[(tipo, nombre)] = m;
            }
            if (m == null) return;
            try
            {
                var r = m.Invoke(mb, m.GetParameters().Length == 1 ? new object[] { otro } : null);
                if (r is IEnumerator e) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
    }
}
