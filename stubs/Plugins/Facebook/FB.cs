// Sign-in stand-in for the Facebook SDK (written for this project): FB.Init, a local user who logs in with the asked permissions (kept under Application.persistentDataPath/facebook), a Graph API answering from that state (me, me/permissions, me/photos, photo lookups) and ShareLink, all answered at the end of the frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.StandIn;

namespace Facebook.Unity
{
    public enum HttpMethod { GET, POST }

    public delegate void InitDelegate();
    public delegate void HideUnityDelegate(bool isUnityShown);
    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public interface IResult
    {
        /// <summary>The error message; null on success.</summary>
        string Error { get; }
        /// <summary>The answer's JSON text.</summary>
        string RawResult { get; }
    }
    public interface IGraphResult : IResult { }
    public interface ILoginResult : IResult { }
    public interface IShareResult : IResult { }

    /// <summary>The SDK. The stand-in never shows a dialog (so never hides Unity); each call is
    /// answered at the end of the frame in which it was made, a call made by a callback a frame later.</summary>
    public static class FB
    {
        class Result : IGraphResult, ILoginResult, IShareResult
        {
            public string Error { get; set; }
            public string RawResult { get; set; }
        }

        class Session
        {
            public string UserId;
            public string Name;
            public List<string> Permissions = new List<string>();
        }

        static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true };
        static Session session;
        static int posts;

        // A new process starts with the SDK not initialized.
        static FB() { Frame.Cleared += () => { session = null; IsInitialized = false; posts = 0; }; }

        public static bool IsInitialized { get; private set; }
        public static bool IsLoggedIn { get { return IsInitialized && session != null; } }

