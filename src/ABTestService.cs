/*
 * Assigns the player to A/B test groups and passes the assignments to subscribers. On first use it
 * loads the stored assignments from MetaGameService, moving older PlayerPrefs values there first,
 * and then applies a bundled default manifest. In Awake it downloads a platform-specific manifest
 * when the stored expiry has passed. A manifest test is applied only if the install version meets
 * its minimum and its version is newer than the stored one, and the group is then picked at random
 * from the listed probabilities. Each save writes the assignments back to MetaGameService and
 * hands TestsUpdated subscribers the full list of test/group pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ABTestService : MonoBehaviour
{
    public static readonly string ManifestExpiryNotSet = String.Empty;
    public static readonly string CachedManifestNotSet = String.Empty;

    [SerializeField]
    private LogLevel logLevel = LogLevel.Warning;

    [SerializeField]
    private string iOSManifestUrl;

    [SerializeField]
    private string androidManifestUrl;
    
    [SerializeField]
    private string testingManifest;

    [SerializeField]
    private string debugTest;

    [SerializeField]
    private string debugGroup;

    [SerializeField]
    private bool debugTestGroupEnabled;

    [SerializeField]
    private bool ignoreManifestExpiry;
    
    /// <summary>
    /// Keyed by test id. It stays null until EnsureInit has loaded it, which is how EnsureInit
    /// knows not to load again.
    /// </summary>
    private Dictionary<string, TestInstance> groupsByTestName;
    /// <summary>
    /// The ManifestExpiryDate property also stores this in MetaGameService, while direct writes to
    /// the field only change it in memory.
    /// </summary>
    private DateTime manifestExpiryDate;

    private static readonly string prefManifestExpiry = "ABTestService_ManifestExpiry";      // Deprecated
    private static readonly string prefCachedManifest = "ABTestService_TestInstances";      // Deprecated
    
    private Action<IEnumerable<KeyValuePair<string, string>>> testsUpdatedCallbacks;

    public event Action<IEnumerable<KeyValuePair<string, string>>> TestsUpdated
    {
        // A new subscriber is sent the current assignments at once. The call goes to every
        // subscriber, so existing ones are notified again.
        add
        {
            testsUpdatedCallbacks += value;
            EnsureInit();
            GenerateNewTestsCallback();
        }

        remove
        {
            testsUpdatedCallbacks -= value;
        }
    }

    /// <summary>
    /// One list instance is reused for every notification and is cleared and refilled each time, so
    /// a subscriber that keeps the reference sees later contents.
    /// </summary>
    private IList<KeyValuePair<string, string>> cachedTestGroups = new List<KeyValuePair<string, string>>();

    private void Awake()
    {
        // Copies an expiry stored under the old PlayerPrefs key into MetaGameService and deletes
        // the key, so the copy happens only once.
        if (PlayerPrefs.HasKey(prefManifestExpiry))
        {
            MetaGameService.Instance.ManifestExpiry = PlayerPrefs.GetString(prefManifestExpiry);
            PlayerPrefs.DeleteKey(prefManifestExpiry);
        }

        EnsureInit();

        // Load the manifest expiry date
        if (ignoreManifestExpiry || (! MetaGameService.Instance.HasManifestExpiry) || (! DateTime.TryParse(MetaGameService.Instance.ManifestExpiry, out manifestExpiryDate)))
        {
            // Today is midnight, so DateTime.Now is later than it except at exactly midnight, and
            // the check below starts a download.
            LogWarning("ABTestService: No expiry date for manifest, will download immediately");            
            manifestExpiryDate = DateTime.Today;
        }

        // Check manifest for a new set of AB tests on the server if it has expired
        if (DateTime.Now > manifestExpiryDate)
        {
            // The download runs as a coroutine, so subscribers are notified when the new manifest
            // has been applied, not here.
            UpdateManifest();
        }
        else
        {
            GenerateNewTestsCallback();
            LogTrace("ABTestService: Manifest expires at " + manifestExpiryDate.ToString());
        }
    }

    private string ManifestURL
    {
        get
        {
            // Any platform other than iOS, including the editor, uses the Android URL.
            return Application.platform == RuntimePlatform.IPhonePlayer ? iOSManifestUrl : androidManifestUrl;
        }
    }


    private DateTime ManifestExpiryDate
    {
        get
        {
            return manifestExpiryDate;
        }

        set
        {
            manifestExpiryDate = value;
            // Stored with DateTime.ToString, which Awake reads back with DateTime.TryParse.
            MetaGameService.Instance.ManifestExpiry = value.ToString();
        }
    }

    private void EnsureInit()
    {
        if (groupsByTestName != null)
        {
            return;
        }

        // When MetaGameService has nothing cached, this copies the old PlayerPrefs value there,
        // defaulting to an empty JSON object, and deletes the old key.
        if (! MetaGameService.Instance.HasCachedManifest)
        {
            MetaGameService.Instance.CachedManifest = PlayerPrefs.GetString(prefCachedManifest, "{}");
            if (PlayerPrefs.HasKey(prefCachedManifest))
            {
                PlayerPrefs.DeleteKey(prefCachedManifest);
            }
        }
        
        string cached = MetaGameService.Instance.CachedManifest;
        if (string.IsNullOrEmpty(cached))
        {
            cached = "{}";
        }
        groupsByTestName = LitJson.JsonMapper.ToObject<Dictionary<string, TestInstance>>(cached);

        // The bundled defaults go through the same version checks, so a stored assignment with an
        // equal or higher version is kept. This step also saves and notifies subscribers.
        LoadDefaultManifest();
    }

    private void LoadDefaultManifest()
    {
        string resourcePath = "abtest_default";

        TextAsset text = Resources.Load<TextAsset>(resourcePath);
        bool isExpiryUpdated = false;
        // Passing false leaves the expiry alone, so the defaults do not postpone the next
        // download.
        UpdateManifestFromString(text.text, isExpiryUpdated);
    }

    public bool IsNewMetaEnabled()
    {
        return this.GetGroup("new_meta") == "enabled";
    }

    public string GetGroup(string test)
    {
        EnsureInit();

        // Returns null for a test that has no assignment.
        return groupsByTestName.ContainsKey(test) ? groupsByTestName[test].group : null;
    }

    // Forces an AB test to a specific group. This will *NOT* be replaced when the manifest is updated (since we create a new version)
    public void ForceGroup(string test, string group)
    {
        EnsureInit();

        // For example, stored version 3 becomes 4, so only a manifest entry with version 5 or more
        // reassigns the test.
        int ver = groupsByTestName.ContainsKey(test) ? groupsByTestName[test].version+1 : 1;
        SetGroup(test, group, ver);
        SaveTestState();
    }

    private void SetGroup(string test, string value, int version)
    {
        groupsByTestName[test] = new TestInstance() { version = version, group = value };
    }

    private void GenerateNewTestsCallback()
    {
        // Nothing is built when there are no subscribers.
        if (testsUpdatedCallbacks != null)
        {
            cachedTestGroups.Clear();

            foreach (var kvp in groupsByTestName)
            {
                cachedTestGroups.Add(new KeyValuePair<string, string>(kvp.Key, kvp.Value.group));
            }
            
            testsUpdatedCallbacks(cachedTestGroups);
        }
    }

    private void UpdateManifest()
    {

        if (string.IsNullOrEmpty(ManifestURL))
        {
            LogError("ABTestService: Not updating manifest, no URL set");
            return;
        }

        LogTrace("ABTestService: Updating manifest file from " + ManifestURL);

        WWW www = new WWW(ManifestURL);
        StartCoroutine(WaitForManifest(www));
    }

    private IEnumerator WaitForManifest(WWW www)
    {
        // Waits one frame before waiting on the request.
        yield return null;
        yield return www;

        if (www.error != null)
        {
            LogError("ABTestService: Error downloading manifest: " + www.error);
            // On failure the expiry moves forward only in memory, by one hour on an error or one
            // day on an empty body. It is not written back to MetaGameService.
            manifestExpiryDate = manifestExpiryDate.AddHours(1);
        }
        else if (String.IsNullOrEmpty(www.text))
        {
            LogError("ABTestService: got empty manifest");
            manifestExpiryDate = manifestExpiryDate.AddDays(1);
        }
        else
        {
            LogTrace("ABTestService: Downloaded new manifest");

            bool isExpiryUpdated = true;
            UpdateManifestFromString(www.text, isExpiryUpdated);
        }
    }

    private void UpdateCheckInterval(double checkInterval)
    {
        // Counting from now when the expiry is in the past keeps the next check in the future.
        // With an expiry of yesterday and an interval of 3600, the new expiry is one hour from
        // now.
        if (manifestExpiryDate < DateTime.Now)
        {
            manifestExpiryDate = DateTime.Now;
        }

        // Goes through the property so the new expiry is also stored.
        ManifestExpiryDate = manifestExpiryDate.AddSeconds(checkInterval);
        LogTrace("ABTestService: check interval is " + checkInterval + ", setting expiry date to " + manifestExpiryDate.ToString());
    }

    #region Utils

    /// <summary>
    /// The assignment kept in the cache for each test. Version is the manifest version it came
    /// from, or a forced one.
    /// </summary>
    private struct TestInstance
    {
        public int version;
        public string group;
    }

    private struct ManifestGroup
    {
        public string group;
        /// <summary>
        /// Chance, from 0 to 1, that this group is chosen when UpdateTestGroups reaches it.
        /// </summary>
        public double p;
    }

    private struct ManifestTest
    {
        public string min_install_version;
        public int version;
        public string id;
        public ManifestGroup[] groups;
    }

    private struct ManifestData
    {
        public ManifestTest[] tests;
        /// <summary>
        /// Seconds until the next manifest check. It is applied only to downloaded manifests.
        /// </summary>
        public double check_interval;
    }

    /// <summary>
    /// Ordered so that each level also enables the levels listed before it. Warning, for example,
    /// shows both warnings and errors.
    /// </summary>
    private enum LogLevel
    {
        Silent,
        Error,
        Warning,
        Trace
    }
    #endregion
    
    #region Operating on json files/strings

    private void UpdateManifestFromString(string manifestJson, bool isExpiryUpdated)
    {
        try
        {
            var ourInstallVersion = Semver.SemVersion.Parse(SingletonBehaviour<AlphaGame>.Instance.Info.PlatformIndependantInstallVersion, false);
            ManifestData manifest = LitJson.JsonMapper.ToObject<ManifestData>(manifestJson);

            LogTrace("ABTestService: Adding " + manifest.tests.Length + " tests");
            foreach (var test in manifest.tests)
            {
                UpdateTest(test, ourInstallVersion);
            }
            // Saves once after all tests, which writes the cache and notifies subscribers.
            SaveTestState();

            if (isExpiryUpdated)
            {
                UpdateCheckInterval(manifest.check_interval);
            }
        }
        catch (Exception e)
        {
            // Any failure in version parsing, JSON mapping or applying tests lands here. The
            // report carries the first 30 characters of the manifest, or fewer if it is shorter.
            string error = "ABTestService: could not de-json manifest, " + e.ToString();
            string manifestStart = manifestJson.Substring(0, Mathf.Min(manifestJson.Length, 30));
            SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError(error, manifestStart);
        }
    }

    private void UpdateTest(ManifestTest test, Semver.SemVersion ourInstallVersion)
    {
        // An empty minimum means 0.0.0, which every install meets.
        var minVersion = string.IsNullOrEmpty(test.min_install_version) ? new Semver.SemVersion(0, 0, 0, string.Empty, string.Empty) : Semver.SemVersion.Parse(test.min_install_version, false);
        if (minVersion > ourInstallVersion)
        {
            return;
        }

        // Unknown tests get -1, so any manifest version from 0 up is applied.
        int version = groupsByTestName.ContainsKey(test.id) ? groupsByTestName[test.id].version : -1;
        if (test.version > version)
        {
            LogTrace("ABTestService: Updating test " + test.id);
            UpdateTestGroups(test.id, test.groups, test.version);
        }
        else
        {
            LogTrace("ABTestService: No need to update test " + test.id);
        }
    }

    private void SaveTestState()
    {
        MetaGameService.Instance.CachedManifest = LitJson.JsonMapper.ToJson(groupsByTestName);
        GenerateNewTestsCallback();
    }
    #endregion

    #region Generating values
    private void UpdateTestGroups(string test, IList<ManifestGroup> groupList, int version)
    {
        string setGroup = String.Empty;
        // Each group gets its own fresh random draw, tried in list order, and the first draw below
        // its p wins. If none wins, the group stays the empty string. With groups A p=0.5 and B
        // p=1.0, a draw of 0.7 skips A, and B is then taken on any draw below 1.0.
        foreach (var group in groupList)
        {
            LogTrace("Group " + group.group + " p=" + group.p);
            if (UnityEngine.Random.value < group.p)
            {
                setGroup = group.group;
                break;
            }
        }
        LogTrace("Assigned test " + test + " to group " + setGroup);

        // The test takes the manifest version even when no group was picked, so it is not redrawn
        // until a newer version arrives.
        SetGroup(test, setGroup, version);
    }
    #endregion

    #region Logging

    private void LogTrace(object s)
    {
        if (logLevel >= ABTestService.LogLevel.Trace)
        {
            Debug.Log(s);
        }
    }

    private void LogWarning(object s)
    {
        if (logLevel >= ABTestService.LogLevel.Warning)
        {
            Debug.LogWarning(s);
        }
    }

    private void LogError(object s)
    {
        if (logLevel >= ABTestService.LogLevel.Error)
        {
            Debug.LogError(s);
        }
    }
    #endregion
}
