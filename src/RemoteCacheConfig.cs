/*
 * Serializable asset that configures the remote file cache. It holds the local-only switch, the
 * salt and key for stored copies, PlayerPrefs key prefixes including expired ones to purge, and
 * server locations.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using UnityEngine;


[System.Serializable]
public class RemoteCacheConfig : ScriptableObject
{
    public bool alwaysLoadLocal;
    public string salt;
    public string encryptKey;
    public string cachePrefKey;
    public string[] expiredPrefs;

    [Header("Files")]
    public ObscuredString  remoteRootURL;
    public string remoteDebugDir;
    public string remoteReleaseDir;
    public string remoteHeaderFilename;
    public RemoteFile[] remoteFiles;

    /// <summary>
    /// Maps a file ID to its server filename and to the Resources path of its bundled fallback.
    /// </summary>
    [System.Serializable]
    public struct RemoteFile
    {
        public string ID;
        public string ServerFilename;
        public string LocalFallbackPath;
    }
}
