// Stand-in for UnityEngine.Networking.UnityWebRequest / DownloadHandler (UnityEngine.Networking): http(s) through a shared HttpClient on a background task; file:// URLs and plain paths from disk.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        volatile bool done;
        public string url, method;
        public int timeout;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone => done;

        public UnityWebRequest(string url, string method = "GET") { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };
        /// <summary>
        /// A second call here starts another download, and Finish drops its outcome. Unity throws
        /// InvalidOperationException instead.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (timeout > 0) cts.CancelAfter(timeout * 1000);
            Task.Run(Run);
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        async Task Run()
        {
            byte[] body = null;
            try
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var req = new HttpRequestMessage(new HttpMethod(method), url);
                    using var resp = await Http.SendAsync(req, cts.Token);
                    body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                    long responseCode = (long)resp.StatusCode;
                    if (responseCode >= 400) Finish(Result.ProtocolError, $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}", body);
                    else Finish(Result.Success, null, body);
                }
                else
                {
                    string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
                    if (!File.Exists(path)) Finish(Result.ConnectionError, "Cannot connect to destination host", null);
                    else Finish(Result.Success, null, await File.ReadAllBytesAsync(path, cts.Token));
                }
            }
            catch (OperationCanceledException) { Finish(Result.ConnectionError, "Request timeout", body); }
            catch (Exception e) { Finish(Result.ConnectionError, e is HttpRequestException ? "Cannot connect to destination host" : e.Message, body); }
        }

        void Finish(Result r, string err, byte[] body)
        {
            lock (cts)
            {
                if (done) return;
                if (downloadHandler != null) downloadHandler.data = body;
                result = r; error = err; done = true;
            }
        }

        public void Abort() { Finish(Result.ConnectionError, "Request aborted", null); cts.Cancel(); }
        public void Dispose() { if (!done) Abort(); }
    }
}
