// Server stand-in for the PlayFab client SDK (written for this project): the request and result models the game sends and reads.
using System;
using System.Collections.Generic;

namespace PlayFab.ClientModels
{
    public class LoginWithCustomIDRequest
    {
        public string TitleId;
        public string CustomId;
        public bool? CreateAccount;
    }

    public class LoginResult
    {
        public string PlayFabId;
        public bool NewlyCreated;
    }

    public class GetCloudScriptUrlRequest
    {
        public bool? Testing;
    }

    public class GetCloudScriptUrlResult
    {
        public string Url;
    }

    public class RunCloudScriptRequest
    {
        public string ActionId;
        /// <summary>The arguments of the action: any object that serializes to a JSON object.</summary>
        public object Params;
    }

    public class RunCloudScriptResult
    {
        public string ActionId;
        /// <summary>The action's answer; its ToString() is the answer's JSON text.</summary>
        public object Results;
    }

    public class UpdateUserDataRequest
    {
        public Dictionary<string, string> Data;
        public List<string> KeysToRemove;
    }

    public class UpdateUserDataResult
    {
        public uint DataVersion;
    }

    public class GetUserDataRequest
    {
        /// <summary>The player whose data is read; null reads the logged-in player's.</summary>
        public string PlayFabId;
        /// <summary>The keys to read; null reads them all.</summary>
        public List<string> Keys;
    }

    public class GetUserDataResult
    {
        public Dictionary<string, UserDataRecord> Data;
        public uint DataVersion;
    }

    public class UserDataRecord
    {
        public string Value;
        public DateTime LastUpdated;
    }
}
