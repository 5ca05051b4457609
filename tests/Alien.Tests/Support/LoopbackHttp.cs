using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Alien.Tests.Support
{
    /// <summary>One request seen by a LoopbackHttp listener.</summary>
    public record SeenRequest(string Method, string Path, WebHeaderCollection Headers, string ContentType, string Body);

    /// <summary>
    /// An HttpListener on 127.0.0.1 and a free port that answers every request with the handler's
    /// status and body, and keeps the last request it saw.
    /// </summary>
    public sealed class LoopbackHttp : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        public string Url { get; }
        public SeenRequest Last { get; private set; }

        public LoopbackHttp(Func<SeenRequest, (int status, string body)> handler)
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            Task.Run(async () =>
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await m_listener.GetContextAsync(); } catch { return; }
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    Last = new SeenRequest(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath,
                        (WebHeaderCollection)ctx.Request.Headers, ctx.Request.ContentType, body);
                    var (status, text) = handler(Last);
                    byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => m_listener.Close();
    }
}
