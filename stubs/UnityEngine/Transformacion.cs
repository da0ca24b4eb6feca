// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy with real position/rotation/scale math.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform padre;
        internal readonly List<Transform> hijos = new List<Transform>();
        internal Vector3 posLocal;   // a RectTransform keeps its anchoredPosition here; localPosition adds the anchor point
        Quaternion rotLocal = Quaternion.identity;
        Vector3 escalaLocal = Vector3.one;
        public bool hasChanged { get; set; }

        internal void CopiarDe(Transform o)
        {
            posLocal = o.posLocal; rotLocal = o.rotLocal; escalaLocal = o.escalaLocal; padre = o.padre;
            hijos.AddRange(o.hijos);
            foreach (var h in hijos) h.padre = this;
            if (padre != null) padre.hijos[padre.hijos.IndexOf(o)] = this;
        }

        public Transform parent { get => padre; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.padre != null) t = t.padre; return t; } }
        public int childCount => hijos.Count;
        public Transform GetChild(int i) => hijos[i];
        public int GetSiblingIndex() => padre != null ? padre.hijos.IndexOf(this) : 0;
        public void SetSiblingIndex(int i)
        {
            if (padre == null) return;
            padre.hijos.Remove(this);
            padre.hijos.Insert(Mathf.Clamp(i, 0, padre.hijos.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.padre) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => hijos.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 esc = lossyScale;
            bool activoAntes = gameObject.activeInHierarchy;
            padre?.hijos.Remove(this);
            padre = p;
            p?.hijos.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ep = p != null ? p.lossyScale : Vector3.one;
                escalaLocal = new Vector3(Div(esc.x, ep.x), Div(esc.y, ep.y), Div(esc.z, ep.z));
            }
            if (p != null) gameObject.escena = p.gameObject.escena;
            if (activoAntes != gameObject.activeInHierarchy) Motor.CambioActivo(gameObject, !activoAntes);
            hasChanged = true;
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;

        public Transform Find(string ruta)
        {
            Transform t = this;
            foreach (var parte in ruta.Split('/'))
            {
                Transform encontrado = null;
                foreach (var h in t.hijos) if (h.name == parte) { encontrado = h; break; }
                if (encontrado == null) return null;
                t = encontrado;
            }
            return t;
        }

        public Vector3 localPosition { get => posLocal + Ancla(); set { posLocal = value - Ancla(); hasChanged = true; } }
        /// <summary>Where a RectTransform's anchors put its pivot inside the parent's rect (zero for a plain Transform).</summary>
        internal virtual Vector3 Ancla() => Vector3.zero;
        public Quaternion localRotation { get => rotLocal; set { rotLocal = value; hasChanged = true; } }
        public Vector3 localScale { get => escalaLocal; set { escalaLocal = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => rotLocal.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => padre == null ? localPosition : padre.TransformPoint(localPosition);
            set => localPosition = padre == null ? value : padre.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => padre == null ? rotLocal : padre.rotation * rotLocal;
            set => localRotation = padre == null ? value : Quaternion.Inverse(padre.rotation) * value;
        }
        /// <summary>
        /// Here the scales simply multiply component by component down the chain, ignoring any
        /// rotation between levels. Unity's lossyScale instead approximates the skew that a
        /// rotated, non-uniformly scaled parent gives.
        /// </summary>
        public Vector3 lossyScale => padre == null ? escalaLocal : Vector3.Scale(padre.lossyScale, escalaLocal);
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        /// <summary>
        /// This property is read-only here. Unity's forward can also be set, which turns the
        /// rotation with LookRotation toward the given direction.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 r = rotLocal * Vector3.Scale(escalaLocal, p) + localPosition;
            return padre == null ? r : padre.TransformPoint(r);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (padre != null) p = padre.InverseTransformPoint(p);
            Vector3 q = Quaternion.Inverse(rotLocal) * (p - localPosition);
            return new Vector3(Div(q.x, escalaLocal.x), Div(q.y, escalaLocal.y), Div(q.z, escalaLocal.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public void LookAt(Vector3 objetivo) => rotation = Quaternion.LookRotation(objetivo - position);
        public void LookAt(Vector3 objetivo, Vector3 arriba) => rotation = Quaternion.LookRotation(objetivo - position, arriba);
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Translate(Vector3 d) => position += rotation * d;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition
        {
            get => new Vector2(posLocal.x, posLocal.y);
            set { posLocal = new Vector3(value.x, value.y, posLocal.z); hasChanged = true; }
        }
        // Unity: localPosition = the parent rect's point at Lerp(anchorMin, anchorMax, pivot) + anchoredPosition.
        internal override Vector3 Ancla()
        {
            if (!(padre is RectTransform p)) return Vector3.zero;
            Rect r = p.rect;
            Vector2 a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return new Vector3(r.xMin + r.width * a.x, r.yMin + r.height * a.y, 0f);
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        Vector2 TamPadre()
        {
            if (padre is RectTransform p) return p.rect.size;
            return new Vector2(Screen.width, Screen.height);
        }
        public Rect rect
        {
            get
            {
                Vector2 tam = sizeDelta + Vector2.Scale(anchorMax - anchorMin, TamPadre());
                return new Rect(-pivot.x * tam.x, -pivot.y * tam.y, tam.x, tam.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis eje, float tam)
        {
            Vector2 s = sizeDelta; Vector2 ext = Vector2.Scale(anchorMax - anchorMin, TamPadre());
            s[(int)eje] = tam - ext[(int)eje]; sizeDelta = s;
        }
        /// <summary>
        /// A null array, or one shorter than four, throws here, while Unity logs an error and
        /// returns. The corner order (bottom-left, top-left, top-right, bottom-right) matches
        /// Unity's.
        /// </summary>
        public void GetWorldCorners(Vector3[] esquinas)
        {
            Rect r = rect;
            esquinas[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            esquinas[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            esquinas[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            esquinas[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        public enum Axis { Horizontal, Vertical }
    }
}
