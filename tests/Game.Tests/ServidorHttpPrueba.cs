using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>Tiny HTTP server on 127.0.0.1 (random port) for tests: answers every request with the body the test gives, and counts requests.</summary>
public sealed class ServidorHttpPrueba : IDisposable
{
    readonly HttpListener http = new HttpListener();
    int peticiones;
    public string Base { get; }
    public int Peticiones => Volatile.Read(ref peticiones);
    /// <summary>Each request as "path?body" (the form fields of a POST), in arrival order.</summary>
    public readonly ConcurrentQueue<string> Recibidas = new ConcurrentQueue<string>();
    /// <summary>The last request to the named endpoint, as "path?body" (null if none came).</summary>
    public static string Pedido(ServidorHttpPrueba srv, string endpoint) =>
        System.Linq.Enumerable.LastOrDefault(srv.Recibidas, r => r.Contains("/" + endpoint + ".php"));

    public ServidorHttpPrueba(Func<string, byte[]> responder)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Base = "http://127.0.0.1:" + puerto + "/juego";
        http.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
        http.Start();
        new Thread(() =>
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                using (var lector = new StreamReader(c.Request.InputStream))
                {
                    string cuerpoPedido = lector.ReadToEnd();
                    Recibidas.Enqueue(c.Request.Url.AbsolutePath + "?" + cuerpoPedido);
                }
                Interlocked.Increment(ref peticiones);
                byte[] cuerpo = responder(c.Request.Url.AbsolutePath);
                try
                {
                    if (cuerpo == null) c.Response.StatusCode = 404;
                    else c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                    c.Response.Close();
                }
                catch (ObjectDisposedException) { }
                catch (HttpListenerException) { }
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => http.Close();
}