        /// <summary>Initializes the SDK, restoring the session of an earlier login.</summary>
        public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
        {
            Later(() =>
            {
                var file = SessionFile;
                session = File.Exists(file) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(file), json) : null;
                IsInitialized = true;
                onInitComplete?.Invoke();
            });
        }

        /// <summary>Logs the local user in, granting "public_profile" and the asked permissions on
        /// top of those granted before.</summary>
        public static void LogInWithPublishPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            var asked = (permissions ?? Enumerable.Empty<string>()).ToList();
            Later(() =>
            {
                if (!IsInitialized) { Answer(callback, Failure("FB.Init() has not been called", 1)); return; }
                var s = session ?? new Session { UserId = LocalUserId, Name = "Stand-in Player" };
                // Every permission asked for is granted, and declined_permissions stays empty. The
                // real SDK shows a login dialog where the user may decline permissions or cancel,
                // which never happens here. The grant is written to session.json, so a later Init
                // restores it.
                s.Permissions = s.Permissions.Concat(new[] { "public_profile" }).Concat(asked).Distinct().ToList();
                session = s;
                File.WriteAllText(SessionFile, JsonSerializer.Serialize(s, json));
                var raw = new JsonObject
                {
                    ["user_id"] = s.UserId,
                    ["access_token"] = "standin-" + s.UserId,
                    ["permissions"] = string.Join(",", s.Permissions),
                    ["granted_permissions"] = new JsonArray(s.Permissions.Select(p => (JsonNode)p).ToArray()),
                    ["declined_permissions"] = new JsonArray(),
                };
                Answer(callback, new Result { RawResult = raw.ToJsonString() });
            });
        }

        /// <summary>A Graph request, answered from the local user's state: GET "me" (id, name),
        /// GET "me/permissions", POST "me/photos" with an image in the form (needs publish_actions),
        /// GET "{photo-id}" (id, width, height, source, images). "?fields=a,b" picks fields.</summary>
        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, WWWForm formData = null)
        {
            var form = formData == null ? null : ReadForm(formData);
            // No request leaves the device. The real SDK sends the request to Facebook's Graph
            // API, but here only the routes matched in Graph are answered, and any other route
            // fails with code 100.
            Later(() => Answer(callback, Graph(query ?? "", method, form)));
        }

        /// <summary>Shares the link as the local user; the answer carries the post id and the link.</summary>
        public static void ShareLink(Uri contentURL = null, string contentTitle = "", string contentDescription = "", Uri photoURL = null, FacebookDelegate<IShareResult> callback = null)
        {
            Debug.Log("FB.ShareLink " + contentURL + " \"" + contentTitle + "\" image " + photoURL);
            // No share dialog appears, unlike in the real SDK. The answer comes straight back with
            // a post id made from the user id and a counter, for example "<user>_1" for the first
            // share after Frame.Cleared resets the counter.
            Later(() =>
            {
                if (!IsInitialized) { Answer(callback, Failure("FB.Init() has not been called", 1)); return; }
                var raw = new JsonObject
                {
                    ["postId"] = (session?.UserId ?? LocalUserId) + "_" + (++posts),
                    ["link"] = contentURL?.AbsoluteUri ?? "",
                };
                Answer(callback, new Result { RawResult = raw.ToJsonString() });
            });
        }

        // ---- the Graph ----

        static Result Graph(string query, HttpMethod method, List<(string name, string file, byte[] data)> form)
        {
            if (!IsInitialized) return Failure("FB.Init() has not been called", 1);
            if (session == null) return Failure("An active access token must be used to query information about the current user.", 2500);
            int q = query.IndexOf('?');
            var path = (q < 0 ? query : query.Substring(0, q)).Trim('/').Split('/').Where(p => p.Length > 0).ToList();
            var args = q < 0 ? new Dictionary<string, string>() : query.Substring(q + 1).Split('&').Where(a => a.Length > 0)
                .Select(a => a.Split(new[] { '=' }, 2)).GroupBy(a => Uri.UnescapeDataString(a[0]))
                .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().Length > 1 ? g.First()[1] : ""));
            if (path.Count > 0 && path[0].StartsWith("v") && path[0].Contains('.')) path.RemoveAt(0);
            if (path.Count > 0 && path[0] == "me") path[0] = session.UserId;
            string route = string.Join("/", path.Select(p => p == session.UserId ? "{user}" : "{id}").Take(1).Concat(path.Skip(1)));

            switch (method + " " + route)
            {
                case "GET {user}":
                    return Pick(new JsonObject { ["id"] = session.UserId, ["name"] = session.Name }, args, "id,name");
                case "GET {user}/permissions":
                    return Ok(new JsonObject
                    {
                        ["data"] = new JsonArray(session.Permissions.Select(p => (JsonNode)new JsonObject { ["permission"] = p, ["status"] = "granted" }).ToArray())
                    });
                case "POST {user}/photos":
                {
                    if (!session.Permissions.Contains("publish_actions")) return Failure("(#200) Requires extended permission: publish_actions", 200);
                    var image = form?.FirstOrDefault(f => f.file != null).data;
                    if (image == null || PngSize(image) == null) return Failure("(#324) Requires upload file", 324);
                    var photos = PhotoFolder;
                    // The id is made locally rather than issued by Facebook as in the real API.
                    // For example, with two PNGs already stored, the new id is "9" followed by
                    // 00000000000003.
                    var id = "9" + (Directory.GetFiles(photos, "*.png").Length + 1).ToString("D14");
                    File.WriteAllBytes(Path.Combine(photos, id + ".png"), image);
                    return Ok(new JsonObject { ["id"] = id, ["post_id"] = session.UserId + "_" + id });
                }
                case "GET {id}":
                {
                    var file = path[0].All(char.IsDigit) ? Path.Combine(PhotoFolder, path[0] + ".png") : null;
                    if (file == null || !File.Exists(file)) return Failure("(#803) Some of the aliases you requested do not exist: " + path[0], 803);
                    var size = PngSize(File.ReadAllBytes(file)).Value;
                    // The source is a file URI of the stored PNG on this device, where the real
                    // Graph API gives a web address on Facebook's servers. The images array holds
                    // a single entry.
                    var source = new Uri(file).AbsoluteUri;
                    var photo = new JsonObject
                    {
                        ["id"] = path[0], ["width"] = size.w, ["height"] = size.h, ["source"] = source,
                        ["images"] = new JsonArray(new JsonObject { ["height"] = size.h, ["width"] = size.w, ["source"] = source }),
                    };
                    return Pick(photo, args, "id");
                }
                default:
                    return Failure("Unsupported " + method.ToString().ToLowerInvariant() + " request: " + query, 100);
            }
        }

        static Result Pick(JsonObject all, Dictionary<string, string> args, string defaults)
        {
            var fields = (args.TryGetValue("fields", out var f) ? f : defaults).Split(',').Select(x => x.Trim());
            var picked = new JsonObject();
            foreach (var name in fields)
                if (all.TryGetPropertyValue(name, out var v) && !picked.ContainsKey(name)) picked[name] = v?.DeepClone();
            return Ok(picked);
        }

        static (int w, int h)? PngSize(byte[] png)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (png.Length < 24 || !png.Take(8).SequenceEqual(signature) || Encoding.ASCII.GetString(png, 12, 4) != "IHDR") return null;
            int Read(int at) { return (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3]; }
            return (Read(16), Read(20));
        }

        /// <summary>The form's fields: name, file name (null for a plain field) and bytes.</summary>
        static List<(string name, string file, byte[] data)> ReadForm(WWWForm form)
        {
            var fields = new List<(string, string, byte[])>();
            var body = form.data;
            var type = form.headers.TryGetValue("Content-Type", out var t) ? t : "";
            int b = type.IndexOf("boundary=", StringComparison.Ordinal);
            if (b < 0)
            {
                foreach (var pair in Encoding.UTF8.GetString(body).Split('&').Where(p => p.Length > 0))
                {
                    var kv = pair.Split(new[] { '=' }, 2);
                    fields.Add((Uri.UnescapeDataString(kv[0].Replace('+', ' ')), null, Encoding.UTF8.GetBytes(kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "")));
                }
                return fields;
            }
            var delimiter = Encoding.ASCII.GetBytes("--" + type.Substring(b + 9));
            var headEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int at = IndexOf(body, delimiter, 0);
            while (at >= 0)
            {
                int start = at + delimiter.Length;
                if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-')) break;
                int next = IndexOf(body, delimiter, start);
                int head = IndexOf(body, headEnd, start);
                if (next < 0 || head < 0 || head > next) break;
                var headers = Encoding.UTF8.GetString(body, start, head - start);
                int dataStart = head + 4, dataEnd = next - 2; // the part ends with CRLF before the delimiter
                var data = new byte[Math.Max(0, dataEnd - dataStart)];
                Array.Copy(body, dataStart, data, 0, data.Length);
                fields.Add((HeaderValue(headers, "name"), HeaderValue(headers, "filename"), data));
                at = next;
            }
            return fields;
        }

        static string HeaderValue(string headers, string key)
        {
            var marker = "; " + key + "=\"";
            int i = headers.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0) return null;
            i += marker.Length;
            return headers.Substring(i, headers.IndexOf('"', i) - i);
        }

        static int IndexOf(byte[] data, byte[] what, int from)
        {
            for (int i = from; i <= data.Length - what.Length; i++)
            {
                int k = 0;
                while (k < what.Length && data[i + k] == what[k]) k++;
                if (k == what.Length) return i;
            }
            return -1;
        }

        // ---- answering ----

        static Result Ok(JsonObject body) { return new Result { RawResult = body.ToJsonString() }; }

        static Result Failure(string message, int code)
        {
            var raw = new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "OAuthException", ["code"] = code } };
            return new Result { Error = message, RawResult = raw.ToJsonString() };
        }

        static void Answer<T>(FacebookDelegate<T> callback, T result) where T : IResult { callback?.Invoke(result); }

        static string LocalUserId
        {
            get
            {
                // The user id comes from a hash of the device's unique identifier rather than from
                // a Facebook account. Each device therefore keeps one fixed id: "10" followed by
                // 13 digits.
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier));
                return "10" + (BitConverter.ToUInt64(hash, 0) % 10000000000000UL).ToString("D13");
            }
        }

        static string Folder { get { var d = Path.Combine(Application.persistentDataPath, "facebook"); Directory.CreateDirectory(d); return d; } }
        static string SessionFile { get { return Path.Combine(Folder, "session.json"); } }
        static string PhotoFolder { get { var d = Path.Combine(Folder, "photos"); Directory.CreateDirectory(d); return d; } }

        static void Later(Action answer) { Frame.Later(answer); }

    }
}
