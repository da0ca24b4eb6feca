// Stand-in for the SimpleJSON library's node classes: a tolerant JSON parser, the node tree with lazily created missing keys, and a compact writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    /// <summary>
    /// Parses JSON text into a tree of object, array, string, number, bool and null nodes, and
    /// writes that tree back without spaces. Reading a missing key or index gives a placeholder
    /// node that reads as empty and compares equal to null. Writing through that placeholder
    /// attaches a new object or array to the node it was read from.
    /// </summary>
    public static class JSON
    {
        public static JSONNode Parse(string aJSON) => new Lector(aJSON ?? "").Raiz();
    }

    public abstract class JSONNode
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public abstract JSONNodeType Tag { get; }
        /// <summary>
        /// On a string, number, bool or null node, reading a key or index gives a placeholder with
        /// no parent here, which equals null but keeps anything written through it to itself;
        /// SimpleJSON's base indexers return plain null.
        /// </summary>
        public virtual JSONNode this[string aKey] { get => new JSONLazyCreator(null, aKey); set { } }
        public virtual JSONNode this[int aIndex] { get => new JSONLazyCreator(null, null); set { } }
        public virtual string Value => "";
        public virtual int Count => 0;
        public bool IsNumber => Tag == JSONNodeType.Number;
        public bool IsString => Tag == JSONNodeType.String;
        public bool IsBoolean => Tag == JSONNodeType.Boolean;
        public bool IsNull => Tag == JSONNodeType.NullValue;
        public bool IsArray => Tag == JSONNodeType.Array;
        public bool IsObject => Tag == JSONNodeType.Object;

        public virtual void Add(string aKey, JSONNode aItem) { }
        public virtual void Add(JSONNode aItem) => Add("", aItem);
        public virtual bool HasKey(string aKey) => false;

        public virtual IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator() { yield break; }
        public IEnumerable<KeyValuePair<string, JSONNode>> Linq { get { foreach (var kv in this) yield return kv; } }
        public IEnumerable<string> Keys { get { foreach (var kv in this) yield return kv.Key; } }

        public virtual double AsDouble => double.TryParse(Value, NumberStyles.Float, Inv, out double v) ? v : 0.0;
        public virtual int AsInt => (int)AsDouble;
        public virtual float AsFloat => (float)AsDouble;
        public virtual long AsLong => long.TryParse(Value, NumberStyles.Integer, Inv, out long v) ? v : (long)AsDouble;
        public virtual bool AsBool
        {
            get
            {
                // SimpleJSON turns any non-empty text that is not a boolean into true; this stub
                // trims the text first and reads numeric text by its value, so the string "0"
                // gives false here.
                string s = (Value ?? "").Trim();
                if (bool.TryParse(s, out bool b)) return b;
                if (double.TryParse(s, NumberStyles.Float, Inv, out double d)) return d != 0;
                return s.Length > 0;
            }
        }
        public virtual JSONArray AsArray => this as JSONArray;
        public virtual JSONObject AsObject => this as JSONObject;

        internal abstract void Escribir(StringBuilder sb);
        public override string ToString() { var sb = new StringBuilder(); Escribir(sb); return sb.ToString(); }

        public static implicit operator JSONNode(string s) => s == null ? JSONNull.Instancia : new JSONString(s);
        public static implicit operator string(JSONNode d) => d == null ? null : d.Value;
        public static implicit operator JSONNode(double n) => new JSONNumber(n);
        public static implicit operator double(JSONNode d) => d == null ? 0 : d.AsDouble;
        public static implicit operator JSONNode(float n) => new JSONNumber(n);
        public static implicit operator float(JSONNode d) => d == null ? 0 : d.AsFloat;
        public static implicit operator JSONNode(int n) => new JSONNumber(n);
        public static implicit operator int(JSONNode d) => d == null ? 0 : d.AsInt;
        public static implicit operator JSONNode(long n) => new JSONNumber(n);
        public static implicit operator long(JSONNode d) => d == null ? 0 : d.AsLong;
        public static implicit operator JSONNode(bool b) => new JSONBool(b);
        public static implicit operator bool(JSONNode d) => d != null && d.AsBool;
        public static implicit operator JSONNode(KeyValuePair<string, JSONNode> aKeyValue) => aKeyValue.Value;

        // A missing key (lazy creator) and a JSON null both compare equal to null.
        public static bool operator ==(JSONNode a, object b)
        {
            if (ReferenceEquals(a, b)) return true;
            bool aNulo = a is null || a is JSONNull || a is JSONLazyCreator;
            bool bNulo = b is null || b is JSONNull || b is JSONLazyCreator;
            return aNulo ? bNulo : a.Equals(b);
        }
        public static bool operator !=(JSONNode a, object b) => !(a == b);
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();

        internal static void Cadena(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("X4", Inv));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    public class JSONArray : JSONNode
    {
        readonly List<JSONNode> lista = new List<JSONNode>();
        public override JSONNodeType Tag => JSONNodeType.Array;
        public override int Count => lista.Count;
        public override JSONNode this[int aIndex]
        {
            get => aIndex >= 0 && aIndex < lista.Count ? lista[aIndex] : new JSONLazyCreator(this, null);
            set { if (aIndex >= 0 && aIndex < lista.Count) lista[aIndex] = value ?? JSONNull.Instancia; else Add(value); }
        }
        public override JSONNode this[string aKey] { get => new JSONLazyCreator(this, null); set => Add(value); }
        public override void Add(string aKey, JSONNode aItem) => lista.Add(aItem ?? JSONNull.Instancia);
        public override IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            foreach (var n in lista) yield return new KeyValuePair<string, JSONNode>("", n);
        }
        internal override void Escribir(StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < lista.Count; i++) { if (i > 0) sb.Append(','); lista[i].Escribir(sb); }
            sb.Append(']');
        }
    }

    public class JSONObject : JSONNode
    {
        readonly Dictionary<string, JSONNode> dic = new Dictionary<string, JSONNode>();
        public override JSONNodeType Tag => JSONNodeType.Object;
        public override int Count => dic.Count;
        public override JSONNode this[string aKey]
        {
            get => aKey != null && dic.TryGetValue(aKey, out JSONNode n) ? n : new JSONLazyCreator(this, aKey);
            set => Add(aKey, value);
        }
        public override JSONNode this[int aIndex]
        {
            get
            {
                int i = 0;
                foreach (var kv in dic) if (i++ == aIndex) return kv.Value;
                return new JSONLazyCreator(null, null);
            }
        }
        /// <summary>
        /// A null key is stored as "" here, so keyless adds replace one another; SimpleJSON's
        /// JSONObject stores each of them under a fresh unique key.
        /// </summary>
        public override void Add(string aKey, JSONNode aItem) => dic[aKey ?? ""] = aItem ?? JSONNull.Instancia;
        public override bool HasKey(string aKey) => aKey != null && dic.ContainsKey(aKey);
        public override IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator() => dic.GetEnumerator();
        internal override void Escribir(StringBuilder sb)
        {
            sb.Append('{');
            bool primero = true;
            foreach (var kv in dic)
            {
                if (!primero) sb.Append(',');
                primero = false;
                Cadena(sb, kv.Key);
                sb.Append(':');
                kv.Value.Escribir(sb);
            }
            sb.Append('}');
        }
    }

    public class JSONString : JSONNode
    {
        readonly string dato;
        public JSONString(string aData) { dato = aData ?? ""; }
        public override JSONNodeType Tag => JSONNodeType.String;
        public override string Value => dato;
        internal override void Escribir(StringBuilder sb) => Cadena(sb, dato);
        public override bool Equals(object obj) => obj is string s ? s == dato : obj is JSONString j && j.dato == dato;
        public override int GetHashCode() => dato.GetHashCode();
    }

    public class JSONNumber : JSONNode
    {
        readonly double dato;
        public JSONNumber(double aData) { dato = aData; }
        public override JSONNodeType Tag => JSONNodeType.Number;
        public override string Value => dato.ToString("R", CultureInfo.InvariantCulture);
        public override double AsDouble => dato;
        public override long AsLong => (long)dato;
        public override bool AsBool => dato != 0;
        internal override void Escribir(StringBuilder sb) => sb.Append(Value);
        public override bool Equals(object obj) => obj switch
        {
            JSONNumber n => n.dato == dato,
            int or long or float or double or decimal or short or byte or uint or ulong => Convert.ToDouble(obj, CultureInfo.InvariantCulture) == dato,
            _ => false
        };
        public override int GetHashCode() => dato.GetHashCode();
    }

    public class JSONBool : JSONNode
    {
        readonly bool dato;
        public JSONBool(bool aData) { dato = aData; }
        public override JSONNodeType Tag => JSONNodeType.Boolean;
        public override string Value => dato ? "true" : "false";
        public override bool AsBool => dato;
        public override double AsDouble => dato ? 1 : 0;
        internal override void Escribir(StringBuilder sb) => sb.Append(Value);
        public override bool Equals(object obj) => obj is bool b ? b == dato : obj is JSONBool j && j.dato == dato;
        public override int GetHashCode() => dato.GetHashCode();
    }

    public class JSONNull : JSONNode
    {
        internal static readonly JSONNull Instancia = new JSONNull();
        public override JSONNodeType Tag => JSONNodeType.NullValue;
        public override bool AsBool => false;
        internal override void Escribir(StringBuilder sb) => sb.Append("null");
        public override bool Equals(object obj) => obj is null || obj is JSONNull;
        public override int GetHashCode() => 0;
    }

    // What reading a missing key or index returns: reads as empty/0/false/null, and writing through it adds it to its parent.
    internal class JSONLazyCreator : JSONNode
    {
        JSONNode padre;
        readonly string clave;
        public JSONLazyCreator(JSONNode aPadre, string aClave) { padre = aPadre; clave = aClave; }
        public override JSONNodeType Tag => JSONNodeType.None;

        T Fijar<T>(T nodo) where T : JSONNode
        {
            if (padre is not null) { if (clave == null) padre.Add(nodo); else padre.Add(clave, nodo); }
            padre = null;
            return nodo;
        }
        public override JSONNode this[string aKey] { get => new JSONLazyCreator(this, aKey); set => Fijar(new JSONObject()).Add(aKey, value); }
        public override JSONNode this[int aIndex] { get => new JSONLazyCreator(this, null); set => Fijar(new JSONArray()).Add(value); }
        public override void Add(JSONNode aItem) => Fijar(new JSONArray()).Add(aItem);
        public override void Add(string aKey, JSONNode aItem) => Fijar(new JSONObject()).Add(aKey, aItem);
        public override JSONArray AsArray => Fijar(new JSONArray());
        public override JSONObject AsObject => Fijar(new JSONObject());
        /// <summary>
        /// Reading gives false and leaves the parent untouched; SimpleJSON's lazy creator adds a
        /// default value to its parent when its number and bool getters are read.
        /// </summary>
        public override bool AsBool => false;
        internal override void Escribir(StringBuilder sb) => sb.Append("null");
        public override bool Equals(object obj) => obj is null || ReferenceEquals(this, obj);
        public override int GetHashCode() => 0;
    }

    // Recursive reader, tolerant as SimpleJSON: text before the first bracket and after the root is ignored, bare tokens
    // are values, unclosed containers end at the end of the text; an unterminated string or bad \u escape throws.
    sealed class Lector
    {
        readonly string t;
        int i;
        public Lector(string texto) { t = texto; }

        public JSONNode Raiz()
        {
            Blancos();
            if (i < t.Length && t[i] != '{' && t[i] != '[' && t[i] != '"')
            {
                int k = t.IndexOfAny(new[] { '{', '[' }, i);
                if (k < 0) return Elemento(t.Trim().TrimStart('\uFEFF'));
                i = k;
            }
            return Valor() ?? new JSONString("");
        }

        void Blancos() { while (i < t.Length && (char.IsWhiteSpace(t[i]) || t[i] == '\uFEFF')) i++; }

        JSONNode Valor()
        {
            Blancos();
            if (i >= t.Length) return null;
            char c = t[i];
            if (c == '"') return new JSONString(Cadena());
            if (c != '{' && c != '[') { string tok = Token(); return tok.Length == 0 ? null : Elemento(tok); }
            i++;
            JSONNode nodo = c == '{' ? new JSONObject() : new JSONArray();
            char cierre = c == '{' ? '}' : ']';
            while (true)
            {
                Blancos();
                if (i >= t.Length) return nodo;
                char d = t[i];
                if (d == cierre || d == '}' || d == ']') { i++; return nodo; }
                if (d == ',' || d == ':') { i++; continue; }
                string clave = "";
                if (c == '{')
                {
                    clave = d == '"' ? Cadena() : Token();
                    Blancos();
                    if (i < t.Length && t[i] == ':') i++;
                }
                int antes = i;
                JSONNode v = Valor();
                if (v is not null) nodo.Add(clave, v);
                else if (i == antes && i < t.Length && t[i] != '}' && t[i] != ']') i++;
            }
        }

        string Token()
        {
            int ini = i;
            while (i < t.Length && ",:]}{[\"".IndexOf(t[i]) < 0 && !char.IsWhiteSpace(t[i])) i++;
            return t.Substring(ini, i - ini);
        }

        string Cadena()
        {
            var sb = new StringBuilder();
            i++;
            while (i < t.Length)
            {
                char c = t[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= t.Length) break;
                char e = t[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > t.Length || !int.TryParse(t.AsSpan(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int u))
                            throw new FormatException("JSON Parse: bad \\u escape at " + i);
                        sb.Append((char)u);
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("JSON Parse: Quotation marks seems to be messed up.");
        }

        static JSONNode Elemento(string tok)
        {
            string s = tok.ToLowerInvariant();
            if (s == "true" || s == "false") return new JSONBool(s == "true");
            if (s == "null") return JSONNull.Instancia;
            return double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? new JSONNumber(d) : new JSONString(tok);
        }
    }
}
