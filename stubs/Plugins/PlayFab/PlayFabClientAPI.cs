// Server stand-in for the PlayFab client SDK (written for this project): a local title server keeping players and their user data as JSON files in the account cloud's playfab folder, answering at the end of the frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PlayFab.ClientModels;
using PlayFab.Json;
using UnityEngine;
using UnityEngine.StandIn;

namespace PlayFab
{
    public static class PlayFabSettings
    {
        public static string TitleId;
    }

    public enum PlayFabErrorCode
    {
        InvalidParams = 1000,
        AccountNotFound = 1001,
        InvalidTitleId = 1004,
        NotAuthenticated = 1074,
        CloudScriptNotFound = 1133,
    }

    public class PlayFabError
    {
        public int HttpCode;
        public string HttpStatus;
        public PlayFabErrorCode Error;
        public string ErrorMessage;
        /// <summary>Per field, what was wrong with it; null when the server gave no details.</summary>
        public Dictionary<string, List<string>> ErrorDetails;
    }

    /// <summary>The client API. Each call is answered at the end of the frame in which it was made
    /// (in call order; a call made by a callback is answered a frame later), so state the caller
    /// sets right after the call is in place when the answer comes. The server works on the
    /// request when it answers.</summary>
    public static class PlayFabClientAPI
    {
        static string loggedInPlayerId;
        static string loggedInTitleId;

        // A new process starts logged out.
        static PlayFabClientAPI() { Frame.Cleared += () => loggedInPlayerId = loggedInTitleId = null; }

        /// <summary>Logs in the player of this title keyed by the custom id, creating the player
        /// when CreateAccount is set and none exists.</summary>
        public static void LoginWithCustomID(LoginWithCustomIDRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(request, resultCallback, errorCallback, () =>
            {
                var title = string.IsNullOrEmpty(request.TitleId) ? PlayFabSettings.TitleId : request.TitleId;
                if (string.IsNullOrEmpty(title))
                    return Fail(PlayFabErrorCode.InvalidTitleId, "Invalid title id", "TitleId", "The TitleId field is required.");
                if (string.IsNullOrEmpty(request.CustomId))
                    return Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters", "CustomId", "The CustomId field is required.");
                var id = PlayerId(title, request.CustomId);
                var player = Load(id);
                bool created = false;
                if (player == null)
                {
                    if (request.CreateAccount != true)
                        return Fail(PlayFabErrorCode.AccountNotFound, "User not found");
                    player = new PlayerRecord { TitleId = title, CustomId = request.CustomId, Created = DateTime.UtcNow };
                    Save(id, player);
                    created = true;
                }
                loggedInPlayerId = id;
                loggedInTitleId = title;
                return new LoginResult { PlayFabId = id, NewlyCreated = created };
            });
        }

        public static void GetCloudScriptUrl(GetCloudScriptUrlRequest request, Action<GetCloudScriptUrlResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(request, resultCallback, errorCallback, () =>
            {
                if (loggedInPlayerId == null) return NotLoggedIn();
                return new GetCloudScriptUrlResult { Url = "https://" + loggedInTitleId.ToLowerInvariant() + ".logic.example/1/" + (request.Testing == true ? "test" : "prod") };
            });
        }

        /// <summary>Reads the asked keys (all when Keys is null) of the given player, or of the
        /// logged-in player when PlayFabId is null. Missing keys are left out of Data.</summary>
        public static void GetUserData(GetUserDataRequest request, Action<GetUserDataResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(request, resultCallback, errorCallback, () =>
            {
                if (loggedInPlayerId == null) return NotLoggedIn();
                var id = string.IsNullOrEmpty(request.PlayFabId) ? loggedInPlayerId : request.PlayFabId;
                var player = Load(id);
                if (player == null) return Fail(PlayFabErrorCode.AccountNotFound, "User not found");
                var data = player.Data.Where(kv => request.Keys == null || request.Keys.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => new UserDataRecord { Value = kv.Value.Value, LastUpdated = kv.Value.LastUpdated });
                return new GetUserDataResult { Data = data, DataVersion = player.DataVersion };
            });
        }

        /// <summary>Writes Data and removes KeysToRemove on the logged-in player.</summary>
        public static void UpdateUserData(UpdateUserDataRequest request, Action<UpdateUserDataResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(request, resultCallback, errorCallback, () =>
            {
                if (loggedInPlayerId == null) return NotLoggedIn();
                if ((request.Data == null || request.Data.Count == 0) && (request.KeysToRemove == null || request.KeysToRemove.Count == 0))
                    return Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters", "Data", "Either Data or KeysToRemove must be given.");
                var player = Load(loggedInPlayerId);
                Write(player, request.Data, request.KeysToRemove);
                Save(loggedInPlayerId, player);
                return new UpdateUserDataResult { DataVersion = player.DataVersion };
            });
        }

