// Stand-in for UnityEngine textures and sprites: CPU pixel arrays, real PNG decoding (LoadImage), sprite geometry.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal int ancho, alto;
        public int width => ancho;
        public int height => alto;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// depth and format are ignored and only the size is kept; no GPU surface is created, as
        /// Unity would create one.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { ancho = width; alto = height; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] px;
        bool legible = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored: pixels are always held as one Color32 array with
        /// no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Redimensionar(width, height); }
        internal void Redimensionar(int w, int h) { ancho = Math.Max(1, w); alto = Math.Max(1, h); px = new Color32[ancho * alto]; }
        public bool isReadable => legible;

        static Texture2D blanca;
        public static Texture2D whiteTexture
        {
            get
            {
                if (blanca) return blanca;
                blanca = new Texture2D(4, 4) { name = "UnityWhite" };
                Array.Fill(blanca.px, new Color32(255, 255, 255, 255));
                return blanca;
            }
        }

        int Ajustar(int v, int n)
        {
            if (wrapMode == TextureWrapMode.Repeat) return ((v % n) + n) % n;
            return v < 0 ? 0 : v >= n ? n - 1 : v;
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < ancho && y < alto) px[y * ancho + x] = c; }
        public Color GetPixel(int x, int y) => px[Ajustar(y, alto) * ancho + Ajustar(x, ancho)];
        /// <summary>Bilinear sample at normalized (u, v), Unity's texel-centre convention.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * ancho - 0.5f, y = v * alto - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colores) { if (colores != null) Array.Copy(colores, px, Math.Min(colores.Length, px.Length)); }
        /// <summary>
        /// Apply is empty because the pixel array is read directly; Unity's Apply uploads pending
        /// pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Here makeNoLongerReadable only clears isReadable; the pixel array stays and GetPixel
        /// keeps working, whereas Unity frees the CPU copy and then refuses reads.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) legible = false; }
        /// <summary>Nothing is drawn here, so reading from a render target gives transparent pixels.</summary>
        public void ReadPixels(Rect origen, int destX, int destY)
        {
            for (int y = 0; y < (int)origen.height; y++)
                for (int x = 0; x < (int)origen.width; x++) SetPixel(destX + x, destY + y, Color.clear);
        }
        internal void PonerPixeles(int w, int h, Color32[] p) { ancho = w; alto = h; px = p; legible = true; }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Rect textureRect => rect;
        public Bounds bounds => new Bounds(
            new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (pixelsPerUnit <= 0) pixelsPerUnit = 100f;
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public sealed class TextAsset : Object
    {
        readonly byte[] datos;
        public TextAsset(string text) { datos = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(datos);
        public override string ToString() => text;
    }

    public static class ImageConversion
    {
        /// <summary>Replaces the texture with the decoded PNG (real pixels) or JPEG (real size, white pixels).</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            bool ok = Png.Decodificar(data, out int w, out int h, out Color32[] px) || Jpeg(data, out w, out h, out px);
            if (!ok) return false;
            tex.PonerPixeles(w, h, px);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }

        static bool Jpeg(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            for (int i = 2; i + 9 < d.Length;)
            {
                if (d[i] != 0xFF) { i++; continue; }
                int m = d[i + 1];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    h = d[i + 5] << 8 | d[i + 6]; w = d[i + 7] << 8 | d[i + 8];
                    if (w <= 0 || h <= 0) return false;
                    px = new Color32[w * h]; Array.Fill(px, new Color32(255, 255, 255, 255));
                    return true;
                }
                if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7) || m == 0xFF) { i += m == 0xFF ? 1 : 2; continue; }
                i += 2 + (d[i + 2] << 8 | d[i + 3]);
            }
            return false;
        }
    }

    /// <summary>PNG decoder: every colour type and bit depth, Adam7, palette transparency. Rows come out bottom-up as in Unity.</summary>
    static class Png
    {
        static int Paeth(int a, int b, int c)
        {
            int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
        static int Be(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];

        internal static bool Decodificar(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            byte[] firma = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (d[i] != firma[i]) return false;
            int prof = 0, tipo = 0, entrelazado = 0;
            byte[] paleta = null, trns = null;
            var idat = new MemoryStream();
            for (int i = 8; i + 8 <= d.Length;)
            {
                int len = Be(d, i); string t = System.Text.Encoding.ASCII.GetString(d, i + 4, 4);
                int ini = i + 8;
                if (len < 0 || ini + len > d.Length) return false;
                if (t == "IHDR") { w = Be(d, ini); h = Be(d, ini + 4); prof = d[ini + 8]; tipo = d[ini + 9]; entrelazado = d[ini + 12]; }
                else if (t == "PLTE") paleta = d.AsSpan(ini, len).ToArray();
                else if (t == "tRNS") trns = d.AsSpan(ini, len).ToArray();
                else if (t == "IDAT") idat.Write(d, ini, len);
                else if (t == "IEND") break;
                i = ini + len + 4;
            }
            int canales = tipo switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || canales == 0 || (tipo == 3 && paleta == null)) return false;
            byte[] crudo;
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                var sal = new MemoryStream(); z.CopyTo(sal); crudo = sal.ToArray();
            }
            catch (InvalidDataException) { return false; }

            int bits = canales * prof, bpp = Math.Max(1, bits / 8), max = (1 << Math.Min(prof, 8)) - 1;
            px = new Color32[w * h];
            int[][] pasadas = entrelazado == 1
                ? new[] { new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 }, new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 } }
                : new[] { new[] { 0, 0, 1, 1 } };
            int pos = 0;
            foreach (var p in pasadas)
            {
                int pw = (w - p[0] + p[2] - 1) / p[2], ph = (h - p[1] + p[3] - 1) / p[3];
                if (pw <= 0 || ph <= 0) continue;
                int stride = (pw * bits + 7) / 8;
                var prev = new byte[stride]; var fila = new byte[stride];
                for (int y = 0; y < ph; y++)
                {
                    if (pos + 1 + stride > crudo.Length) return false;
                    int filtro = crudo[pos++];
                    Array.Copy(crudo, pos, fila, 0, stride); pos += stride;
                    for (int x = 0; x < stride; x++)
                    {
                        int a = x >= bpp ? fila[x - bpp] : 0, b = prev[x], c = x >= bpp ? prev[x - bpp] : 0;
                        int pred = filtro switch
                        {
                            1 => a, 2 => b, 3 => (a + b) / 2,
                            4 => Paeth(a, b, c),
                            _ => 0
                        };
                        fila[x] = (byte)(fila[x] + pred);
                    }
                    for (int x = 0; x < pw; x++)
                    {
                        int Muestra(int k)
                        {
                            if (prof == 16) return fila[(x * canales + k) * 2];
                            if (prof == 8) return fila[x * canales + k];
                            int bit = (x * canales + k) * prof;
                            return (fila[bit >> 3] >> (8 - prof - (bit & 7))) & max;
                        }
                        Color32 col;
                        if (tipo == 3)
                        {
                            int ix = Muestra(0);
                            col = ix * 3 + 2 < paleta.Length ? new Color32(paleta[ix * 3], paleta[ix * 3 + 1], paleta[ix * 3 + 2], trns != null && ix < trns.Length ? trns[ix] : (byte)255) : default;
                        }
                        else
                        {
                            int Esc(int v) => prof >= 8 ? v : v * 255 / max;
                            int g = Esc(Muestra(0));
                            col = tipo switch
                            {
                                0 => new Color32((byte)g, (byte)g, (byte)g, 255),
                                4 => new Color32((byte)g, (byte)g, (byte)g, (byte)Muestra(1)),
                                2 => new Color32((byte)g, (byte)Muestra(1), (byte)Muestra(2), 255),
                                _ => new Color32((byte)g, (byte)Muestra(1), (byte)Muestra(2), (byte)Muestra(3)),
                            };
                        }
                        int X = p[0] + x * p[2], Y = p[1] + y * p[3];
                        px[(h - 1 - Y) * w + X] = col;
                    }
                    (prev, fila) = (fila, prev);
                }
            }
            return true;
        }
    }
}
