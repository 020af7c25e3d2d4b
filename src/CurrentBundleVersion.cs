/// <summary>
/// Holds the app's bundle identifier and version string as static values.
/// </summary>
public class CurrentBundleVersion
{
    public static readonly string bundleIdentifier = "com.veldenia.alphabear";
    public static string version = "01.16.04";
}
