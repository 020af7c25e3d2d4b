/*
 * Creates Branch short links for polaroid shares, verses challenges and upsells, and hands
 * parameters from opened links to listeners. Each public Create method builds a parameter
 * dictionary and goes through CreateShareID, GetShortURL and __GetShortURL, which uses the native
 * Branch SDK or, in the editor and on Facebook, a coroutine that posts JSON to Branch's HTTP API.
 * Incoming links arrive through Branch.initSession on device, or through page query parameters
 * that InitWebGL requests and GetLinkData_HTTP resolves. Both paths store lastParams and invoke
 * clickedCallback, and ClickedWithParams replays lastParams to late subscribers. Awake keeps a
 * single instance alive across scene loads.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using VeldeNia.Common;

public class BranchIOService : MonoBehaviour {
    const string LANDING_DEFAULT = "alphabear_[test]_deepview_kibc";
    const string LANDING_CHALLENGE = "alphabear_[test]_deepview_neub";
    const string LANDING_UPSELL = "alphabear_deepview_zdyb";

    enum LandingPage { Default, Challenge, Upsell }

    /// <summary>
    /// Set by the first Awake to run; any later copy destroys its own GameObject.
    /// </summary>
    static BranchIOService instance;
    /// <summary>
    /// Parameters from the most recent clicked link, kept for listeners that subscribe later; null
    /// until a link arrives, and also after a failed WebGL lookup.
    /// </summary>
    IDictionary<string, object> lastParams;
    System.Action<IDictionary<string, object>> clickedCallback;

    /// <summary>
    /// Custom accessors let a listener subscribe after the link has already arrived: it is called
    /// synchronously inside the += and is called again for any later link.
    /// </summary>
    public event System.Action<IDictionary<string, object>> ClickedWithParams {
        add {
            clickedCallback += value;

            // if app already opened, send result to newly added listener
            if (lastParams != null) {
                value(lastParams);
            }
        }
        remove {
            clickedCallback -= value;
        }
    }

    /// <summary>
    /// On failure the callback gets the fixed error URL rather than an empty string.
    /// </summary>
    public void CreatePolaroidShareID(System.Action<string> shareCallback) {
        var p = new Dictionary<string, object> {
            { "game", SingletonBehaviour<AlphaGame>.Instance.CurrentMatchID }
        };

        CreateShareID(p, "polaroid", shareCallback, LandingPage.Default, errorURL:"http://share.example");
    }


    /// <summary>
    /// The Open Graph keys set the link preview's title, description and optional image. No
    /// errorURL is given, so on failure the callback receives null.
    /// </summary>
    public void CreateChallengeShareID(string challengeID, string polaroidURL, string description, System.Action<string> shareCallback) {
        var p = new Dictionary<string, object> {
            { "challenge_id", challengeID },
            { "mode", "competitive" },
            { "$og_title", "Alphabear Verses Challenge" },
            { "$og_description", description }
        };

        if (!string.IsNullOrEmpty(polaroidURL)) {
            p["$og_image_url"] = polaroidURL;
        }

        CreateShareID(p, "competitive", shareCallback, LandingPage.Challenge);
    }

    /// <summary>
    /// The one-time-use flag is passed as the string "true", not as a bool.
    /// </summary>
    public void CreateUpsellLink(string progressMark, System.Action<string> linkCallback) {
        var p = new Dictionary<string, object> {
            { "progress", progressMark },
            { "$one_time_use", "true" }
        };

        CreateShareID(p, "upsell", linkCallback, LandingPage.Upsell, errorURL:"http://share.example");
    }

    public void Identify() {
        Branch.setIdentity(SingletonBehaviour<AlphaGame>.Instance.Info.UserID);
    }

    /// <summary>
    /// Default and any other value fall through to LANDING_DEFAULT.
    /// </summary>
    string GetLandingPageName(LandingPage page) {
        switch (page) {
            case LandingPage.Challenge:
                return LANDING_CHALLENGE;
            case LandingPage.Upsell:
                return LANDING_UPSELL;
            default:
                return LANDING_DEFAULT;
        }
    }

    void GetShortURL(Dictionary<string, object> linkParams, string channel, string feature, LandingPage landingDesktop, Branch.BranchCallbackWithUrl callback) {
        if (landingDesktop != LandingPage.Default) {
            linkParams.Add("$desktop_deepview", GetLandingPageName(landingDesktop));
        }

        __GetShortURL(linkParams, channel, feature, (url, error) => {
            if (!string.IsNullOrEmpty(error)) {
                callback(url, error);
                return;
            }

            // Add link key for our own tracking purposes
            linkParams.Add("link_url", url.Replace("https://bnc.lt/", string.Empty));

            // Second call will have same branch asset even though different branch key, until that asset is clicked.
            __GetShortURL(linkParams, channel, feature, callback);
        });
    }

    void __GetShortURL(Dictionary<string, object> linkParams, string channel, string feature, Branch.BranchCallbackWithUrl callback) {
        var usingEditorProxy = Application.isEditor || PlatformSpecifics.IsFacebook();
        if (usingEditorProxy) {
            StartCoroutine(GetShortURL_HTTP(linkParams, channel, feature, callback));
        } else {
            Branch.getShortURL(linkParams, channel, feature, callback);
        }
    }

    /// <summary>
    /// Posts the branch key, channel, feature and link parameters as one JSON body and reads "url"
    /// from the JSON reply. On failure linkURL stays empty, and the callback receives the error
    /// string either way, so callers detect success by an empty error.
    /// </summary>
    IEnumerator GetShortURL_HTTP(Dictionary<string, object> linkParams, string channel, string feature, Branch.BranchCallbackWithUrl callback) {
        var data = new Dictionary<string, object>{
            { "branch_key", BranchKey },
            { "channel", channel },
            { "feature", feature },
            { "data", linkParams }
        };

        var dataJSON = LitJson.JsonMapper.ToJson(data);
        var branchRequest = new WWW("https://api.branch.io/v1/url",
                                    System.Text.Encoding.UTF8.GetBytes(dataJSON),
                                    new Dictionary<string, string>{
                                          { "CONTENT-TYPE", "application/json" }
                                    });
        yield return branchRequest;

        var linkURL = string.Empty;
        if (string.IsNullOrEmpty(branchRequest.error)) {
            linkURL = branchRequest.JSON2Dic()["url"];
        } else {
            Debug.LogWarning(branchRequest.error);
            Debug.LogWarning(branchRequest.text);
        }

        if (callback != null) {
            callback(linkURL, branchRequest.error);
        }
    }

    /// <summary>
    /// Looks up an existing link and flattens the top-level fields and the nested "data" object
    /// into one dictionary of string values. On a request error it passes null to the callback.
    /// </summary>
    IEnumerator GetLinkData_HTTP(string link, System.Action<Dictionary<string, object>> callback, string branch_key = null) {
        // An explicit key overrides the configured BranchKey.
        var key = (branch_key != null) ? branch_key : BranchKey;
        var url = string.Format("{0}?url={1}&branch_key={2}", "https://api.branch.io/v1/url", link, key);

        WWW request = new WWW(url);
        yield return request;

        if (!string.IsNullOrEmpty(request.error)) {
            Debug.LogError(request.error);
            Debug.LogError(request.text);
            callback(null);
            yield break;
        }

        var full_json = LitJson.JsonMapper.ToObject(request.text);
        Dictionary<string, object> data = new Dictionary<string, object>();
        // The "data" entry itself is also copied here in its stringified form before its contents
        // are flattened below.
        foreach (string data_key in full_json.Keys) {
            string data_value = (full_json[data_key] != null) ? full_json[data_key].ToString() : null;
            data.Add(data_key, data_value);
        }
        
        var data_json = full_json["data"];
        foreach (string data_key in data_json.Keys) {
            string data_value = (data_json[data_key] != null) ? data_json[data_key].ToString() : null;
            data.Add(data_key, data_value);
        }
        callback(data);
    }

    /// <summary>
    /// The channel is always "social". Errors go to the Raygunner log, and the callback then
    /// receives errorURL, which is null when no errorURL is given.
    /// </summary>
    void CreateShareID(Dictionary<string, object> linkParams,
                       string feature, System.Action<string> shareCallback, LandingPage landingDesktop, string errorURL = null) {
        GetShortURL(linkParams, "social", feature, landingDesktop, (url, error) => {
            if (!string.IsNullOrEmpty(error)) {
                SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError("branch error", error);
                shareCallback(errorURL);
            } else {
                Debug.Log("got share URL " + url);
                shareCallback(url);
            }
        });
    }

    /// <summary>
    /// Both calls name this object by scene path and reply to InitWebGL_QueryParamResult, so a
    /// challenge link and an upsell link are each resolved separately.
    /// </summary>
    void InitWebGL() {
        // Challenge link arrives in the "challenge" query parameter of the page URL
        Application.ExternalCall("getQueryParam", new object[]{"challenge", gameObject.GetScenePath(), "InitWebGL_QueryParamResult"});
        // Upsell link arrives in the "upsell" query parameter of the page URL
        Application.ExternalCall("getQueryParam", new object[]{"upsell", gameObject.GetScenePath(), "InitWebGL_QueryParamResult"});
    }

    public void InitWebGL_QueryParamResult(string link) {
        if (string.IsNullOrEmpty(link)) {
            return;
        }
        Debug.Log("Got challenge: " + link);

        if (!link.StartsWith("https://bnc.lt/")) {
            link = "https://bnc.lt/" + link;
        }

        StartCoroutine(GetLinkData_HTTP(link, InitWebGL_LinkDataResult, BranchKey));
    }

    /// <summary>
    /// Also called with null when the lookup fails, which clears lastParams and still notifies
    /// listeners.
    /// </summary>
    public void InitWebGL_LinkDataResult(Dictionary<string, object> eventParams) {
        lastParams = eventParams;
        if (clickedCallback != null) {
            clickedCallback(eventParams);
        }
    }

    /// <summary>
    /// Read from BranchData on every use rather than cached.
    /// </summary>
    string BranchKey { get { return BranchData.Instance.branchKey; } }

    /// <summary>
    /// The first instance persists across scenes; a duplicate created by reloading a scene removes
    /// itself.
    /// </summary>
    void Awake() {
        var service = instance;
        if( service != this && service != null ) {
            Destroy(gameObject);
        } else {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
    }

    void Start() {
        InitSession();
    }

    /// <summary>
    /// Uses JNI to pass the current Unity activity to the ProtocolCatcher class, calling
    /// setDeepLinkOn first and then clearDeepLink.
    /// </summary>
    void PreInit() {
        // make sure it's turned on for Facebook and other situations
        var jClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        var currentActivity = jClass.GetStatic<AndroidJavaObject>("currentActivity");

        var jClass2 = new AndroidJavaClass("com.veldenia.ProtocolCatcher");
        jClass2.CallStatic("setDeepLinkOn", currentActivity);
        jClass2.CallStatic("clearDeepLink");
    }

    /// <summary>
    /// In the editor it returns before touching Branch. Otherwise PreInit is registered on
    /// Branch.aboutToInit before the session starts. lastParams changes only when the session
    /// reports a clicked Branch link, so an open without a link leaves earlier parameters in place.
    /// </summary>
    void InitSession() {
        if (Application.isEditor) {
            // If in editor, pretend like link w/o params just loaded the app
            lastParams = null;
            return;
        }

        Branch.aboutToInit += PreInit;
        // NOTE: on Android, this will not work the first time if the newly opened
        // app was "Killed". I think this is due to be related to the installation
        // referrer..
        Branch.initSession((parameters, error) => {
            if (!string.IsNullOrEmpty(error)) {
                Debug.LogError("Branch init error");
                Debug.LogWarning(error);
            } else if (parameters.Count > 0) {
                Debug.Log("Branch initialization completed. Params:" + parameters.ToDebugString());
                // The flag must be present and boxed as a bool for this cast.
                if ((bool)parameters["+clicked_branch_link"] == true) {
                    lastParams = parameters;
                    if (clickedCallback != null) {
                        clickedCallback(parameters);
                    }
                }
            } else {
                Debug.Log("Branch init completed, no link found.");
            }
        });
    }
}
