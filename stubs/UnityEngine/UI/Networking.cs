// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest and its handlers) on HttpClient (engine not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        protected byte[] m_Data;
        public bool isDone { get; private set; }
        public virtual byte[] data => m_Data;
        public virtual string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        /// <summary>
        /// The whole body arrives in one call once the response is read, so no partial data or
        /// progress is seen before isDone, unlike Unity, which passes bytes on as they stream in.
        /// </summary>
        internal virtual void Receive(byte[] bytes) { m_Data = bytes; isDone = true; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        public override byte[] data => throw new NotSupportedException("Raw data access is not supported");
        public override string text => throw new NotSupportedException("String access is not supported");
        internal override void Receive(byte[] bytes)
        {
            // The file is written in one step at the end, and it is written even when the body is
            // empty.
            File.WriteAllBytes(path, bytes ?? new byte[0]);
            base.Receive(null);
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType;
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal void Finish() => Complete();
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbDELETE = "DELETE", kHttpVerbHEAD = "HEAD";
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;

        public string url;
        public string method;
        public int timeout;
        public DownloadHandler downloadHandler;
        public UploadHandler uploadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData));
        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData) { contentType = "application/octet-stream" });
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData)) { contentType = contentType });

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? string.Empty).Replace("%20", "+");

        public void SetRequestHeader(string name, string value)
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out string v) ? v : null;
        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out string v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        // Sends on the thread pool; the outcome is applied on the thread (main-loop context) that sent it.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            HttpRequestMessage msg;
            try { msg = BuildMessage(); }
            catch (Exception e) { Complete(Result.ConnectionError, 0, e.Message, null, null); return operation; }
            SynchronizationContext context = SynchronizationContext.Current;
            CancellationToken token = cancel.Token;
            Task.Run(async () =>
            {
                Result r; long code = 0; string err = null; byte[] body = null; Dictionary<string, string> headers = null;
                try
                {
                    using (HttpResponseMessage resp = await client.SendAsync(msg, token))
                    {
                        code = (long)resp.StatusCode;
                        headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in resp.Headers) headers[h.Key] = string.Join(", ", h.Value);
                        foreach (var h in resp.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                        body = await resp.Content.ReadAsByteArrayAsync(token);
                        r = code >= 400 ? Result.ProtocolError : Result.Success;
                        if (code >= 400) err = "HTTP/1.1 " + code + " " + resp.ReasonPhrase;
                    }
                }
                catch (OperationCanceledException) { r = Result.ConnectionError; err = aborted ? "Request aborted" : "Request timeout"; }
                catch (Exception e) { r = Result.ConnectionError; err = "Cannot connect to destination host"; Debug.Log(e.Message); }
                finally { msg.Dispose(); }
                // With no captured context the request completes on the pool thread, whereas Unity
                // always completes requests on the main thread.
                if (context != null) context.Post(_ => Complete(r, code, err, body, headers), null);
                else Complete(r, code, err, body, headers);
            });
            return operation;
        }

        bool aborted;
        public void Abort() { aborted = true; cancel?.Cancel(); }

        HttpRequestMessage BuildMessage()
        {
            var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), url);
            if (uploadHandler != null && uploadHandler.data != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.data);
                string ct = GetRequestHeader("Content-Type") ?? uploadHandler.contentType;
                if (ct != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
            }
            foreach (var h in requestHeaders)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                {
                    if (msg.Content == null) msg.Content = new ByteArrayContent(new byte[0]);
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            return msg;
        }

        void Complete(Result r, long code, string err, byte[] body, Dictionary<string, string> headers)
        {
            result = r; responseCode = code; error = err; responseHeaders = headers;
            if (downloadHandler != null && body != null)
            {
                try { downloadHandler.Receive(body); }
                catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            }
            isDone = true;
            operation.Finish();
        }

        public void Dispose()
        {
            cancel?.Dispose();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
