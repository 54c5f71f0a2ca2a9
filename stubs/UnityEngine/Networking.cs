// A stand-in for Unity's UnityWebRequest: real HTTP through HttpClient. UNITY_WEB_HOSTS maps a
// host name to a local address (host=http://127.0.0.1:5080,...), the path kept; file:// URLs read
// the file.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// SendWebRequest runs Send on a pool thread and returns an operation whose isDone, like the
    /// request's, turns true once Send ends, with any exception turned into a ConnectionError
    /// carrying its message. Send reads file URLs from disk; other URLs go to the mapped host
    /// through a new HttpClient made for that request. The response's bytes and status are stored
    /// on the request.
    /// </summary>
    public class AsyncOperation { public bool isDone { get; internal set; } }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }

    public class UploadHandler { internal byte[] payload; public byte[] data => payload; }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { payload = data; } }
    public class DownloadHandler { internal byte[] received; public byte[] data => received; public string text => received == null ? null : System.Text.Encoding.UTF8.GetString(received); }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";
        readonly System.Collections.Generic.Dictionary<string, string> headers = new();
        readonly CancellationTokenSource abort = new();
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string url) => new(url, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public void Abort() => abort.Cancel();
        /// <summary>
        /// Only the abort source is disposed here, while Unity's Dispose by default also disposes
        /// the upload and download handlers.
        /// </summary>
        public void Dispose() => abort.Dispose();

        static string Mapped(string url)
        {
            var uri = new Uri(url);
            foreach (var pair in Application.Setting("UNITY_WEB_HOSTS", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length == 2 && string.Equals(parts[0].Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                    return parts[1].Trim().TrimEnd('/') + uri.PathAndQuery;
            }
            return url;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(async () =>
            {
                try { await Send(); }
                catch (Exception e) { result = Result.ConnectionError; responseCode = 0; error = e.Message; }
                isDone = true; operation.isDone = true;
            });
            return operation;
        }

        async Task Send()
        {
            downloadHandler ??= new DownloadHandlerBuffer();
            var uri = new Uri(url);
            if (uri.IsFile)
            {
                downloadHandler.received = await File.ReadAllBytesAsync(uri.LocalPath);
                result = Result.Success;
                return;
            }
            using var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0, MaxAutomaticRedirections = Math.Max(1, redirectLimit) };
            using var client = new HttpClient(handler) { Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan };
            using var message = new HttpRequestMessage(new HttpMethod(method), Mapped(url));
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.payload ?? Array.Empty<byte>());
                if (headers.TryGetValue("Content-Type", out var type)) message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            foreach (var h in headers.Where(h => h.Key != "Content-Type")) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
            using var response = await client.SendAsync(message, abort.Token);
            responseCode = (long)response.StatusCode;
            downloadHandler.received = await response.Content.ReadAsByteArrayAsync();
            result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            error = result == Result.Success ? null : "HTTP/1.1 " + responseCode;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl { internal int pressedFrame = -1; public bool wasPressedThisFrame => pressedFrame == Player.frame; }
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new();
        public KeyControl escapeKey { get; } = new();
    }
}

namespace UnityEngine.InputSystem.UI { public class InputSystemUIInputModule : MonoBehaviour { } }
namespace UnityEngine.SceneManagement { public static class SceneManager { } }
