// Stand-in for UnityWebRequest's download and upload handlers: hold the received bytes (text, data, textures) and the bytes to send.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        byte[] datos;
        public byte[] data => datos;
        public string text => datos == null ? "" : Encoding.UTF8.GetString(datos);
        /// <summary>Takes the response body on the main thread; returns an error text when it cannot be processed.</summary>
        internal virtual string Recibir(byte[] d) { datos = d; return null; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D textura;
        public DownloadHandlerTexture(bool readable) { }
        internal override string Recibir(byte[] d)
        {
            base.Recibir(d);
            var t = new Texture2D(2, 2);
            if (!t.LoadImage(d)) return "Failed to decode texture";
            textura = t;
            return null;
        }
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.textura;
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
