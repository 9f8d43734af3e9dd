// Stand-in for the Fame scene host (outside this project): a small HTTP server on this machine that serves
// the scene file it is given, read from disk at each request, at /fame/scene.v1.json (404 elsewhere or
// while the file is missing). GARRITO_FAME_SCENE_URL points the Fame planet at its Url.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FameScene
{
    public sealed class FameSceneServer : IDisposable
    {
        const string Path = "/fame/scene.v1.json";
        readonly HttpListener listener = new HttpListener();
        readonly string file;
        public string Url { get; }

        public FameSceneServer(string file)
        {
            this.file = file;
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            Url = "http://127.0.0.1:" + port + Path;
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                bool found = context.Request.Url.AbsolutePath == Path && File.Exists(file);
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                {
                    var body = File.ReadAllBytes(file);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                }
                context.Response.Close();
            }
        }

        public void Dispose() { listener.Stop(); listener.Close(); }
    }
}
