// The services' side of the sign-in SDK stand-ins (written for this project): the folder that holds
// the signed-in account's data in the cloud (Play Games saved games, scores and achievements; the
// PlayFab title's players). The setting GAME_CLOUD_DIR names it, so two data folders with one cloud
// folder are two devices of one account; unset, it is a folder inside the data folder.
using System;
using System.IO;
using UnityEngine;

namespace StandIn.Plugins
{
    public static class AccountCloud
    {
        public const string Setting = "GAME_CLOUD_DIR";

        /// <summary>A folder of the account's cloud, created when missing.</summary>
        internal static string Folder(params string[] parts)
        {
            var root = Environment.GetEnvironmentVariable(Setting);
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Application.persistentDataPath, "cloud");
            var dir = Path.Combine(root, Path.Combine(parts));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
