/*
 * Picks which video ad provider serves the next rewarded ad, shows that ad, and enforces a per-day
 * ad limit. Provider prefabs are tried in list order. CheckForBetterProvider asks
 * MoveToNextProvider to walk forward and ask each provider about availability asynchronously, then
 * stores the index it settles on, notifies AdAvailabilityChanged listeners and reschedules itself.
 * The last provider index, its video count, the day's consumed count and the last run date are
 * kept in PlayerPrefs, so rotation and limits carry over between runs until Awake sees a new day.
 * ShowAd locks the UI until the provider reports it is done, then RefreshAdAvailability starts a
 * new search.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(EmbeddedAdProvider))]
public class VideoAdManager : MonoBehaviour
{
    /// <summary>
    /// When a contextual video, and real video is ready available, we want to show this first. There's no persistence.
    /// </summary>
    private event Action m_onAvailableVideo;

    /// <summary>
    /// PlayerPrefs keys. Their values persist between app runs and are reset by Awake on the first
    /// run of a later day.
    /// </summary>
    private static readonly string s_prefsCurrentProviderVidCount = "videoad-current-count";
    private static readonly string s_prefsLastProviderIndex = "videoad-last-provider";
    private static readonly string s_prefsLastResetDate = "videoad-last-reset-date";
    private static readonly string s_prefsDailyLimitConsumed = "videoad-daily-limit-consumed";

    /// <summary>
    /// Raised with true when GetAdAvailability returns anything but None. It fires at the start of
    /// each refresh and after each provider search settles.
    /// </summary>
    public event Action<bool> AdAvailabilityChanged;
    public event Action<string> AdStarted;
    public event Action<bool, string> AdFinished; // true if finished, false if cancelled, location

    [Serializable]
    public class Provider
    {
        public GameObject Prefab;
        /// <summary>
        /// Bit mask of Platforms flags, checked by IsRunningOnOneOf. 0xFFFF sets every flag, so by
        /// default a provider is allowed on any platform.
        /// </summary>
        public int Platforms = 0xFFFF;
    }

    [Flags]
    public enum Platforms
    {
        Android = 1,
        iOS = 2,
        OnlyHighEndDevices = 4,
        InEditor = 8,
        Facebook = 16,
    }

    [SerializeField] private bool m_isLoggingEnabled;
    /// <summary>
    /// Once the last used provider has served this many videos, the search skips past it. A
    /// negative value turns cycling off. A value of 0 makes every search move past the last used
    /// provider.
    /// </summary>
    [SerializeField] private int m_cycleProviderVidCountThreshold;
    [SerializeField] private List<Provider> m_providerPrefabs = new List<Provider>();
    [SerializeField] private EmbeddedAdProvider m_embeddedProvider;
    /// <summary>
    /// Number of ads allowed per day. ShowAd counts each ad it starts; at this count
    /// GetAdAvailability returns None and MoveToNextProvider stops searching.
    /// </summary>
    [SerializeField] private int m_dailyLimit = 6;

    /// <summary>
    /// When set, the embedded provider is offered while no list provider is selected (index -1).
    /// </summary>
    [SerializeField] private bool m_isEmbeddedAdsEnabled;

    // will be allocated to size of providers.
    // we should really only need a few instances of these ad providers, so instantiate them on demand.
    private IVideoAdProvider[] m_providerInstances;

    // this refers to the provider index. -1 means none.
    // resets at startup, so it always starts at -1
    private int m_currentProviderIndex;

    /// <summary>
    /// Android and iPhone builds test their own flag, Facebook builds test the Facebook flag, and
    /// every other platform tests the InEditor flag. Example: a mask of 3 (Android|iOS) passes on
    /// Android because 3 &amp; 1 = 1, but fails in the editor because 3 &amp; 8 = 0.
    /// </summary>
    protected virtual bool IsRunningOnOneOf(int requiredPlatforms)
    {
        if (Application.platform == RuntimePlatform.Android)
            return (requiredPlatforms & (int)Platforms.Android) > 0;

        else if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return (requiredPlatforms & (int)Platforms.iOS) > 0;
        }

        if (PlatformSpecifics.IsFacebook())
            return (requiredPlatforms & (int)Platforms.Facebook) > 0;

        return (requiredPlatforms & (int) Platforms.InEditor) > 0;
    }

    /// <summary>
    /// Returns None when the daily limit is used up or no provider is current. Otherwise it reports
    /// whether the current provider is embedded or a real one.
    /// </summary>
    public VideoAdAvailability GetAdAvailability()
    {
        IVideoAdProvider provider = CurrentProvider;
        if (IsDailyLimitExhasted || provider == null)
            return VideoAdAvailability.None;

        return provider.IsEmbedded
            ? VideoAdAvailability.Embedded
            : VideoAdAvailability.Real;
    }

    public bool IsShowingAd { get; private set; }

    public string CurrentProviderName
    {
      get
      {
          var provider = CurrentProvider;
          return provider == null ? "NONE" : provider.GetType().ToString();
      }
    }
    /// <summary>
    /// If no ad can be shown, this only logs an error. The daily count rises when the ad starts, so
    /// cancelled ads also count toward the limit.
    /// </summary>
    public void ShowAd(Action adRewardCallback, string location)
    {
        if( GetAdAvailability() == VideoAdAvailability.None)
        {
            Debug.LogError("cannot show ad, provider state " + GetAdAvailability());
            return;
        }

        IsShowingAd = true;
        bool isVidRewarded = false;

        DailyLimitConsumed++;

        // The token keeps the wait overlay, the input lock, the mute and the pushed Ad screen in
        // place until onFinish cancels it.
        var processing = new CancellationToken();
        SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(processing);
        InputManager.instance.DisallowInputUntil( processing, "showing ad");
        SingletonBehaviour<SoundManager>.Instance.MuteAllUntil(processing);
        SingletonBehaviour<AlphaMenu>.Instance.OpenScreens.PushUntil("Ad", ScreenStack.Type.ChildMenu, processing);

        if (AdStarted != null)
            AdStarted(location);

        Action rewardCallback = () =>
        {
            isVidRewarded = true;
        };

        // The caller's callback is appended after the flag setter, so isVidRewarded is already
        // true when the caller's reward runs.
        rewardCallback += adRewardCallback;

        // Runs once the provider is done, whether the ad was rewarded or not. It counts the video
        // against the current provider, restarts the provider search, reports the outcome, and
        // only then releases the UI lock.
        Action onFinish = () =>
        {
            IsShowingAd = false;
            VidCountFromCurrentProvider++;
            RefreshAdAvailability();

            if( AdFinished != null )
                AdFinished(isVidRewarded, location);

            processing.Cancel();
        };

        Debug.Log("showing ad from " + CurrentProviderName);

        CurrentProvider.ShowAd( rewardCallback, onFinish);
    }

    /// <summary>
    /// Runs the action at once if an ad can already be shown, including an embedded one. Otherwise
    /// the action waits until a search settles on a list provider, then runs once and is dropped.
    /// </summary>
    public void CallbackOnAvailableVideo(Action onAvailableVideo)
    {
        if (GetAdAvailability() == VideoAdAvailability.None)
            m_onAvailableVideo += onAvailableVideo;
        else
            onAvailableVideo();
    }

    public void RemoveCallbackOnAvailableVideo(Action onAvailableVideo)
    {
        m_onAvailableVideo -= onAvailableVideo;
    }

    // PLAYER PREFS
    int LastProviderIndex
    {
        get { return PlayerPrefs.GetInt(s_prefsLastProviderIndex, -1); }
        set { PlayerPrefs.SetInt(s_prefsLastProviderIndex, value); }
    }

    int VidCountFromCurrentProvider
    {
        get { return PlayerPrefs.GetInt(s_prefsCurrentProviderVidCount, 0); }
        set { PlayerPrefs.SetInt(s_prefsCurrentProviderVidCount, value); }
    }

    /// <summary>
    /// Ads shown today; reads 0 when nothing has been stored.
    /// </summary>
    int DailyLimitConsumed
    {
        get { return PlayerPrefs.GetInt(s_prefsDailyLimitConsumed); }
        set { PlayerPrefs.SetInt(s_prefsDailyLimitConsumed, value); }
    }

    void Awake()
    {
        m_embeddedProvider = GetComponent<EmbeddedAdProvider>();

        // if we havent run this app today, reset.
        bool shouldResetProviders = TimeSinceLastAdRun.Days >= 1;
        // The stored date is a midnight, so this is true on the first run of any later calendar
        // day. It is also true when no date was ever stored, because the default is
        // DateTime.MinValue.
        if( shouldResetProviders )
        {
            Log("resetting providers");
            LastProviderIndex = -1;
            VidCountFromCurrentProvider = 0;
            DailyLimitConsumed = 0;
        }
        else
            Log("resuming on provider " + LastProviderIndex + " with count " + VidCountFromCurrentProvider);


        // One slot per prefab, filled on demand by GetProviderAtIndex.
        m_providerInstances = new IVideoAdProvider[m_providerPrefabs.Count];

        // will setup at first availability check
        m_currentProviderIndex = -1;

        DontDestroyOnLoad(gameObject);
        // Only the first manager survives scene loads; any later copy destroys itself.
        if (FindObjectsOfType<VideoAdManager>().Length > 1)
            Destroy(gameObject);
    }

    void Start()
    {
        Log("starting ads");
        RefreshAdAvailability();
    }

    bool IsDailyLimitExhasted { get { return DailyLimitConsumed >= m_dailyLimit; } }
    
    TimeSpan TimeSinceLastAdRun
    {
        get
        {
            string minDate = DateTime.MinValue.Date.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string lastDate = PlayerPrefs.GetString(s_prefsLastResetDate, minDate);
            // Dates are written and read with the invariant culture, so the round trip does not
            // depend on the device locale.
            var lastDateTime = DateTime.Parse(lastDate, System.Globalization.CultureInfo.InvariantCulture);
            return DateTime.Now - lastDateTime;
        }
    }

    void TimestampAdRun()
    {
        // Only the date is stored, so TimeSinceLastAdRun measures from midnight of that day.
        var date = DateTime.Now.Date;
        PlayerPrefs.SetString(s_prefsLastResetDate, date.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }


    /// <summary>
    /// Current ad provider that we're using, or null if none.
    /// </summary>
    IVideoAdProvider CurrentProvider
    {
        get
        {
            // Index -1 means no list provider is selected.
            if (m_currentProviderIndex < 0)
                return m_isEmbeddedAdsEnabled ? m_embeddedProvider : null;

            return m_providerInstances[ m_currentProviderIndex ];
        }
    }

    bool IsNetworkAvailable
    {
        get
        {
            return SingletonBehaviour<AlphaGame>.HasInstance && SingletonBehaviour<AlphaGame>.Instance.internet.IsConnected;
        }
    }

    /// <summary>
    /// Asynchronously revives the next provider. Iterates over all providers and tests each one to see if its available.
    /// </summary>
    void MoveToNextProvider( int previousIndex, Action<int> newIndexCallback)
    {
        // Each failed check ends the search with -1, which means no list provider.
        if (!IsNetworkAvailable)
        {
            newIndexCallback.Invoke(-1);
            return;
        }

        if (DailyLimitConsumed >= m_dailyLimit)
        {
            newIndexCallback.Invoke(-1);
            return;
        }

        // Reaching the end of the list also gives -1. LastProviderIndex then becomes -1, so the
        // next scheduled check starts again at index 0.
        int nextProviderIndex = previousIndex + 1;
        if (nextProviderIndex >= m_providerInstances.Length)
        {
            // at end, restart iteration
            newIndexCallback.Invoke(-1);
            return;
        }

        IVideoAdProvider p = GetProviderAtIndex(nextProviderIndex);

        // don't restart inside the current ad provider; try moving on.
        bool doCycle = LastProviderIndex == nextProviderIndex && m_cycleProviderVidCountThreshold >= 0 && VidCountFromCurrentProvider >= m_cycleProviderVidCountThreshold;
        // Skips providers not allowed on this platform. It also skips the last used provider once
        // its video count reaches the cycle threshold. Example: with threshold 3,
        // LastProviderIndex 0 and count 3, index 0 is skipped and index 1 is queried.
        if(p == null || doCycle)
        {
            MoveToNextProvider(nextProviderIndex, newIndexCallback);
            return;
        }

        // The answer arrives asynchronously. If the provider is not available, the search moves on
        // to the next index from inside this callback.
        p.IsAdAvailable(availability =>
            {
                Log("provider " + nextProviderIndex + " is " + availability);

                bool isReady = availability == Availability.Status.Available;
                if (isReady)
                {
                    newIndexCallback.Invoke(nextProviderIndex);
                }
                else
                {
                    MoveToNextProvider(nextProviderIndex, newIndexCallback);
                }
            });
    }

    /// <summary>
    /// There are lots of instances of a given provider prefab for each provider. This ensures that only one is created at runtime.
    /// </summary>
    IVideoAdProvider GetProviderAtIndex(int providerIndex)
    {
        // Returns the cached instance if there is one. Otherwise, on an allowed platform, it
        // instantiates the prefab, keeps it across scene loads, and caches the IVideoAdProvider
        // found on it.
        IVideoAdProvider provider = m_providerInstances[providerIndex];
        if (provider != null)
            return provider;

        // A platform miss returns null without caching anything, so it is checked again on each
        // search.
        if (! IsRunningOnOneOf(m_providerPrefabs[providerIndex].Platforms))
            return null;

        GameObject providerPrefab = m_providerPrefabs[providerIndex].Prefab;
        GameObject dupe = Instantiate(providerPrefab);
        
        DontDestroyOnLoad(dupe);
        dupe.name = "ad provider " + providerIndex + ": " + dupe.name;

        provider = FirstProviderIn(dupe);
        m_providerInstances[providerIndex] = provider;
        return provider;
    }

    private IVideoAdProvider FirstProviderIn(GameObject providerObj)
    {
        // Searches the object and its children and returns the first component that implements
        // IVideoAdProvider, or null if there is none.
        MonoBehaviour[] components = providerObj.GetComponentsInChildren<MonoBehaviour>();
        foreach (MonoBehaviour m in components)
        {
            if (m is IVideoAdProvider)
                return (IVideoAdProvider) m;
        }
        return null;
    }

    void CheckForBetterProvider()
    {
        // While an ad is playing, no search runs and none is rescheduled. The ad's onFinish
        // restarts the search through RefreshAdAvailability.
        if (IsShowingAd)
            return;

        const int REFRESH_TIME_IF_NONE_AVAILABLE = 10;
        const int REFRESH_TIME_IF_ANY_AVAILABLE = 90;

        // the dailylimit and stuff might increment, in which case we want to fetch a later index,
        // so we go back one and then fetch the real index.
        int previousIndex = Mathf.Max(-1, LastProviderIndex - 1);

        Log("looking for new provider from " + LastProviderIndex + " at " + DailyLimitConsumed);
        // Example: LastProviderIndex 2 gives previousIndex 1, so index 2 is queried first.
        // LastProviderIndex 0 or -1 gives -1, so the search starts at index 0.
        MoveToNextProvider(previousIndex, newIndex =>
        {
            Log( "settled on provider " + newIndex);

            // The per-provider video count restarts only when the search settles on a different
            // provider.
            if( LastProviderIndex != newIndex )
            {
                VidCountFromCurrentProvider = 0;
                Log("... new provider");
            }
            else
            {
                Log("... vid count: " + VidCountFromCurrentProvider);
            }

            LastProviderIndex = m_currentProviderIndex = newIndex;
            SendAdAvailabilityCallback();

            // The method reschedules itself by name: after 10 seconds if nothing was found, after
            // 90 if a provider is ready. Waiting callbacks run only when a list provider is found,
            // and are then cleared so each one runs once.
            if (m_currentProviderIndex < 0)
                Invoke("CheckForBetterProvider", REFRESH_TIME_IF_NONE_AVAILABLE);
            else
            {
                // at this point, we dont expect this to change for a while, so a while.
                Invoke("CheckForBetterProvider", REFRESH_TIME_IF_ANY_AVAILABLE);

                if( m_onAvailableVideo != null )
                {
                    m_onAvailableVideo();
                    m_onAvailableVideo = null;
                }
            }
        });
    }


    void RefreshAdAvailability()
    {
        // Drops any pending scheduled check, so only the new search reschedules.
        CancelInvoke("CheckForBetterProvider");

        TimestampAdRun();

        // Until the search settles, the current provider is the embedded one or none, and
        // listeners are told this first.
        m_currentProviderIndex = -1;
        Log("refreshing availability from last " + LastProviderIndex);

        SendAdAvailabilityCallback();

        CheckForBetterProvider();
    }

    void SendAdAvailabilityCallback()
    {
        if (AdAvailabilityChanged != null)
            AdAvailabilityChanged(GetAdAvailability() != VideoAdAvailability.None);
    }

    void Log(string msg)
    {
        if( m_isLoggingEnabled )
            Debug.Log("[VADMAN] " + msg);
    }
}
