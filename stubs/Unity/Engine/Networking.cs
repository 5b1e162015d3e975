// Stands in for the Unity engine (UnityEngine.Networking.UnityWebRequest and its handlers); it is not the
// engine. The request runs over System.Net.Http.HttpClient on a background task; the main thread polls
// isDone. 2xx is Success, any other HTTP status ProtocolError, no response ConnectionError.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] m_Data;

        internal DownloadHandler() { }

        public string text => m_Data == null ? string.Empty : Encoding.UTF8.GetString(m_Data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }

    public class UploadHandler
    {
        internal byte[] m_Data;

        internal UploadHandler() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest m_Request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { m_Request = request; }

        internal override bool IsDoneCore => m_Request.m_Done;
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's UnityWebRequest.Result also has DataProcessingError, which this stub never
        /// reports. A request here ends only in Success, ConnectionError or ProtocolError.
        /// </summary>
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3 }

        readonly object m_Lock = new object();
        readonly string m_Url;
        readonly string m_Method;
        readonly List<KeyValuePair<string, string>> m_RequestHeaders = new List<KeyValuePair<string, string>>();
        Dictionary<string, string> m_ResponseHeaders;
        CancellationTokenSource m_Cancel;
        bool m_Sent;
        long m_ResponseCode;
        Result m_Result = Result.InProgress;
        internal volatile bool m_Done;
        internal string m_Error;
        /// <summary>Raised on the main thread with "METHOD url" as each request is sent; the example start prints it.</summary>
        internal static event Action<string> Sent;

        public UnityWebRequest(string url, string method)
        {
            m_Url = url;
            m_Method = string.IsNullOrEmpty(method) ? "GET" : method;
        }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public int redirectLimit { get; set; } = 32;

        public int timeout { get; set; }

        public long responseCode { get { lock (m_Lock) return m_ResponseCode; } }

        public Result result { get { lock (m_Lock) return m_Result; } }

        public void SetRequestHeader(string name, string value)
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be changed.");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with an empty name.");
            m_RequestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            m_RequestHeaders.Add(new KeyValuePair<string, string>(name, value ?? string.Empty));
        }

        public string GetResponseHeader(string name)
        {
            lock (m_Lock)
                return name != null && m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out string value) ? value : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be sent again.");
            m_Sent = true;
            Sent?.Invoke(m_Method + " " + m_Url);
            var operation = new UnityWebRequestAsyncOperation(this);
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is InvalidOperationException || e is FormatException)
            {
                Finish(0, Result.ConnectionError, null, null, "Cannot resolve destination host: " + e.Message);
                return operation;
            }
            m_Cancel = new CancellationTokenSource();
            CancellationToken token = m_Cancel.Token;
            int limit = redirectLimit;
            int seconds = timeout;
            DownloadHandler download = downloadHandler;
            Task.Run(() => Execute(message, limit, seconds, download, token));
            return operation;
        }

        HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(m_Method), new Uri(m_Url, UriKind.Absolute));
            string contentType = null;
            foreach (var header in m_RequestHeaders)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = header.Value;
                else message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (uploadHandler != null && uploadHandler.m_Data != null)
            {
                var content = new ByteArrayContent(uploadHandler.m_Data);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
                message.Content = content;
            }
            return message;
        }

        async Task Execute(HttpRequestMessage message, int limit, int seconds, DownloadHandler download, CancellationToken token)
        {
            try
            {
                // Cookies are switched off for every request here (UseCookies = false), so one
                // request never sends cookies that an earlier response set.
                using (var handler = new SocketsHttpHandler { AllowAutoRedirect = limit > 0, MaxAutomaticRedirections = Math.Max(1, limit), UseCookies = false })
                using (var client = new HttpClient(handler) { Timeout = seconds > 0 ? TimeSpan.FromSeconds(seconds) : Timeout.InfiniteTimeSpan })
                using (message)
                using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var header in response.Headers) headers[header.Key] = string.Join(", ", header.Value);
                    foreach (var header in response.Content.Headers) headers[header.Key] = string.Join(", ", header.Value);
                    int status = (int)response.StatusCode;
                    Finish(status, status >= 200 && status < 300 ? Result.Success : Result.ProtocolError, headers, body, null, download);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                Finish(0, Result.ConnectionError, null, null, "Request aborted");
            }
            catch (OperationCanceledException)
            {
                Finish(0, Result.ConnectionError, null, null, "Request timeout");
            }
            catch (Exception e)
            {
                Finish(0, Result.ConnectionError, null, null, "Cannot connect to destination host: " + e.Message);
            }
        }

        void Finish(long code, Result outcome, Dictionary<string, string> headers, byte[] body, string error, DownloadHandler download = null)
        {
            lock (m_Lock)
            {
                if (m_Done) return;
                m_ResponseCode = code;
                m_Result = outcome;
                m_ResponseHeaders = headers;
                m_Error = error;
                if (download != null) download.m_Data = body;
                m_Done = true;
            }
        }

        public void Abort()
        {
            lock (m_Lock)
            {
                if (!m_Sent || m_Done) return;
                m_Result = Result.ConnectionError;
                m_Error = "Request aborted";
                m_Done = true;
            }
            try { m_Cancel?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Abort();
            m_Cancel?.Dispose();
        }
    }
}
