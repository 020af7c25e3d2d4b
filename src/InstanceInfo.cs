using System;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

/// <summary>
/// Provides access to information about the current state of this instance of the game.
/// Can answer the most basic of questions about what instance this is, by user ID, build numbers, etc
/// that have no other home, since any other home would constitute global variables.
/// </summary>
public class InstanceInfo
{
    public static readonly string PlatformIndependentVersion = CurrentBundleVersion.version;

    private static readonly string c_UIDKey = "phantasm-uid";
    private static readonly string c_originalUIDKey = "original-uid";
    private static readonly string c_installVersionKey = "phantasm-install-version";

    private string previousUserID;

    private Action<string, string> userIDOverwrittenCallbacks;
    public event Action<string, string> UserIDOverwritten
    {
        add
        {
            userIDOverwrittenCallbacks += value;
            bool hasPreviousID = !string.IsNullOrEmpty(previousUserID);
            if (hasPreviousID && value != null)
            {
                value(previousUserID, UserID);
            }
        }
        remove
        {
            userIDOverwrittenCallbacks -= value;
        }
    }

    public string UserID
    {
        get
        {
            return PlayerPrefs.GetString(c_UIDKey, null);
        }
        private set
        {
            previousUserID = UserID;
            PlayerPrefs.SetString(c_UIDKey, value);

            bool hasPreviousID = !string.IsNullOrEmpty(previousUserID);
            if (hasPreviousID && userIDOverwrittenCallbacks != null)
            {
                userIDOverwrittenCallbacks(previousUserID, value);
            }
        }
    }

    public string OriginalUserID
    {
        get
        {
            return PlayerPrefs.GetString(c_originalUIDKey, null);
        }
        private set
        {
            PlayerPrefs.SetString(c_originalUIDKey, value);
        }
    }

    public void OverwriteUserID(string newUserID)
    {
        // We should only allow the possibility of a real id being overwritten by another real id.
        if (!string.IsNullOrEmpty(newUserID))
        {
            UserID = newUserID;
        }
        else
        {
            Debug.LogError("avoided writing empty user ID");
            #if UNITY_EDITOR
            var stackTrace = new System.Diagnostics.StackTrace();
            UnityEngine.Debug.Log(stackTrace.CaptureUnityStack());
            #endif
        }
    }

    public bool IsFirstInstall { get; private set; }

    public string Version { get; private set; }

    public string PlatformIndependantInstallVersion
    {
        get
        {
            string serializedVersion = PlayerPrefs.GetString(c_installVersionKey, string.Empty);
            #if UNITY_EDITOR || UNITY_ANDROID
            bool containsPlatformSuffix = serializedVersion.Length > 0 && char.IsLetter(serializedVersion[serializedVersion.Length - 1]);
            if (containsPlatformSuffix)
            {
                serializedVersion = serializedVersion.Substring(0, serializedVersion.Length - 1);
                PlayerPrefs.SetString(c_installVersionKey, serializedVersion);
            }
            #endif
            return serializedVersion;
        }
    }

    public string InstallVersion
    {
        get
        {
            return PlatformIndependantInstallVersion + PlatformSpecifics.PlatformVersionSuffix;
        }
    }

    public Semver.SemVersion SemanticVersion { get; private set; }

    public bool IsCloudBuild { get; private set; }
    public string BuildNumber { get; private set; }
    public DateTime BuildTime { get; private set; }
    public string CommitID { get; private set; }

    private class BuildManifest
    {
        public string buildNumber = "99";
        public string scmCommitId = "abc999";
        public string buildStartTime = "2014-12-08T17:17:12.000Z";
    }

    public InstanceInfo()
    {
        Phantasm.MachineIdGenerator = GUIDUtils.GenerateMachineID;

        string platformVersionSuffix = PlatformSpecifics.PlatformVersionSuffix;
        Version = PlatformIndependentVersion + platformVersionSuffix;
        SemanticVersion = Semver.SemVersion.Parse(PlatformIndependentVersion, false);

        IsFirstInstall = string.IsNullOrEmpty(UserID);

        if (IsFirstInstall)
        {
            UserID = Phantasm.GenerateRandomId();
            PlayerPrefs.SetString(c_installVersionKey, PlatformIndependentVersion);
            PlayerPrefs.Save();
        }

        if (string.IsNullOrEmpty(OriginalUserID))
        {
            OriginalUserID = UserID;
        }

        var manifest = Resources.Load<TextAsset>("UnityCloudBuildManifest.json");
        IsCloudBuild = manifest != null;
        if (!IsCloudBuild)
        {
            BuildNumber = "manual";
            BuildTime = DateTime.Now;
            CommitID = "0";
        }
        else
        {
            Debug.Log("build manifest:\n" + manifest.text);

            Dictionary<string, object> manifestDictionary = JsonMapper.ToObject<Dictionary<string, object>>(manifest.text);

            BuildNumber = manifestDictionary["buildNumber"].ToString() + platformVersionSuffix;
            BuildTime = DateTime.Parse(manifestDictionary["buildStartTime"].ToString());
            CommitID = manifestDictionary["scmCommitId"].ToString();
        }
    }
}
