// Stand-in for Unity (UnityEngine.Networking.UnityWebRequest), written from this project's calls:
// the request is real HTTP through HttpClient, polled by the player loop as an AsyncOperation.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new HttpClient(), direct = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly string url, method, body, contentType;
        Task task;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        UnityWebRequest(string url, string method, string body, string contentType) { this.url = url; this.method = method; this.body = body; this.contentType = contentType; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", null, null);
        public static UnityWebRequest Post(string uri, string postData, string contentType) => new UnityWebRequest(uri, "POST", postData, contentType);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A timeout cancels the same token as Abort, so it reports "Request aborted" here,
            // while Unity reports a timeout error.
            if (timeout > 0) cancel.CancelAfter(timeout * 1000);
            task = Run();
            // A player's frame takes real time: each frame that waits on the request gives it a frame's worth.
            return new UnityWebRequestAsyncOperation { poll = () => task.Wait(TimeSpan.FromSeconds(Time.Step)) };
        }
        async Task Run()
        {
            try
            {
                var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (body != null) message.Content = new StringContent(body, Encoding.UTF8, contentType);
                // Any redirectLimit other than 0 follows redirects up to HttpClient's own default
                // of 50 here, not up to the number set.
                var response = await (redirectLimit == 0 ? direct : client).SendAsync(message, cancel.Token);
                responseCode = (long)response.StatusCode;
                downloadHandler.text = await response.Content.ReadAsStringAsync();
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (result != Result.Success) error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
            }
            catch (Exception e) { result = Result.ConnectionError; error = e is OperationCanceledException ? "Request aborted" : e.Message; }
        }
        public void Abort() => cancel.Cancel();
        public void Dispose() => cancel.Dispose();
    }
}
