// Link stand-in for the Branch deep-link SDK (written for this project): short links made locally (https://links.example/ + a hash of what they carry) and kept in the link service's folder, which every device reaches (the setting GAME_LINK_DIR; unset, a folder in the data folder), a session that opens with no link, and a host-side OpenLink that opens the app through one of the links (a "$one_time_use" link carries its data once).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>The SDK's settings asset; the key the game's own HTTP requests send.</summary>
public class BranchData : ScriptableObject
{
    public string branchKey = "key_test_standin";

    static BranchData instance;
    public static BranchData Instance
    {
        get
        {
            if (!instance) instance = Resources.Load<BranchData>("BranchData");
            if (!instance) instance = CreateInstance<BranchData>();
            return instance;
        }
    }
}

/// <summary>The SDK. Answers come at the end of the frame in which the call was made (a call made
/// by a callback is answered a frame later), as the SDK answers from the platform later.</summary>
public static class Branch
{
    public const string LinkPrefix = "https://links.example/";
    public const string FolderSetting = "GAME_LINK_DIR";

    public delegate void BranchCallbackWithUrl(string url, string error);
    public delegate void BranchCallbackWithParams(Dictionary<string, object> parameters, string error);

    /// <summary>Raised by initSession just before the session starts.</summary>
    public static event Action aboutToInit;

    static BranchCallbackWithParams sessionCallback;
    static string identity;
    static string pendingOpen;

    /// <summary>Starts the session. The callback hears the open that started it: the link given to
    /// OpenLink before this call, if any, else an open with no link ("+clicked_branch_link" false);
    /// it hears again each later OpenLink.</summary>
    public static void initSession(BranchCallbackWithParams callback)
    {
        try { aboutToInit?.Invoke(); }
        catch (Exception ex) { Runtime.Report(ex); }
        sessionCallback = callback;
        var url = pendingOpen;
        pendingOpen = null;
        bool first = !File.Exists(InstallMarker);
        if (first) File.WriteAllText(InstallMarker, DateTime.UtcNow.ToString("o"));
        Later(() =>
        {
            var parameters = url != null ? ClickParams(url) : null;
            if (parameters == null) parameters = new Dictionary<string, object> { { "+clicked_branch_link", false }, { "+is_first_session", first } };
            sessionCallback?.Invoke(parameters, null);
        });
    }

    public static void setIdentity(string userId)
    {
        identity = userId;
    }

    /// <summary>Answers the short link for these parameters, channel and feature (and identity):
    /// the same inputs give the same link.</summary>
    public static void getShortURL(Dictionary<string, object> parameters, string channel, string feature, BranchCallbackWithUrl callback)
    {
        var url = Link(parameters, channel, feature, identity);
        Later(() => callback?.Invoke(url, null));
    }

    /// <summary>Host side: the link for these parameters, channel, feature and creator, as another
    /// service (the game server) has the link service make it.</summary>
    public static string Link(Dictionary<string, object> parameters, string channel, string feature, string creator = null)
    {
        var data = new Dictionary<string, object>(parameters ?? new Dictionary<string, object>())
        {
            ["~channel"] = channel ?? "",
            ["~feature"] = feature ?? "",
            ["~creation_identity"] = creator ?? "",
        };
        string json = JsonSerializer.Serialize(data.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToDictionary(kv => kv.Key, kv => kv.Value));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        var url = LinkPrefix + Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
        File.WriteAllText(Path.Combine(Folder, LinkFile(url)), json);
        return url;
    }

    /// <summary>Host side: the app is opened through this link (as a tap on it would). Before
    /// initSession the session starts with it; after, the session callback hears it at the end of
    /// the frame. A link this stand-in never made opens with no link data.</summary>
    public static void OpenLink(string url)
    {
        if (sessionCallback == null) { pendingOpen = url; return; }
        Later(() => sessionCallback?.Invoke(ClickParams(url) ?? new Dictionary<string, object> { { "+clicked_branch_link", false }, { "+is_first_session", false } }, null));
    }

    static Dictionary<string, object> ClickParams(string url)
    {
        var file = url == null || !url.StartsWith(LinkPrefix) ? null : Path.Combine(Folder, LinkFile(url));
        if (file == null || !File.Exists(file)) return null;
        var result = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(file));
        // A one-time link carries its data on its first open only.
        if (result.TryGetValue("$one_time_use", out var once) && Convert.ToBoolean(once))
        {
            if (File.Exists(file + ".used")) return null;
            File.WriteAllText(file + ".used", "");
        }
        result["+clicked_branch_link"] = true;
        result["+is_first_session"] = false;
        result["~referring_link"] = url;
        return result;
    }

    static string LinkFile(string url) { return "link-" + url.Substring(LinkPrefix.Length).Replace("/", "_") + ".json"; }
    static string Folder
    {
        get
        {
            var d = Environment.GetEnvironmentVariable(FolderSetting);
            if (string.IsNullOrEmpty(d)) d = Path.Combine(Application.persistentDataPath, "branch");
            Directory.CreateDirectory(d);
            return d;
        }
    }
    /// <summary>The device's own: its first session is the first open on it.</summary>
    static string InstallMarker { get { var d = Path.Combine(Application.persistentDataPath, "branch"); Directory.CreateDirectory(d); return Path.Combine(d, "installed"); } }

    static void Later(Action answer) { Frame.Later(answer); }

}
