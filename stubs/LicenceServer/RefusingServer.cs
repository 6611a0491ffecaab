// Stand-in for the licence server, which can't be had here: an HttpListener on 127.0.0.1, on a
// free port, that answers every request with a refusal. It signs nothing and holds no key.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicenceServer
{
    public sealed class RefusingServer : IDisposable
    {
        public const string Code = "refused";
        public const string Message = "This key is not valid.";

        private readonly HttpListener _listener = new HttpListener();

        public RefusingServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>What SAFX_LICENCE_SERVER is set to.</summary>
        public string BaseUrl { get; }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = _listener.EndGetContext(ar);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;     // stopped
            }
            byte[] body = Encoding.UTF8.GetBytes("{\"ok\":false,\"code\":\"" + Code + "\",\"message\":\"" + Message + "\"}");
            ctx.Response.StatusCode = 403;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
