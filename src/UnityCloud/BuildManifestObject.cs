using System;
using System.Collections.Generic;
using System.Text;

namespace UnityCloud
{
  /// <summary>
  /// A container for cloud build parameters.
  /// This class is based on ScriptableObject so that it inherent the
  /// unique file location features provided by the ScriptableObject class.
  /// The asset supports the following build variables:
  ///   CLOUD_BUILD_VERSION           {buildNumber}
  ///   CLOUD_BUILD_TOKEN             {token}
  ///   CLOUD_BUILD_CREDENTIALS       {credentials}
  ///   CLOUD_BUILD_PLUGIN_INIT       {projectId}  {orgId}  {userId}
  /// </summary>
  public class BuildManifestObject : UnityEngine.ScriptableObject
  {
    private const string MANIFEST_PATH = "UnityCloudBuildManifest.scriptable";

    /// <summary>
    /// Unity cannot serialize a Dictionary, so the entries are kept as two parallel lists where
    /// index i of keys pairs with index i of values.
    /// </summary>
    [UnityEngine.SerializeField]
    private List<string> keys = new List<string>();

    [UnityEngine.SerializeField]
    private List<string> values = new List<string>();

    /// <summary>
    /// The manifest dictionary that holds all cloud build variables
    /// at run-time.
    /// </summary>
    private Dictionary<string, string> manifestDict = new Dictionary<string, string>();

    private void RefreshLists()
    {
      // Rebuilt from the dictionary after every change so the serialized lists always mirror it.
      this.keys.Clear();
      this.values.Clear();

      foreach (KeyValuePair<string, string> kv in this.manifestDict)
      {
        this.keys.Add(kv.Key);
        this.values.Add(kv.Value);
      }
    }

    void Awake()
    {
      manifestDict.Clear();

      // The lists must pair up one to one. A duplicate key also throws, from Dictionary.Add.
      if (this.keys.Count != this.values.Count)
      {
        throw new Exception("Key/Value pair size mismatch.");
      }

      for (int i = 0; i < this.keys.Count; ++i)
      {
        manifestDict.Add(this.keys[i], this.values[i]);
      }
    }

    /// <summary>
    /// Loads the Cloud Build Manifest at runtime from a 'Resources' folder.
    /// </summary>
    /// <returns></returns>
    public static BuildManifestObject LoadCloudBuildManifest()
    {
      return LoadFromResourcesOrCreateNew(MANIFEST_PATH);
    }

    /// <summary>
    /// Loads the BuildManifest asset at the provided path within a project's "Resource" folder.
    /// If an asset cannot be found at the path, a new BuildManifest object is returned.
    /// </summary>
    /// <param name="resourcesPath">The file path from a 'Resources' folder to load (e.g. "MyResourceFolder/Manifest.scriptable").</param>
    /// <returns></returns>
    public static BuildManifestObject LoadFromResourcesOrCreateNew(string resourcesPath)
    {
      BuildManifestObject result = (BuildManifestObject)UnityEngine.Resources.Load(resourcesPath, typeof(BuildManifestObject));

      // Never returns null; a missing asset yields an empty manifest and only a log line.
      if (result == null)
      {
        UnityEngine.Debug.Log(string.Format("WARNING: Manifest not found at {0}, returning empty manifest object", resourcesPath));
        result = UnityEngine.ScriptableObject.CreateInstance<BuildManifestObject>();
      }

      return result;
    }

    /// <summary>
    /// Set a cloud build variable, or create a new one if it does not exist.
    /// </summary>
    /// <param name="key">Name of the variable to modify.</param>
    /// <param name="value">Value to assign.</param>
    public void SetValue(string key, string value)
    {
      manifestDict[key] = value;
      this.RefreshLists();
    }

    /// <summary>
    /// Adds the contents of a dictionary to this object's existing list.
    /// </summary>
    /// <param name="sourceDict">Source data to add to build manifest object.</param>
    public void SetValues(Dictionary<string, object> sourceDict)
    {
      foreach (KeyValuePair<string, object> kv in sourceDict)
      {
        // A null value is stored as an empty string. Existing keys are overwritten and all other
        // keys are kept.
        string value = (kv.Value != null) ? kv.Value.ToString() : string.Empty;
        this.manifestDict[kv.Key] = value;
      }

      this.RefreshLists();
    }

    /// <summary>
    /// Get a cloud build variable, or return the default value if the variable is not in the manifest.
    /// </summary>
    /// <param name="key">The unique name of the variable to retrieve.</param>
    /// <param name="defaultValue">The value to return if the variable is not found.</param>
    /// <returns></returns>
    public string GetValue(string key, string defaultValue)
    {
      string result = defaultValue;
      if (manifestDict.ContainsKey(key))
      {
        result = manifestDict[key];
      }

      return result;
    }

    /// <summary>
    /// Get a cloud build variable.
    /// </summary>
    /// <param name="key">The unique name of the variable to retrieve.</param>
    /// <returns></returns>
    public string GetValue(string key)
    {
      string result = GetValue(key, null);
      // A key whose stored value is null, possible through SetValue, is reported here as not
      // found.
      if (result == null)
      {
        throw new KeyNotFoundException(string.Format("'{0}' not found.", key));
      }

      return result;
    }

    /// <summary>
    /// Removes all cloud build variables.
    /// </summary>
    public void ClearValues()
    {
      this.manifestDict.Clear();
      this.RefreshLists();
    }

    /// <summary>
    /// Returns the manifest key/value contents as a dictionary
    /// </summary>
    /// <returns>Dictionary containing key/value contents of cloud build manifest</returns>
    public Dictionary<string, string> ToDictionary()
    {
      // Returns the live dictionary, not a copy. Edits through it skip RefreshLists, so the
      // serialized lists do not follow them.
      return this.manifestDict;
    }

    /// <summary>
    /// Returns the manifest key/value contents as a JSON string
    /// </summary>
    /// <returns>JSON string containing key/value contents of cloud build manifest</returns>
    public string ToJson()
    {
      var jsonEntries = new List<string>(this.manifestDict.Keys.Count);
      foreach (KeyValuePair<string, string> kv in this.manifestDict)
      {
        jsonEntries.Add(string.Format("\"{0}\":\"{1}\"", kv.Key, kv.Value));
      }

      // Doubled braces are literal, so a=1 and b=2 give {"a":"1","b":"2"} and an empty manifest
      // gives {}.
      return string.Format("{{{0}}}", string.Join(",", jsonEntries.ToArray()));
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder("[BuildManifestObject]\n");
      foreach (var kvp in manifestDict)
      {
        sb.AppendFormat("{0}={1}\n", kvp.Key, kvp.Value);
      }

      return sb.ToString();
    }
  }
}
