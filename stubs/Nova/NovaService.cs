// Stand-in for the Nova guide service (outside this project): a small HTTP server on this machine.
// It takes {planet, description, question} and answers from the planet's own description, giving
// the sentences that share words with the question, else its first sentence.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Nova
{
    public sealed class NovaService : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public string Url { get; }

        public NovaService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                using var body = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8);
                var ask = JsonDocument.Parse(await body.ReadToEndAsync()).RootElement;
                string Field(string name) => ask.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
                var reply = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { answer = Answer(Field("planet"), Field("description"), Field("question")) }));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(reply);
                context.Response.Close();
            }
        }

        static string[] Words(string s) => s.ToLowerInvariant().Split(new[] { ' ', ',', '.', '?', '!', ':', ';', '«', '»', '—', '-' }, StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 3).ToArray();

        public static string Answer(string planet, string description, string question)
        {
            var asked = Words(question);
            var sentences = description.Split(new[] { ". ", "; " }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim().TrimEnd('.')).ToArray();
            var related = sentences.Where(s => Words(s).Any(w => asked.Any(a => a.StartsWith(w.Substring(0, 4)) || w.StartsWith(a.Substring(0, 4))))).ToArray();
            return "«" + planet + "»: " + string.Join(". ", related.Length > 0 ? related : sentences.Take(1)) + ".";
        }

        public void Dispose() { listener.Stop(); listener.Close(); }
    }
}