        /// <summary>Runs one of the title's cloud actions for the logged-in player:
        /// "TryUpload" (params: "playtime" and the data to keep) stores every parameter as user data
        /// unless the stored "playtime" is greater than the given one, answering {"success": "true"|"false"}.</summary>
        public static void RunCloudScript(RunCloudScriptRequest request, Action<RunCloudScriptResult> resultCallback, Action<PlayFabError> errorCallback, object customData = null)
        {
            Call(request, resultCallback, errorCallback, () =>
            {
                if (loggedInPlayerId == null) return NotLoggedIn();
                var args = new Dictionary<string, string>();
                if (request.Params != null)
                {
                    var json = JsonSerializer.SerializeToElement(request.Params, request.Params.GetType(), JsonConvert.Options);
                    if (json.ValueKind != JsonValueKind.Object)
                        return Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters", "Params", "Params must be an object.");
                    foreach (var p in json.EnumerateObject())
                        args[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
                }
                var player = Load(loggedInPlayerId);
                JsonObject results;
                switch (request.ActionId)
                {
                    case "TryUpload":
                        if (!args.TryGetValue("playtime", out var given) || !long.TryParse(given, NumberStyles.Integer, CultureInfo.InvariantCulture, out var playtime))
                            return Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters", "playtime", "TryUpload needs a whole-number playtime.");
                        bool newer = !player.Data.TryGetValue("playtime", out var stored)
                                     || !long.TryParse(stored.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var storedPlaytime)
                                     || storedPlaytime <= playtime;
                        if (newer)
                        {
                            Write(player, args, null);
                            Save(loggedInPlayerId, player);
                        }
                        results = new JsonObject { ["success"] = newer ? "true" : "false" };
                        break;
                    default:
                        return Fail(PlayFabErrorCode.CloudScriptNotFound, "Cloud script action not found: " + request.ActionId);
                }
                return new RunCloudScriptResult { ActionId = request.ActionId, Results = results };
            });
        }

        // ---- answering ----

        static void Call<TResult>(object request, Action<TResult> onResult, Action<PlayFabError> onError, Func<object> serve)
        {
            Frame.Later(() =>
            {
                object answer = request == null ? Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters", "request", "The request is required.") : serve();
                if (answer is PlayFabError error) onError?.Invoke(error);
                else onResult?.Invoke((TResult)answer);
            });
        }

        static PlayFabError NotLoggedIn() { return Fail(PlayFabErrorCode.NotAuthenticated, "Must be logged in to call this method", status: 401); }

        static PlayFabError Fail(PlayFabErrorCode code, string message, string field = null, string detail = null, int status = 400)
        {
            return new PlayFabError
            {
                HttpCode = status,
                HttpStatus = status == 401 ? "Unauthorized" : "BadRequest",
                Error = code,
                ErrorMessage = message,
                ErrorDetails = field == null ? null : new Dictionary<string, List<string>> { { field, new List<string> { detail } } },
            };
        }

        // ---- the server's store ----

        class PlayerRecord
        {
            public string TitleId;
            public string CustomId;
            public DateTime Created;
            public uint DataVersion;
            public Dictionary<string, UserDataRecord> Data = new Dictionary<string, UserDataRecord>();
        }

        static void Write(PlayerRecord player, Dictionary<string, string> data, List<string> remove)
        {
            var now = DateTime.UtcNow;
            if (data != null)
                foreach (var kv in data) player.Data[kv.Key] = new UserDataRecord { Value = kv.Value, LastUpdated = now };
            if (remove != null)
                foreach (var key in remove) player.Data.Remove(key);
            player.DataVersion++;
        }

        static string Folder { get { return StandIn.Plugins.AccountCloud.Folder("playfab"); } }

        static string PlayerId(string title, string customId)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(title + "\n" + customId));
            return Convert.ToHexString(hash, 0, 8);
        }

        static PlayerRecord Load(string playerId)
        {
            if (playerId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            var file = Path.Combine(Folder, playerId + ".json");
            if (!File.Exists(file)) return null;
            return JsonSerializer.Deserialize<PlayerRecord>(File.ReadAllText(file), JsonConvert.Options);
        }

        static void Save(string playerId, PlayerRecord player)
        {
            File.WriteAllText(Path.Combine(Folder, playerId + ".json"), JsonSerializer.Serialize(player, JsonConvert.Options));
        }
    }
}

namespace PlayFab.Json
{
    /// <summary>The SDK's JSON helper, over System.Text.Json.</summary>
    public static class JsonConvert
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
        };

        public static T DeserializeObject<T>(string json) { return JsonSerializer.Deserialize<T>(json, Options); }
    }
}
