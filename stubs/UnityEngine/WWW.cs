// Stand-in for Unity's WWW and WWWForm (written for this project): real HTTP with HttpClient.
// The setting GAME_URL_REDIRECT points every absolute URL at the server stand-in
// (https://host/path?q becomes <setting>/host/path?q); unset, requests fail as offline.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        public const string RedirectSetting = "GAME_URL_REDIRECT";
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        static readonly List<Task> inFlight = new List<Task>();

        readonly Task task;
        byte[] body = new byte[0];
        public string url { get; private set; }
        public string error { get; private set; }
        public Dictionary<string, string> responseHeaders { get; private set; } = new Dictionary<string, string>();
        readonly int createdFrame = Time.frameCount;
        /// <summary>As in the player, an answer arrives at the earliest on the next frame.</summary>
        public bool isDone { get { return task.IsCompleted && Time.frameCount > createdFrame; } }
        public string text { get { return isDone ? Encoding.UTF8.GetString(body) : ""; } }
        public override bool keepWaiting { get { return !isDone; } }

        public WWW(string url) : this(url, null, null) { }
        public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            task = Send(url, postData, headers);
            lock (inFlight) inFlight.Add(task);
        }

        WWW(string url, string text)
        {
            this.url = url;
            body = Encoding.UTF8.GetBytes(text);
            task = Task.CompletedTask;
            createdFrame = -1;
        }

        /// <summary>Host side: a download already finished with this text, for host tools that run
        /// the game's own readers on a text.</summary>
        public static WWW Downloaded(string url, string text) { return new WWW(url, text); }

        /// <summary>Maps an absolute URL to the server stand-in, or null when the setting is unset.</summary>
        public static string Redirect(string url)
        {
            var target = Environment.GetEnvironmentVariable(RedirectSetting);
            if (string.IsNullOrEmpty(target)) return null;
            var u = new Uri(url);
            return target.TrimEnd('/') + "/" + u.Host + u.PathAndQuery;
        }

        async Task Send(string url, byte[] postData, Dictionary<string, string> headers)
        {
            string target;
            try { target = Redirect(url); }
            catch (UriFormatException) { target = null; }
            if (target == null) { error = "Cannot resolve destination host"; return; }
            try
            {
                var req = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, target);
                if (postData != null)
                {
                    req.Content = new ByteArrayContent(postData);
                    // Header names match in any case, as in HTTP.
                    var type = headers?.FirstOrDefault(h => IsContentType(h.Key)).Value;
                    req.Content.Headers.TryAddWithoutValidation("Content-Type", type ?? "application/x-www-form-urlencoded");
                }
                if (headers != null)
                    foreach (var h in headers.Where(h => !IsContentType(h.Key))) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                var resp = await client.SendAsync(req).ConfigureAwait(false);
                body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                var hs = new Dictionary<string, string>();
                foreach (var h in resp.Headers.Concat(resp.Content.Headers)) hs[h.Key.ToUpperInvariant()] = string.Join(",", h.Value);
                hs["STATUS"] = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                responseHeaders = hs;
                if (!resp.IsSuccessStatusCode) error = (int)resp.StatusCode + " " + resp.ReasonPhrase;
            }
            catch (Exception ex) { error = ex.Message; }
        }

        static bool IsContentType(string name) { return string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase); }

        /// <summary>Host side: blocks until every request in flight has its answer, so each run
        /// sees the same frames whatever the machine's speed.</summary>
        public static void WaitForRequests()
        {
            Task[] pending;
            lock (inFlight) { pending = inFlight.ToArray(); inFlight.Clear(); }
            if (pending.Length > 0) Task.WaitAll(pending, TimeSpan.FromSeconds(30));
        }

        public static string EscapeURL(string s) { return Uri.EscapeDataString(s ?? ""); }
        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, which aborts an unfinished download and
        /// frees it; here the request keeps running to its end.
        /// </summary>
        public void Dispose() { }
    }

    public class WWWForm
    {
        readonly List<(string name, byte[] data, string file, string mime)> fields = new List<(string, byte[], string, string)>();
        readonly string boundary = "standin" + Guid.NewGuid().ToString("N");
        bool multipart;

        public void AddField(string name, string value) { fields.Add((name, Encoding.UTF8.GetBytes(value ?? ""), null, null)); }
        public void AddBinaryData(string name, byte[] data) { AddBinaryData(name, data, name + ".dat", "application/octet-stream"); }
        public void AddBinaryData(string name, byte[] data, string fileName) { AddBinaryData(name, data, fileName, "application/octet-stream"); }
        public void AddBinaryData(string name, byte[] data, string fileName, string mimeType) { multipart = true; fields.Add((name, data, fileName, mimeType)); }

        public Dictionary<string, string> headers
        {
            get
            {
                return new Dictionary<string, string> { { "Content-Type", multipart ? "multipart/form-data; boundary=" + boundary : "application/x-www-form-urlencoded" } };
            }
        }

        public byte[] data
        {
            get
            {
                if (!multipart)
                    return Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => WWW.EscapeURL(f.name) + "=" + WWW.EscapeURL(Encoding.UTF8.GetString(f.data)))));
                var ms = new MemoryStream();
                foreach (var f in fields)
                {
                    var head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + f.name + "\"" +
                               (f.file != null ? "; filename=\"" + f.file + "\"\r\nContent-Type: " + f.mime : "") + "\r\n\r\n";
                    var hb = Encoding.UTF8.GetBytes(head);
                    ms.Write(hb, 0, hb.Length);
                    ms.Write(f.data, 0, f.data.Length);
                    ms.Write(Encoding.UTF8.GetBytes("\r\n"), 0, 2);
                }
                var end = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                ms.Write(end, 0, end.Length);
                return ms.ToArray();
            }
        }
    }
}
