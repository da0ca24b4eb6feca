// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through one shared HttpClient; results are handed over on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Progress here jumps from 0 to 1 when the request is applied. Unity's request operation
    /// reports partial progress while the transfer runs.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";

        static readonly HttpClient cliente = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ServerCertificateCustomValidationCallback = (msg, cert, cadena, errores) =>
                msg.Options.TryGetValue(new HttpRequestOptionsKey<UnityWebRequest>("uwr"), out var w) && w.certificateHandler != null
                    ? w.certificateHandler.Validar(cert?.RawData) : errores == System.Net.Security.SslPolicyErrors.None
        }) { Timeout = Timeout.InfiniteTimeSpan };
        static readonly ConcurrentQueue<UnityWebRequest> terminadas = new ConcurrentQueue<UnityWebRequest>();
        static UnityWebRequest() { Motor.AntesDelCuadro += Despachar; }

        readonly List<KeyValuePair<string, string>> cabeceras = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource cancelar = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operacion;
        Task tarea;
        bool hecho, desechada;
        // filled by the worker thread, applied on the main thread
        byte[] cuerpoRecibido; long codigoRecibido; Result resultadoRecibido; string errorRecibido;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => hecho || (tarea != null && tarea.IsCompleted && Aplicar());

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Post(string uri, WWWForm form) => new UnityWebRequest(uri, "POST")
        {
            downloadHandler = new DownloadHandlerBuffer(),
            uploadHandler = new UploadHandlerRaw(form.data) { contentType = "application/x-www-form-urlencoded" }
        };
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value)
        {
            cabeceras.RemoveAll(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase));
            cabeceras.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operacion != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            operacion = new UnityWebRequestAsyncOperation();
            if (timeout > 0) cancelar.CancelAfter(TimeSpan.FromSeconds(timeout));
            tarea = Task.Run(Ejecutar);
            return operacion;
        }

        async Task Ejecutar()
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile) { cuerpoRecibido = await File.ReadAllBytesAsync(uri.LocalPath, cancelar.Token); codigoRecibido = 200; resultadoRecibido = Result.Success; return; }
                using var msg = new HttpRequestMessage(new HttpMethod(method), uri);
                msg.Options.Set(new HttpRequestOptionsKey<UnityWebRequest>("uwr"), this);
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    if (uploadHandler.contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var c in cabeceras)
                {
                    if (msg.Content != null && c.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    { msg.Content.Headers.Remove(c.Key); msg.Content.Headers.TryAddWithoutValidation(c.Key, c.Value); }
                    else msg.Headers.TryAddWithoutValidation(c.Key, c.Value);
                }
                using var resp = await cliente.SendAsync(msg, cancelar.Token);
                codigoRecibido = (long)resp.StatusCode;
                cuerpoRecibido = await resp.Content.ReadAsByteArrayAsync(cancelar.Token);
                if (resp.IsSuccessStatusCode) resultadoRecibido = Result.Success;
                else { resultadoRecibido = Result.ProtocolError; errorRecibido = "HTTP/1.1 " + codigoRecibido + " " + (resp.ReasonPhrase ?? resp.StatusCode.ToString()); }
            }
            catch (OperationCanceledException) { Fallo(desechada ? "Request aborted" : "Request timeout"); }
            catch (HttpRequestException e) when (e.HttpRequestError == HttpRequestError.NameResolutionError) { Fallo("Cannot resolve destination host"); }
            catch (HttpRequestException) { Fallo("Cannot connect to destination host"); }
            catch (Exception e) { Fallo(e.Message); }
            finally { terminadas.Enqueue(this); }
        }
        void Fallo(string texto) { resultadoRecibido = Result.ConnectionError; errorRecibido = texto; cuerpoRecibido = null; }

        bool Aplicar()
        {
            if (hecho) return true;
            hecho = true;
            responseCode = codigoRecibido; result = resultadoRecibido; error = errorRecibido;
            if (downloadHandler != null && cuerpoRecibido != null)
            {
                string fallo = downloadHandler.Recibir(cuerpoRecibido);
                if (fallo != null && result == Result.Success) { result = Result.DataProcessingError; error = fallo; }
            }
            operacion.Completar();
            return true;
        }

        /// <summary>Marks finished requests done and raises `completed` on the main thread; hooked to the frame loop (Motor.AntesDelCuadro).</summary>
        public static void Despachar()
        {
            while (terminadas.TryDequeue(out var w)) w.Aplicar();
        }

        public void Dispose()
        {
            if (desechada) return;
            desechada = true;
            if (tarea != null && !tarea.IsCompleted) cancelar.Cancel();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
            if (disposeCertificateHandlerOnDispose) certificateHandler?.Dispose();
        }
    }

    public abstract class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Validar(byte[] d) => ValidateCertificate(d);
        public void Dispose() { }
    }
}
