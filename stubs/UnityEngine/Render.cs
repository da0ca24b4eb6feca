// Stand-in for UnityEngine's rendering components (Camera, renderers, materials, lights, animation): data only, with real camera and bounds math.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera, in an active object, tagged MainCamera.</summary>
        public static Camera main => Motor.Objetos().Where(g => g.CompareTag("MainCamera") && g.activeInHierarchy)
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
        public bool orthographic;
        public float orthographicSize = 5f, fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask = -1;
        public bool allowHDR = true, allowMSAA = true;
        public RenderTexture targetTexture;
        float aspectFijo = -1f;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => aspectFijo > 0 ? aspectFijo : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set => aspectFijo = value; }
        /// <summary>
        /// Render does nothing in this stub, unlike Unity, where it draws the camera's view once
        /// into its target.
        /// </summary>
        public void Render() { }

        // Viewport (0..1, z = distance along the view) <-> world.
        Vector2 MedioAlto(float z) { float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z; return new Vector2(h * aspect, h); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            Vector2 m = MedioAlto(v.z);
            return transform.position + transform.rotation * new Vector3((v.x * 2f - 1f) * m.x, (v.y * 2f - 1f) * m.y, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            Vector2 m = MedioAlto(l.z);
            if (m.x == 0f || m.y == 0f) return new Vector3(0.5f, 0.5f, l.z);
            return new Vector3(l.x / m.x * 0.5f + 0.5f, l.y / m.y * 0.5f + 0.5f, l.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 s) => new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(ScreenToViewportPoint(s));
        public Vector3 WorldToScreenPoint(Vector3 p) => ViewportToScreenPoint(WorldToViewportPoint(p));
    }

    public static class SortingLayer
    {
        static readonly List<string> nombres = new List<string> { "Default" };
        public static int NameToID(string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return 0;
            int i = nombres.IndexOf(nombre);
            // An unknown name is added here as a new layer with the next ID. Unity only knows the
            // sorting layers defined in the project settings and adds none at runtime.
            if (i < 0) { nombres.Add(nombre); i = nombres.Count - 1; }
            return i;
        }
        public static string IDToName(int id) => id >= 0 && id < nombres.Count ? nombres[id] : "";
    }

    public class Renderer : Component
    {
        bool habilitado = true;
        Material[] materiales = new Material[0];
        MaterialPropertyBlock[] bloques = new MaterialPropertyBlock[1];
        public bool enabled { get => habilitado; set => habilitado = value; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public Material sharedMaterial { get => materiales.Length > 0 ? materiales[0] : null; set { if (materiales.Length == 0) materiales = new Material[1]; materiales[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materiales.Clone(); set => materiales = value != null ? (Material[])value.Clone() : new Material[0]; }
        /// <summary>
        /// Renderers with no sprite or mesh in this stub report a zero-size box at the transform's
        /// position. Unity computes bounds from the geometry actually drawn, such as a trail's
        /// points or particles.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public void GetPropertyBlock(MaterialPropertyBlock b) => b.CopiarDe(bloques[0]);
        public bool HasPropertyBlock() => bloques[0] != null;
        public void SetPropertyBlock(MaterialPropertyBlock b) => SetPropertyBlock(b, 0);
        public void SetPropertyBlock(MaterialPropertyBlock b, int indice)
        {
            if (indice >= bloques.Length) Array.Resize(ref bloques, indice + 1);
            if (b == null) { bloques[indice] = null; return; }
            bloques[indice] = new MaterialPropertyBlock();
            bloques[indice].CopiarDe(b);
        }

        /// <summary>World bounds of a local box through this transform (8 corners).</summary>
        internal Bounds AMundo(Bounds local)
        {
            Vector3 mn = local.min, mx = local.max;
            var b = new Bounds(transform.TransformPoint(mn), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
            return b;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                Bounds l = sprite.bounds;
                if (flipX) l.center = new Vector3(-l.center.x, l.center.y, l.center.z);
                if (flipY) l.center = new Vector3(l.center.x, -l.center.y, l.center.z);
                return AMundo(l);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds { get { var m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? AMundo(m.bounds) : base.bounds; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool forceMatrixRecalculationPerRender { get; set; }
        public override Bounds bounds => sharedMesh != null ? AMundo(sharedMesh.bounds) : base.bounds;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool autodestruct { get; set; }
        /// <summary>
        /// Clear does nothing in this stub, which keeps no trail points; Unity removes the points
        /// the trail has laid down.
        /// </summary>
        public void Clear() { }
    }

    public sealed class ParticleSystem : Component { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Mesh : Object
    {
        public int vertexCount => vertices.Length;
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> porNombre = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>Every name gives a shader (no shader files exist here).</summary>
        public static Shader Find(string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return null;
            // Unity's Shader.Find returns null for a shader it cannot find. This stub creates and
            // caches a shader for any non-empty name, and creates a new one if the cached shader
            // was destroyed.
            if (!porNombre.TryGetValue(nombre, out var s) || !s) porNombre[nombre] = s = new Shader { name = nombre };
            return s;
        }
        public static int PropertyToID(string nombre)
        {
            if (!ids.TryGetValue(nombre, out int id)) ids[nombre] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        internal Dictionary<int, object> props = new Dictionary<int, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(int id) => props.ContainsKey(id);
        public void SetFloat(string n, float v) => props[Shader.PropertyToID(n)] = v;
        public void SetColor(string n, Color c) => props[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => props[id] = c;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => props.TryGetValue(id, out var v) && v is Color c ? c : Color.white;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        public void Clear() => props.Clear();
        public void SetColor(int id, Color c) => props[id] = c;
        internal void CopiarDe(MaterialPropertyBlock o) { props.Clear(); if (o != null) foreach (var kv in o.props) props[kv.Key] = kv.Value; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both Blit overloads do nothing here, unlike Unity, which draws the source texture into
        /// the destination, through the material when one is given.
        /// </summary>
        public static void Blit(Texture origen, RenderTexture destino) { }
        public static void Blit(Texture origen, RenderTexture destino, Material mat) { }
    }

    public enum SkinWeights { None = 0, FourBones = 4 }
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
    }

    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public enum WrapMode { Default = 0, Loop = 2 }
    public sealed class AnimationClip : Object
    {
        public WrapMode wrapMode { get; set; }
    }
    public sealed class AnimationState
    {
        public string name { get; set; }
        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public float time { get; set; }
        public bool enabled { get; set; }
    }
    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> estados = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public AnimationState this[string nombre] => estados.FirstOrDefault(e => e.name == nombre);
        public void AddClip(AnimationClip c, string nombre) { estados.RemoveAll(e => e.name == nombre); estados.Add(new AnimationState { name = nombre, clip = c, wrapMode = c?.wrapMode ?? WrapMode.Default }); }
        public bool Play() => clip != null && Play(estados.FirstOrDefault(e => e.clip == clip)?.name ?? clip.name);
        public bool Play(string nombre)
        {
            var e = this[nombre];
            if (e == null) return false;
            foreach (var x in estados) x.enabled = x == e;
            e.time = 0f;
            return true;
        }
        public IEnumerator GetEnumerator() => estados.ToList().GetEnumerator();
    }

    public class RuntimeAnimatorController : Object { }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// Play, Rebind and Update are empty in this stub, so no state machine runs and nothing is
        /// posed, unlike Unity's Animator.
        /// </summary>
        public void Play(int estadoHash, int capa, float tiempoNormalizado) { }
        public void Rebind() { }
        public void Update(float delta) { }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
    public class Rigidbody : Component { }

    public enum CursorMode { Auto }
    public static class Cursor
    {
        /// <summary>
        /// SetCursor does nothing here; in Unity it replaces the mouse cursor image.
        /// </summary>
        public static void SetCursor(Texture2D textura, Vector2 punto, CursorMode modo) { }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// The copy buffer is a plain string in this stub, not the system clipboard as in Unity.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class ColorUtility
    {
        static readonly Dictionary<string, Color> nombrados = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = Color.red, ["cyan"] = Color.cyan, ["aqua"] = Color.cyan, ["blue"] = Color.blue, ["darkblue"] = new Color(0, 0, 160 / 255f),
            ["lightblue"] = new Color(173 / 255f, 216 / 255f, 230 / 255f), ["purple"] = new Color(128 / 255f, 0, 128 / 255f),
            ["yellow"] = Color.yellow, ["lime"] = Color.green, ["fuchsia"] = Color.magenta, ["magenta"] = Color.magenta, ["white"] = Color.white,
            ["silver"] = new Color(192 / 255f, 192 / 255f, 192 / 255f), ["grey"] = new Color(128 / 255f, 128 / 255f, 128 / 255f),
            ["gray"] = new Color(128 / 255f, 128 / 255f, 128 / 255f), ["black"] = Color.black, ["orange"] = new Color(1f, 165 / 255f, 0),
            ["brown"] = new Color(165 / 255f, 42 / 255f, 42 / 255f), ["maroon"] = new Color(128 / 255f, 0, 0), ["green"] = new Color(0, 128 / 255f, 0),
            ["olive"] = new Color(128 / 255f, 128 / 255f, 0), ["navy"] = new Color(0, 0, 128 / 255f), ["teal"] = new Color(0, 128 / 255f, 128 / 255f),
        };
        /// <summary>#RGB, #RRGGBB, #RGBA, #RRGGBBAA or a colour name.</summary>
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] != '#') return nombrados.TryGetValue(s, out color);
            string h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(c => new string(c, 2)));
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
