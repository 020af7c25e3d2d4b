/*
 * Forwards game, menu, store, ad and cloud-save activity to Phantasm as tracked events and named
 * fields. Awake initialises Phantasm, sets the common fields and identifies the user. Start
 * attaches handlers to the game's singletons, and OnDestroy detaches them from whichever
 * singletons still exist. The context of the match being played is kept in the current* fields:
 * OnEventSelected fills them, OnMatchStarted fills them for a tutorial, OnPersist restores them,
 * and LeaveEvent clears the game id. AddMatchParams copies that context into most payloads. For a
 * match the calls run in this order: selection, OnMatchStarting, OnMatchStarted, word plays, then
 * OnMatchComplete or OnQuitMatch. Economy handlers all go through TrackEconomyTransaction, and
 * store handlers build their payloads with CreateIAPParams.
 */
using System.Text;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text.RegularExpressions;
using VeldeNia.Common;
using Soomla.Store;
using Soomla;

/// <summary>
/// MonoBehaviour holding all per-match tracking state. Awake and Start dereference AlphaGame,
/// MetaGameService and the menu singletons through Instance with no existence check, so those
/// objects must already exist.
/// </summary>
public class AlphaPhantasmMediator : MonoBehaviour
{


    #region Init
    /// <summary>
    /// Keeps the id of the previous match after LeaveEvent nulls currentGameID. This lets
    /// post-match share, madlib and challenge events still name that game.
    /// </summary>
    string lastCompletedGameID;
    /// <summary>
    /// Non-null only between event selection (or tutorial start, or save load) and LeaveEvent.
    /// Other methods test it for emptiness to decide whether a game is in progress.
    /// </summary>
    string currentGameID;
    string currentEventName;
    string currentEventType;
    int currentUnlockDepth;
    int currentLeagueIndex;
    bool currentIsMission;
    /// <summary>
    /// -2 marks that no event is selected. While the sentinel holds, OnEventsUpdated reports the
    /// live config version; otherwise it reports the version captured at selection.
    /// </summary>
    int currentEventsVersion = c_invalidCurrentEventsVersion;
    int currentRewardVersion;
    string currentChallengeID;
    /// <summary>
    /// Set by OnMatchStarting when it receives a null match definition. OnMatchStarted then reports
    /// a game load instead of a game start.
    /// </summary>
    bool isLoadingSaveGame;
    /// <summary>
    /// Bear selection payloads are built in OnMatchStarting and tracked only in OnMatchStarted,
    /// after game_starts. The list is cleared at the start of each OnMatchStarting, which drops
    /// entries left by an earlier start.
    /// </summary>
    IList<Dictionary<string, object>> pendingSelections = new List<Dictionary<string, object>>();
    /// <summary>
    /// Set in the inspector and searched by CalculateIsDevDevice with the lowercased device id.
    /// Entries therefore only match when stored in lowercase.
    /// </summary>
    [SerializeField]
    string[] devIDs;

    /// <summary>
    /// acceptedWordParams and paramBuilder are shared between OnWordAccepting and OnWordAccepted.
    /// The first fills word_data and scoring_bears; the second adds score, word, game id and board
    /// state to the same dictionary before tracking it.
    /// </summary>
    Dictionary<string, object> acceptedWordParams = new Dictionary<string, object>();
    StringBuilder paramBuilder = new StringBuilder();
    /// <summary>
    /// Remembered from OnPurchaseStarted so that OnStoreError, whose callback carries no product,
    /// can still attach price and product id. Cleared after a success, a cancel or a store error.
    /// </summary>
    PurchasableVirtualItem itemAttemptingPurchase;

    /// <summary>
    /// PlayerPrefs keys. The first holds the first-seen install timestamp as a string; the second
    /// is set to 1 once app_installs has been sent.
    /// </summary>
    static readonly string c_installTimeKey = "phantasm-time-version";
    static readonly string c_installTrackKey = "phantasm-sent-install";
    static readonly int c_invalidCurrentEventsVersion = -2;

    VideoAdManager adManager;
    /// <summary>
    /// Written by OnEventSelected and read by OnMatchStarted. A tutorial that starts without a
    /// prior selection reuses whatever values the last selection left.
    /// </summary>
    int lastEntryCost;
    int lastEnergyEntryCost;
    /// <summary>
    /// Transaction id of the latest bear match reward from TrackReward. It is copied into
    /// vs_creator_rewards so the claim can be joined to that reward's econ_transactions row.
    /// </summary>
    string lastBearAwardEconID;

    /// <summary>
    /// The editor always counts as a dev device. On iPhone the advertising id is checked; on any
    /// other platform the Android id is used. The id is lowercased and looked up in devIDs, so
    /// "AB12" matches an entry "ab12" but not an entry "AB12".
    /// </summary>
    public bool CalculateIsDevDevice()
    {
        if (Application.isEditor)
        {
            return true;
        }

        string idHash = Application.platform == RuntimePlatform.IPhonePlayer ? GUIDUtils.GetiOSAdvertisingId() : GUIDUtils.GetAndroidID();
        return devIDs.Contains(idHash.ToLower());
    }

    public string CurrentMatchID
    {
        get
        {
            // Prefers the game in progress. With no current id it falls back to
            // lastCompletedGameID only while an AlphaMatch instance still exists, and otherwise
            // returns null.
            return !string.IsNullOrEmpty(currentGameID) ? currentGameID :  AlphaMatch.HasInstance ? lastCompletedGameID : null;
        }
    }

    /// <summary>
    /// Public entry point for other code to record any event id with a string payload under
    /// miscellaneous_events.
    /// </summary>
    public void RecordDebugEvent(string eventID, string payload)
    {
        TrackMiscEvent(eventID, payload);
    }

    /// <summary>
    /// Reused on every heartbeat: GenerateHeartbeatParameters clears and refills this one instance
    /// instead of allocating a new dictionary.
    /// </summary>
    Dictionary<string, object> heartbeatParamCache = new Dictionary<string, object>();

    #region Setup
    /// <summary>
    /// Phantasm is initialised and the heartbeat generator attached before anything is tracked.
    /// SetCommonFields runs before Identify. app_installs is sent only while the PlayerPrefs flag
    /// is still 0, whereas proc_starts is tracked on every Awake.
    /// </summary>
    void Awake()
    {
        InstanceInfo gameInfo = AlphaGame.Instance.Info;

        string gameShortCode = "alphabear";
        Phantasm.Init(gameShortCode, gameInfo.Version, true, Phantasm.LogLevel.Warning);
        Phantasm.HeartbeatParamsGenerator += GenerateHeartbeatParameters;

        // A/B test updates, error reports and cloud initialisation are subscribed here rather than
        // in Start, so they are handled from Awake onward.
        AlphaGame.Instance.Tests.TestsUpdated += OnNewABTests;
        AlphaGame.Instance.Raygunner.ErrorSent += OnErrorSent;

        AlphaGame.Instance.cloudSaveController.Initialised += OnCloudInit;

        Debug.Log("user id: " + gameInfo.UserID);
        SetCommonFields();
        Phantasm.Identify(gameInfo.UserID);
        gameInfo.UserIDOverwritten += OnNewUserID;

        // TrackInstall sets this key to 1 and saves PlayerPrefs, so this branch runs at most once
        // for a given set of preferences.
        if (PlayerPrefs.GetInt(c_installTrackKey, 0) == 0)
        {
            TrackInstall();
        }
        TrackProcStart();
        // FindUTCOffset detaches itself on its first call, so only the first server time response
        // is reported.
        AlphaGame.Instance.internet.OnServerTime += FindUTCOffset;
    }

    /// <summary>
    /// Attaches handlers for menu, match, social, cloud, league, economy, store, upsell and ad
    /// events. Several handlers are also called once directly with current values, since the state
    /// they report may already exist before the subscription.
    /// </summary>
    void Start()
    {
        AlphaMenu.Instance.CompletedEnjoyingGamePopup += OnCompletedEnjoyingGamePopup;
        AlphaMenu.Instance.CompletedRateGamePopup += OnCompletedRateGamePopup;
        AlphaMenu.Instance.CompletedGiveFeedbackPopup += OnCompletedGiveFeedbackPopup;
        AlphaMenu.Instance.NotificationsRequester.CompletedNotificationsPopup += OnNotificationsPopupCompleted;
        AlphaMenu.Instance.EventSelected += OnEventSelected;
        AlphaMenu.Instance.EventCancelled += OnEventCancelled;
        AlphaMenu.Instance.OpenScreens.EnteredScreen += OnEnteredScreen;
        // Reports the screen open at this moment as a screen_openings event, alongside later
        // screen changes.
        OnEnteredScreen(AlphaMenu.Instance.OpenScreens.GetCurrentScreenName());
        AlphaMenu.Instance.optionsMenu.AskedForSupport += OnSupportRequest;
        AlphaMenu.Instance.needEnergyMenu.ShownWithAvailableAds += OnAdMenuOpenedWithAvailableAds;
        AlphaMenu.Instance.CoinStoreShownWithAds += OnCoinStoreOpenedWithAvailableAds;
        AlphaMenu.Instance.BlockedWhileOffline += OnBlockedWhileOffline;
        AlphaMenu.Instance.EmailRequestMade += OnNewsletterRequest;
        AlphaMenu.Instance.EmailSubmitted += OnEmailSubmitted;

        // AlphaGame.CurrentMenuMode is set before these events occur, so match events will come after:
        AlphaGame.Instance.StartingMatch += OnMatchStarting;
        AlphaGame.Instance.StartedMatch += OnMatchStarted;

        AlphaGame.Instance.ReachedTutorialStep += OnReachedTutorialStep;

        AlphaGame.Instance.socialControl.AuthenticationChanged += OnSocialAuthChanged;
        AlphaGame.Instance.socialControl.AuthenticationStarted += OnSocialAuthStarted;
        AlphaGame.Instance.socialControl.AuthenticationCompleted += OnSocialAuthCompleted;
        // Covers a sign-in that finished before this handler was attached by calling it directly
        // with true.
        if(Social.localUser.authenticated) {
            OnSocialAuthCompleted(true);
        }

        AlphaGame.Instance.socialCloudSaveController.SaveAttempted += OnCloudSaveAttempt;
        AlphaGame.Instance.socialCloudSaveController.SaveAcknowledged += OnCloudSaveSuccess;
        AlphaGame.Instance.socialCloudSaveController.DownloadProgressed += OnCloudDownload;
        AlphaGame.Instance.cloudSaveController.UploadAttempting += OnCloudSaveAttempt;
        AlphaGame.Instance.cloudSaveController.UploadCompleted += OnCloudSaveSuccess;
        AlphaGame.Instance.cloudSaveController.DownloadProgressed += OnCloudDownload;

        AlphaGame.Instance.internet.GoneOnline += SetInternetReachabilityCommonField;
        AlphaGame.Instance.internet.GoneOffline += SetInternetReachabilityCommonField;

        AlphaGame.Instance.events.LeagueChanged += OnNewLeague;
        AlphaGame.Instance.events.EventUnlocked += OnEventUnlocked;
        AlphaGame.Instance.events.LeagueManuallyChanged += OnManualLeagueChange;
        AlphaGame.Instance.remoteConfigFiles.FileRefreshCompleted += OnEventsUpdated;

        AlphaGame.Instance.dailyBonus.RewardConsumed += OnDailyBonus;
        AlphaGame.Instance.ClaimedChallengerReward += OnChallengerRewardClaimed;
        AlphaGame.Instance.sharingDialog.Shared += OnPolaroidShared;

        AlphaGame.Instance.MatchCompleted += OnMatchComplete;

        PersistenceService.Instance.SaveGame += OnPersist;
        PersistenceService.Instance.LoadGame += OnPersist;

        MetaGameService.Instance.BearManuallyAwoken += OnBearManualWake;
        MetaGameService.Instance.NotificationsChanged += UpdateNotificationsCommonField;
        MetaGameService.Instance.RerollRewardPurchased += OnRerollRewardPurchased;
        MetaGameService.Instance.ReceivedReward += OnReceivedReward;
        // The boot-time meta size and purchases already in the session history are reported before
        // ItemBought is attached. Earlier purchases therefore go through this loop, and later ones
        // through the event.
        OnMetaSize(MetaGameService.Instance.MetaSizeAtBoot);
        foreach (MetaGameService.Purchase history in MetaGameService.Instance.SessionPurchaseHistory)
        {
            OnBuyItem(history);
        }
        MetaGameService.Instance.ItemBought += OnBuyItem;
        MetaGameService.Instance.ItemBoughtWithEnergy += OnBuyItemWithEnergy;
        MetaGameService.Instance.GiftsReceived += OnGiftsReceived;

        IAP_Manager iap = AlphaGame.Instance.IAP_Managing;
        iap.StoreError += OnStoreError;
        iap.PurchaseSuccessful += OnPurchaseSuccessful;
        iap.VerificationStarted += OnVerificationStarted;
        iap.PurchaseVerified += OnPurchaseVerified;
        iap.VerificationError += OnVerificationError;
        iap.PurchaseCancelled += OnMarketPurchaseCancelled;
        iap.PurchaseReverifyAborted += OnPurchaseReverifyAbort;
        iap.PurchaseStarted += OnPurchaseStarted;
        iap.StoreInitialized += OnStoreInit;

        UpsellDialog upselling = AlphaGame.Instance.upselling;
        upselling.UpsellShown += OnUpsellShown;
        upselling.UpsellCancelled += OnUpsellCancelled;
        upselling.UpsellSMSSentError += OnUpsellSMSSentError;
        upselling.UpsellSMSSentOk += OnUpsellSMSSentOk;
        upselling.UpsellEmailSentError += OnUpsellEmailSentError;
        upselling.UpsellEmailSentOk += OnUpsellEmailSentOk;
        upselling.UpsellClickedStore += OnUpsellClickedStore;
        upselling.UpsellLinkClickedNew += OnUpsellLinkClickedNew;
        upselling.UpsellLinkClicked += OnUpsellLinkClicked;

        // no_ads is set here and set again by OnStoreInit and after a no-ads purchase.
        SetNoAdsCommonField();
        // The ad manager is found by type in the scene. The ad handlers read its
        // CurrentProviderName at the moment each callback fires.
        adManager = FindObjectOfType<VideoAdManager>();
        adManager.AdStarted += OnAdStarted;
        adManager.AdFinished += OnAdFinished;
    }

    /// <summary>
    /// Each block detaches handlers only when its singleton still exists. The Phantasm heartbeat
    /// hook is removed unconditionally.
    /// </summary>
    void OnDestroy()
    {
        if (AlphaMenu.HasInstance)
        {
            AlphaMenu.Instance.CompletedEnjoyingGamePopup -= OnCompletedEnjoyingGamePopup;
            AlphaMenu.Instance.CompletedRateGamePopup -= OnCompletedRateGamePopup;
            AlphaMenu.Instance.CompletedGiveFeedbackPopup -= OnCompletedGiveFeedbackPopup;
            AlphaMenu.Instance.NotificationsRequester.CompletedNotificationsPopup -= OnNotificationsPopupCompleted;
            AlphaMenu.Instance.EventSelected -= OnEventSelected;
            AlphaMenu.Instance.EventCancelled -= OnEventCancelled;
            AlphaMenu.Instance.OpenScreens.EnteredScreen -= OnEnteredScreen;
            AlphaMenu.Instance.needEnergyMenu.ShownWithAvailableAds -= OnAdMenuOpenedWithAvailableAds;
            AlphaMenu.Instance.CoinStoreShownWithAds -= OnCoinStoreOpenedWithAvailableAds;
            AlphaMenu.Instance.optionsMenu.AskedForSupport -= OnSupportRequest;
            AlphaMenu.Instance.BlockedWhileOffline -= OnBlockedWhileOffline;
            AlphaMenu.Instance.EmailRequestMade -= OnNewsletterRequest;
            AlphaMenu.Instance.EmailSubmitted -= OnEmailSubmitted;
        }
        if (AlphaGame.HasInstance)
        {
            AlphaGame.Instance.StartingMatch -= OnMatchStarting;
            AlphaGame.Instance.StartedMatch -= OnMatchStarted;
            AlphaGame.Instance.ReachedTutorialStep -= OnReachedTutorialStep;
            AlphaGame.Instance.Info.UserIDOverwritten -= OnNewUserID;

            AlphaGame.Instance.socialControl.AuthenticationChanged -= OnSocialAuthChanged;
            AlphaGame.Instance.socialControl.AuthenticationStarted -= OnSocialAuthStarted;
            AlphaGame.Instance.socialControl.AuthenticationCompleted -= OnSocialAuthCompleted;

            AlphaGame.Instance.socialCloudSaveController.SaveAttempted -= OnCloudSaveAttempt;
            AlphaGame.Instance.socialCloudSaveController.SaveAcknowledged -= OnCloudSaveSuccess;
            AlphaGame.Instance.socialCloudSaveController.DownloadProgressed -= OnCloudDownload;
            AlphaGame.Instance.cloudSaveController.UploadAttempting -= OnCloudSaveAttempt;
            AlphaGame.Instance.cloudSaveController.UploadCompleted -= OnCloudSaveSuccess;
            AlphaGame.Instance.cloudSaveController.DownloadProgressed -= OnCloudDownload;
            AlphaGame.Instance.cloudSaveController.Initialised -= OnCloudInit;

            AlphaGame.Instance.Tests.TestsUpdated -= OnNewABTests;
            AlphaGame.Instance.MatchCompleted -= OnMatchComplete;

            IAP_Manager iap = AlphaGame.Instance.IAP_Managing;
            // The IAP and upsell references are null-checked separately before their handlers are
            // removed.
            if (iap != null)
            {
                iap.VerificationStarted -= OnVerificationStarted;
                iap.StoreError -= OnStoreError;
                iap.PurchaseSuccessful -= OnPurchaseSuccessful;
                iap.PurchaseVerified -= OnPurchaseVerified;
                iap.VerificationError -= OnVerificationError;
                iap.PurchaseCancelled -= OnMarketPurchaseCancelled;
                iap.PurchaseReverifyAborted -= OnPurchaseReverifyAbort;
                iap.PurchaseStarted -= OnPurchaseStarted;

                iap.StoreInitialized -= OnStoreInit;
            }

            UpsellDialog upselling = AlphaGame.Instance.upselling;
            if (upselling != null)
            {
                upselling.UpsellShown -= OnUpsellShown;
                upselling.UpsellCancelled -= OnUpsellCancelled;
                upselling.UpsellSMSSentError -= OnUpsellSMSSentError;
                upselling.UpsellSMSSentOk -= OnUpsellSMSSentOk;
                upselling.UpsellEmailSentError -= OnUpsellEmailSentError;
                upselling.UpsellEmailSentOk -= OnUpsellEmailSentOk;
                upselling.UpsellClickedStore -= OnUpsellClickedStore;
                upselling.UpsellLinkClickedNew -= OnUpsellLinkClickedNew;
                upselling.UpsellLinkClicked -= OnUpsellLinkClicked;
            }
            if (AlphaGame.Instance.Raygunner != null)
            {
                AlphaGame.Instance.Raygunner.ErrorSent -= OnErrorSent;
            }

            AlphaGame.Instance.internet.GoneOnline -= SetInternetReachabilityCommonField;
            AlphaGame.Instance.internet.GoneOffline -= SetInternetReachabilityCommonField;

            AlphaGame.Instance.events.LeagueChanged -= OnNewLeague;
            AlphaGame.Instance.events.EventUnlocked -= OnEventUnlocked;
            AlphaGame.Instance.events.LeagueManuallyChanged -= OnManualLeagueChange;
            AlphaGame.Instance.remoteConfigFiles.FileRefreshCompleted -= OnEventsUpdated;

            AlphaGame.Instance.dailyBonus.RewardConsumed -= OnDailyBonus;
            AlphaGame.Instance.ClaimedChallengerReward -= OnChallengerRewardClaimed;
            AlphaGame.Instance.sharingDialog.Shared -= OnPolaroidShared;
            AlphaGame.Instance.internet.OnServerTime -= FindUTCOffset;
        }
        if (MetaGameService.HasInstance)
        {
            // CurrencyUpdated and EnergyUpdated were attached in SetCommonFields during Awake, not
            // in Start.
            MetaGameService.Instance.CurrencyUpdated -= UpdateCoinBalance;
            MetaGameService.Instance.EnergyUpdated -= UpdateEnergyBalance;
            MetaGameService.Instance.NotificationsChanged -= UpdateNotificationsCommonField;
            MetaGameService.Instance.BearManuallyAwoken -= OnBearManualWake;
            MetaGameService.Instance.RerollRewardPurchased -= OnRerollRewardPurchased;
            MetaGameService.Instance.ItemBought -= OnBuyItem;
            MetaGameService.Instance.ItemBoughtWithEnergy -= OnBuyItemWithEnergy;
            MetaGameService.Instance.ReceivedReward -= OnReceivedReward;
        }
        if (PersistenceService.HasInstance)
        {
            PersistenceService.Instance.SaveGame -= OnPersist;
            PersistenceService.Instance.LoadGame -= OnPersist;
        }

        Phantasm.HeartbeatParamsGenerator -= GenerateHeartbeatParameters;
    }

    /// <summary>
    /// Flattens test assignments into name:group; pairs and stores them as the split_tests field.
    /// For example, tests a→1 and b→2 become "a:1;b:2;".
    /// </summary>
    void OnNewABTests(IEnumerable<KeyValuePair<string, string>> groupsByTestName)
    {
        StringBuilder testsDebug = new StringBuilder();
        foreach (var testEntry in groupsByTestName)
        {
            testsDebug.AppendFormat("{0}:{1};", testEntry.Key, testEntry.Value);
        }
        Phantasm.Set("split_tests", testsDebug.ToString());
    }

    /// <summary>
    /// Mirrors each sent error report into error_events. Tags become a comma list with a trailing
    /// comma ("x,y,"), and key values become k:v; pairs. The builder is reset between the two so
    /// they do not run together.
    /// </summary>
    void OnErrorSent(string msg, string callstack, IList<string> tags, Dictionary<string, string> keyValues)
    {
        Dictionary<string, object> _params = new Dictionary<string, object>();
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < tags.Count; i++)
        {
            builder.Append(tags[i]);
            builder.Append(",");
        }
        _params["tags"] = builder.ToString();
        builder.Length = 0;
        foreach (KeyValuePair<string, string> keyValue in keyValues)
        {
            builder.AppendFormat("{0}:{1};", keyValue.Key, keyValue.Value);
        }
        _params["key_values"] = builder.ToString();
        _params["msg"] = msg;
        _params["callstack"] = callstack;
        Phantasm.Track("error_events", _params);
    }

    /// <summary>
    /// Also called once from SetCommonFields with the current setting.
    /// </summary>
    void UpdateNotificationsCommonField(bool newNotificationsValue)
    {
        Phantasm.Set("notifications_enabled", newNotificationsValue);
    }

    /// <summary>
    /// Records the popup outcome as the string enabled or disabled.
    /// </summary>
    void OnNotificationsPopupCompleted(bool isNotificationsEnabled)
    {
        string eventType = isNotificationsEnabled ? "enabled" : "disabled";
        TrackMiscEvent("notifications_popup_complete", eventType);
    }

    /// <summary>
    /// This and the two popup handlers below turn a boolean outcome into yes or no under their own
    /// event type.
    /// </summary>
    void OnCompletedEnjoyingGamePopup(bool success)
    {
        string value = success ? "yes" : "no";
        TrackMiscEvent("enjoying_game_popup", value);
    }

    void OnCompletedRateGamePopup(bool success)
    {
        string value = success ? "yes" : "no";
        TrackMiscEvent("rate_game_popup", value);
    }

    void OnCompletedGiveFeedbackPopup(bool success)
    {
        string value = success ? "yes" : "no";
        TrackMiscEvent("give_feedback_popup", value);
    }


    /// <summary>
    /// Records whether ads were available when the coin store opened. The energy menu handler below
    /// uses the same two values under enter_ads.
    /// </summary>
    void OnCoinStoreOpenedWithAvailableAds(bool isAdsAvailable)
    {
        string eventType = isAdsAvailable ? "ads_available" : "no_ads_available";
        TrackMiscEvent("enter_coin_store_ads", eventType);
    }

    void OnAdMenuOpenedWithAvailableAds(bool isAdsAvailable)
    {
        string eventType = isAdsAvailable ? "ads_available" : "no_ads_available";
        TrackMiscEvent("enter_ads", eventType);
    }

    /// <summary>
    /// The blocking location is passed through unchanged as string_field.
    /// </summary>
    void OnBlockedWhileOffline(string locationWhenBlocked)
    {
        TrackMiscEvent("offline_block", locationWhenBlocked);
    }

    /// <summary>
    /// The submitted address is sent as the string_field of an email_signup event.
    /// </summary>
    void OnEmailSubmitted(string email)
    {
        TrackMiscEvent("email_signup", email);
    }

    /// <summary>
    /// Unlike the string helper, this sends the request index in int_field.
    /// </summary>
    void OnNewsletterRequest(int requestIndex)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["event_type"] = "email_request";
        parameters["int_field"] = requestIndex;
        Phantasm.Track("miscellaneous_events", parameters);
    }

    /// <summary>
    /// Shared shape for miscellaneous_events: event_type plus string_field here, or int_field in
    /// the overload below. A new dictionary is built for each call.
    /// </summary>
    void TrackMiscEvent(string eventType, string strField)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["event_type"] = eventType;
        parameters["string_field"] = strField;
        Phantasm.Track("miscellaneous_events", parameters);
    }

    void TrackMiscEvent(string eventType, int value)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["event_type"] = eventType;
        parameters["int_field"] = value;
        Phantasm.Track("miscellaneous_events", parameters);
    }

    /// <summary>
    /// Re-identifies Phantasm with the new id, then tracks a cloud load carrying the previous id
    /// and the current SaveID, so the two ids can be joined.
    /// </summary>
    void OnNewUserID(string previousUserID, string newUserID)
    {
        Debug.Log("CLOUD phantasm found new user id");
        Phantasm.Identify(newUserID);

        // You can track an event now that your ID has changed, too:
        Dictionary<string, object> data = new Dictionary<string, object>();
        data["event_type"] = "load"; //or "save_request" or "save confirmation"
        data["save_id"] = MetaGameService.Instance.SaveID;
        data["previousUserID"] = previousUserID;
        Phantasm.Track("cloud_event", data);
    }

    /// <summary>
    /// Uploads from both cloud controllers report through this method and OnCloudSaveSuccess; the
    /// two differ only in event_type.
    /// </summary>
    void OnCloudSaveAttempt(string saveID)
    {
        Dictionary<string, object> data = new Dictionary<string, object>();
        data["event_type"] = "save_request"; //or "save confirmation"
        data["save_id"] = saveID;
        Phantasm.Track("cloud_event", data);
    }

    /// <summary>
    /// step is the enum name. time is truncated to whole seconds, so 12.9 s becomes 12.
    /// </summary>
    void OnCloudDownload(SocialCloudSaveController.DownloadStep step)
    {
        Dictionary<string, object> data = new Dictionary<string, object>();
        data["step"] = step.ToString();
        data["time"] = (int) Time.realtimeSinceStartup; // Time in seconds of when this step of download occurred
        Phantasm.Track("cloud_metrics", data);
    }

    void OnCloudSaveSuccess(string saveID)
    {
        Dictionary<string, object> data = new Dictionary<string, object>();
        data["event_type"] = "save_confirmation";
        data["save_id"] = saveID;
        Phantasm.Track("cloud_event", data);
    }

    /// <summary>
    /// The availability enum name is sent as string_field.
    /// </summary>
    void OnCloudInit(CloudSaveController.AvailabilityState cloudAvailability)
    {
        TrackMiscEvent("cloud_init", cloudAvailability.ToString());
    }

    /// <summary>
    /// Returns the shared cache. cur_screen and the smoothed frame time (truncated to int) are
    /// always present; game_id is present only while a game is in progress.
    /// </summary>
    Dictionary<string, object> GenerateHeartbeatParameters()
    {
        // Phantasm will track this dictionary on every heartbeat
        heartbeatParamCache.Clear();
        heartbeatParamCache["cur_screen"] = AlphaMenu.Instance.OpenScreens.GetCurrentScreenName();
        heartbeatParamCache["frame_time"] = (int)AlphaGame.Instance.resources.FrameTimeSmoothed;
        if (!string.IsNullOrEmpty(currentGameID))
        {
            heartbeatParamCache["game_id"] = currentGameID;
        }
        return heartbeatParamCache;
    }

    void OnStoreInit()
    {
        // Not called until inventory is loaded
        SetNoAdsCommonField();
    }

    /// <summary>
    /// Called once from Awake. platform is the Application.platform enum name, except on WebGL
    /// where it becomes facebook or openweb. This method also subscribes to currency and energy
    /// updates and pushes their current values. It then sets the dev-device, install id,
    /// notifications, connectivity and league fields, and clears social_id to null until
    /// OnSocialAuthChanged sets it.
    /// </summary>
    void SetCommonFields()
    {
        if(Application.platform == RuntimePlatform.WebGLPlayer) {
            // special case for running in WebGL, either inside Facebook or on the open web
            string platform = PlatformSpecifics.IsFacebook() ? "facebook" : "openweb";
            Phantasm.Set("platform", platform);
        } else {
            Phantasm.Set("platform", Application.platform.ToString());
        }
        SetTutorialCommonField();
        SetInstallCommonFields();
        MetaGameService.Instance.CurrencyUpdated += UpdateCoinBalance;
        UpdateCoinBalance(MetaGameService.Instance.UnescrowedCurrency);
        MetaGameService.Instance.EnergyUpdated += UpdateEnergyBalance;
        UpdateEnergyBalance(MetaGameService.Instance.UnescrowedEnergy);
        SetModeStats();

        bool isDevDevice = CalculateIsDevDevice();
        Phantasm.Set("is_dev_device", isDevDevice);
        Phantasm.Set("install_id", AlphaGame.Instance.Info.OriginalUserID);
        Phantasm.Set("social_id", null);
        UpdateNotificationsCommonField(MetaGameService.Instance.GetNotificationsEnabled());
        SetInternetReachabilityCommonField();
        // Passes null for the league card, which OnNewLeague does not read.
        OnNewLeague(AlphaGame.Instance.events.ActiveLeagueIndex, null);
    }

    /// <summary>
    /// On sign-out social_id is cleared to null; on sign-in it takes the platform's local user id.
    /// </summary>
    void OnSocialAuthChanged(bool isSignedIn)
    {
        string currentID = isSignedIn ? Social.localUser.id : null;
        Phantasm.Set("social_id", currentID);
    }


    void OnSocialAuthStarted()
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["event_type"] = "social_auth_started";
        Phantasm.Track("miscellaneous_events", parameters);
    }

    /// <summary>
    /// The outcome is always recorded as True or False text. Only a success also adds an
    /// auth_success step to cloud_metrics, which puts it in the same series as the download steps
    /// from OnCloudDownload.
    /// </summary>
    void OnSocialAuthCompleted(bool isSuccess)
    {
        TrackMiscEvent("social_auth_completed", isSuccess.ToString());
        if (isSuccess)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["step"] = "auth_success"; // first step of downlaod
            data["time"] = (int)Time.realtimeSinceStartup; // Time in seconds of when this step of download occurred
            Phantasm.Track("cloud_metrics", data);
        }
    }

    void SetTutorialCommonField()
    {
        Phantasm.Set("tutorial_complete", MetaGameService.Instance.IsTutorialCompleted);
    }

    void SetNoAdsCommonField()
    {
        Phantasm.Set("no_ads", MetaGameService.Instance.GetIAPRemovedAds());
    }

    /// <summary>
    /// Publishes started, completed and lifetime score counts for stats modes 0 and 1. The suffix
    /// comes from StatsModeNames at the same index, so a mode named x yields num_games_started_x.
    /// Called at boot, match start and match completion.
    /// </summary>
    void SetModeStats()
    {
        for (int i = 0; i < 2; i++)
        {
            string modeName = MetaGameService.StatsModeNames[i];
            MetaGameService.ModeStats modeStats = MetaGameService.Instance.GetModeStats((MetaGameService.StatsMode)i);

            Phantasm.Set("num_games_started_" + modeName, modeStats.Started);
            Phantasm.Set("num_games_completed_" + modeName, modeStats.Completed);
            Phantasm.Set("lifetime_points_scored_" + modeName, modeStats.LifetimeScore);
        }
    }

    /// <summary>
    /// The install timestamp is written once, as a Unix timestamp string, the first time this runs.
    /// It is read back on every later run, so install_time stays fixed.
    /// </summary>
    void SetInstallCommonFields()
    {
        Phantasm.Set("install_app_version", AlphaGame.Instance.Info.InstallVersion);
        if (!PlayerPrefs.HasKey(c_installTimeKey))
        {
            PlayerPrefs.SetString(c_installTimeKey, Phantasm.UnixTimestamp().ToString());
        }
        // The key is always set just above, so the "0.0" default is not reached.
        Phantasm.Set("install_time", double.Parse(PlayerPrefs.GetString(c_installTimeKey, "0.0")));
    }

    /// <summary>
    /// Sets the internet field and also tracks a miscellaneous event. When connected it sends the
    /// next test URL index under conn_url; otherwise it sends the numeric connection status under
    /// offline_reason. Runs at boot and on each online or offline change.
    /// </summary>
    private void SetInternetReachabilityCommonField()
    {
        Phantasm.Set("internet", AlphaGame.Instance.internet.IsConnected);
        if (AlphaGame.Instance.internet.IsConnected)
        {
            TrackMiscEvent("conn_url", AlphaGame.Instance.internet.NextTestURLIndex);
        }
        else
        {
            TrackMiscEvent("offline_reason", (int)AlphaGame.Instance.internet.CurrentConnectionStatus);
        }
    }

    /// <summary>
    /// The argument is ignored; the field always takes the unescrowed currency. The energy handler
    /// below follows the same pattern.
    /// </summary>
    void UpdateCoinBalance(int newBalance)
    {
        // needs to refresh for when escrow amount changes too
        Phantasm.Set("coin_balance", MetaGameService.Instance.UnescrowedCurrency);
    }

    void UpdateEnergyBalance(int newEnergy)
    {
        // needs to refresh for when escrow amount changes too
        Phantasm.Set("energy_balance", MetaGameService.Instance.UnescrowedEnergy);
    }

    /// <summary>
    /// Device ids and the first-install flag go into app_installs. The PlayerPrefs flag that Awake
    /// checks is then set and saved straight away.
    /// </summary>
    void TrackInstall()
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        AddDeviceIDs(parameters);
        parameters["is_on_time"] = AlphaGame.Instance.Info.IsFirstInstall;
        Phantasm.Track("app_installs", parameters);
        PlayerPrefs.SetInt(c_installTrackKey, 1);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// On iPhone it adds three iOS identifiers, and on Android the IMEI and Android id. On other
    /// platforms it adds nothing.
    /// </summary>
    void AddDeviceIDs(Dictionary<string, object> parameters)
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            parameters["open_udid"] = GUIDUtils.GetiOSOpenUDID();

            parameters["ios_idfa"] = GUIDUtils.GetiOSAdvertisingId();
            parameters["ios_idfv"] = GUIDUtils.GetiOSVendorId();
        }
        else if (Application.platform == RuntimePlatform.Android)
        {
            parameters["android_imei"] = GUIDUtils.GetAndroidIMEI();
            parameters["android_id"] = GUIDUtils.GetAndroidID();
        }
    }

    /// <summary>
    /// Tracks a process start with the whole-hour UTC offset, the OS string and the device ids.
    /// </summary>
    void TrackProcStart()
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["utc_offset"] = CalculateTimezoneOffset();
        parameters["os_info"] = SystemInfo.operatingSystem;
        AddDeviceIDs(parameters);
        Phantasm.Track("proc_starts", parameters);
    }

    /// <summary>
    /// Sets the current league and the highest unlocked league. The LeagueCard argument is not
    /// read.
    /// </summary>
    void OnNewLeague(int leagueIndex, LeagueCard leagueInstance)
    {
        Phantasm.Set("player_league", leagueIndex);
        Phantasm.Set("max_player_league", AlphaGame.Instance.events.MaxUnlockedLeagueIndex);
    }

    /// <summary>
    /// Example: with no event selected, a refresh to version 7 reports 7. After a selection made at
    /// version 5, a refresh to 7 still reports 5 until LeaveEvent restores the sentinel.
    /// </summary>
    void OnEventsUpdated(int newVersion)
    {
        // if an event has ever been selected, freeze it even if the config file updates
        int versionToTrack = currentEventsVersion == c_invalidCurrentEventsVersion ? newVersion : currentEventsVersion;
        Phantasm.Set("events_version", versionToTrack);
    }

    /// <summary>
    /// Only the league being left is sent, in int_field; newLeagueIndex is not sent.
    /// </summary>
    void OnManualLeagueChange(int oldLeagueIndex, int newLeagueIndex)
    {
        TrackMiscEvent("manual_league_change", oldLeagueIndex);
    }

    void OnEventUnlocked(MatchEventInstance newEvent)
    {
        TrackMiscEvent("event_unlock", newEvent.Event.ID);
    }
    #endregion

    /// <summary>
    /// Starts a new game context. It stores a fresh random game id and the event's name, mission
    /// flag (true for a never-repeating event), type, unlock depth, league, reward version, config
    /// version and challenge id for AddMatchParams. It then tracks one bear_availabilities event
    /// per unlocked bear, and a mode_selections event with bear counts and entry costs.
    /// </summary>
    void OnEventSelected(MatchEventInstance selectedEventInstance, AlphaMatchDefinition selectedMatchDef)
    {
        currentGameID = Phantasm.GenerateRandomId();

        currentEventName = selectedEventInstance.Event.ID;
        currentIsMission = selectedEventInstance.Event.RepeatEvery == MatchEventRepeatType.Never;
        currentEventType = CalculateEventType(selectedEventInstance.Event, selectedMatchDef);
        currentUnlockDepth = selectedEventInstance.Event.UnlockDepth;
        currentLeagueIndex = AlphaGame.Instance.events.GetLeagueIndexOfEventByName(currentEventName);
        currentRewardVersion = selectedEventInstance.Event.RewardVersion;
        // Capturing the version here freezes events_version; the OnEventsUpdated call below
        // reports the captured value.
        currentEventsVersion = AlphaGame.Instance.remoteConfigFiles.PublicVersion;
        currentChallengeID = selectedMatchDef.IsCompetitiveResponseMatch ? selectedMatchDef.CompetitiveParams.ChallengeID : null;

        OnEventsUpdated(AlphaGame.Instance.remoteConfigFiles.PublicVersion);

        // tutorial_complete is refreshed on every selection.
        SetTutorialCommonField();

        Dictionary<string, object> parameters = new Dictionary<string, object>();
        // Must follow the assignments above, since AddMatchParams reads the current* fields.
        AddMatchParams(ref parameters);
        parameters["mode_desc"] = selectedEventInstance.Event.Description;

        // Log number of available bears
        int numSleeping = 0;
        int numAwake = 0;
        Dictionary<string, object> bearAvailabilityEvent = new Dictionary<string, object>();
        IList<UnlockedBear> unlockedBears = MetaGameService.Instance.UnlockedBears;
        for (int i = 0; i < unlockedBears.Count; i++)
        {
            UnlockedBear unlockedBear = unlockedBears[i];
            // A positive remaining recharge time means sleeping; zero or less counts as awake.
            // Example: three bears with 120, 0 and -5 seconds left give one sleeping and two
            // awake.
            long remainingTime = unlockedBear.GetRechargeTimeLeft();
            bool isSleeping = remainingTime > 0;
            if (isSleeping)
            {
                numSleeping++;
            }
            else
            {
                numAwake++;
            }
            // The same dictionary is cleared and refilled for each bear. A sleeping bear carries
            // seconds_until_awake and an awake bear seconds_awake, never both.
            bearAvailabilityEvent.Clear();
            bearAvailabilityEvent["game_id"] = currentGameID;
            if (isSleeping)
            {
                bearAvailabilityEvent["seconds_until_awake"] = remainingTime;
            }
            else
            {
                bearAvailabilityEvent["seconds_awake"] = unlockedBear.CalculateWallTimeSinceWake().TotalSeconds;
            }
            bearAvailabilityEvent["is_awake"] = !isSleeping;
            long maxCooldownTime = unlockedBear.GetRechargeTime();
            bearAvailabilityEvent["max_cooldown_seconds"] = maxCooldownTime;
            AddCommonBearFields(unlockedBear, bearAvailabilityEvent);
            Phantasm.Track("bear_availabilities", bearAvailabilityEvent);
        }

        parameters["num_sleeping_bears"] = numSleeping;
        parameters["num_awake_bears"] = numAwake;

        // The chained assignment puts each cost in the payload and also in lastEntryCost or
        // lastEnergyEntryCost for OnMatchStarted.
        parameters["entry_cost"] = lastEntryCost = selectedEventInstance.Event.EntryCurrencyCost;
        EnergyController energyController = AlphaGame.Instance.energyController;
        parameters["energy_entry_cost"] = lastEnergyEntryCost = energyController.GetEntryCostOfEvent(selectedEventInstance.Event);

        Phantasm.Track("mode_selections", parameters);
    }

    /// <summary>
    /// Checks run in a fixed priority and the first match wins: accepted challenge, created versus
    /// match, treasure, challenge or boss, repeating events, tutorial, offline one-offs, otherwise
    /// other. Example: a repeating, timed, offline-only event returns offline_blitz. A
    /// non-repeating, offline-only, untimed event that is not a tutorial returns offline_untimed.
    /// </summary>
    string CalculateEventType(MatchEventCard ev, AlphaMatchDefinition matchDef)
    {
        if (matchDef.IsCompetitiveResponseMatch)
        {
            return "vs_accepted";
        }
        if (AlphaGame.CurrentMenuMode == MenuMode.Competitive)
        {
            return "vs_created";
        }
        if (ev.Rarity == Rarity.Treasure)
        {
            return "treasure";
        }
        if (ev.Rarity == Rarity.Challenge)
        {
            bool isBoss = AlphaGame.Instance.events.IsCurrentBoss(ev);
            return isBoss ? "boss" : "challenge";
        }

        if (ev.RepeatEvery != MatchEventRepeatType.Never)
        {
            string offlinePrefix = ev.Rules.OfflineModeOnly ? "offline_" : string.Empty;
            string baseType = ev.Rules.IsTimed ? "blitz" : "basic";
            return offlinePrefix + baseType;
        }

        if (ev.Rules.IsTutorial)
        {
            return "tutorial";
        }

        if (ev.Rules.OfflineModeOnly)
        {
            string baseType = ev.Rules.IsTimed ? "timed" : "untimed";
            return "offline_" + baseType;
        }
        return "other";
    }

    /// <summary>
    /// Adds the bear fields shared by availability and selection events: sanitised name, both
    /// effect lines joined by a newline and trimmed, count, rarity and final score multiplier.
    /// bear_handicap is added only when the bear has a first final-score bonus, and bear_tier only
    /// when that bonus's curve name yields a tier.
    /// </summary>
    void AddCommonBearFields(UnlockedBear bear, Dictionary<string, object> targetParams)
    {
        BearDefinition def = bear.Definition;
        targetParams["bear_name"] = SanitiseBearName(def.Name);
        targetParams["bear_effect"] = (bear.Line1 + "\n" + bear.Line2).Trim();
        targetParams["bear_quantity"] = bear.Count;
        targetParams["rarity"] = def.Rarity.ToString();
        targetParams["bear_bonus"] = bear.GetFinalScoreMultiplier();

        FinalScoreBonus bonus = bear.GetFirstFinalScoreBonus();
        if(bonus != null)
        {
            targetParams["bear_handicap"] = bonus.Handicap;
            string tierName = GetTierNameForFinalBonus(bonus);
            if (tierName != null)
            {
                targetParams["bear_tier"] = tierName;
            }
        }
    }

    /// <summary>
    /// Takes the first League-plus-one-uppercase-letter group from the multiplier curve name; the
    /// regex is not anchored. Example: "xLeagueCHard" gives LeagueC. An empty name, or one without
    /// that pattern, gives null.
    /// </summary>
    string GetTierNameForFinalBonus(FinalScoreBonus bonus)
    {
        string curveName = bonus.Multiplier.CurveName;
        if (string.IsNullOrEmpty(curveName))
        {
            return null;
        }
        Regex regex = new Regex("(League[A-Z]).*");
        Match match = regex.Match(curveName);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Cancelling only clears the game context; nothing is tracked.
    /// </summary>
    void OnEventCancelled()
    {
        LeaveEvent();
        // Nothing to report really - if no game was started, no point in reporting?
    }

    /// <summary>
    /// Clears the game id and unfreezes the events version. Later economy events then carry no
    /// match params, and events_version follows the config again.
    /// </summary>
    void LeaveEvent()
    {
        currentGameID = null;
        currentEventsVersion = c_invalidCurrentEventsVersion;
        // after leaving event, ensure the version is refreshed to check for maintenance etc
        OnEventsUpdated(AlphaGame.Instance.remoteConfigFiles.PublicVersion);
    }

    /// <summary>
    /// A null definition means a saved match is being resumed, so no selection payloads are
    /// prepared. Otherwise each selected bear gets a bear_selections payload with the current match
    /// params, a one-based sel_order (first bear 1, second 2), its cooldown, its last wake duration
    /// and the common bear fields.
    /// </summary>
    void OnMatchStarting(AlphaMatchDefinition matchDef)
    {
        pendingSelections.Clear();
        isLoadingSaveGame = matchDef == null;
        if (isLoadingSaveGame)
        {
            return;
        }
        // Bear selections can only be aggregated when the MatchDef has been selected, so store the parameters here, and then send them alongside OnMatchStart
        IList<BearDefinition> selectedBears = AlphaMenu.Instance.bearSelectionMenu.SelectedBears;
        for (int i = 0; i < selectedBears.Count; i++)
        {
            BearDefinition bearDef = selectedBears[i];
            Dictionary<string, object> bearSelectionEvent = new Dictionary<string, object>();
            AddMatchParams(ref bearSelectionEvent);
            bearSelectionEvent["sel_order"] = i + 1;
            UnlockedBear bear = MetaGameService.Instance.FindExistingUnlockedBear(bearDef);
            bearSelectionEvent["subsequent_cooldown_seconds"] = bear.GetRechargeTime();
            bearSelectionEvent["seconds_awake"] = bear.LastWakeDuration.TotalSeconds;
            AddCommonBearFields(bear, bearSelectionEvent);
            pendingSelections.Add(bearSelectionEvent);
        }
    }

    /// <summary>
    /// Attaches per-match handlers to the new AlphaMatch. It then either reports a game load and
    /// stops, or reports game_starts followed by the queued bear selections. A tutorial reached
    /// without a prior selection gets its own random id and the tutorial name and type here.
    /// </summary>
    void OnMatchStarted(AlphaMatch match)
    {
        SetModeStats();
        match.QuittingMatch += OnQuitMatch;

        match.OnWordAccepting += OnWordAccepting;
        match.OnWordAccepted += OnWordAccepted;

        match.MadlibRegenerated += OnMadlibRegenerated;
        match.MadlibTutorialShown += OnMadlibTutorialShown;
        match.CompetitiveChallengeIDUpdated += OnChallengeSubmitted;

        if (isLoadingSaveGame)
        {
            TrackLoadGame();
            return;
        }

        AlphaMatchDefinition matchDef = match.MatchDefinition;
        // This can occur because the tutorial is managed synchronously, while other matches are sequenced one after the other without synchronous flow
        if (matchDef.IsTutorial && string.IsNullOrEmpty(currentGameID))
        {
            currentGameID = Phantasm.GenerateRandomId();
            currentEventName = "Tutorial";
            currentEventType = "tutorial";
        }

        Dictionary<string, object> parameters = new Dictionary<string, object>();
        AddMatchParams(ref parameters);

        // A time limit is only added for timed rules.
        if (matchDef.Rules.IsTimed)
        {
            parameters["time_limit_seconds"] = matchDef.Rules.TimeLimit;
        }

        Point boardSize = matchDef.BoardSize;
        parameters["board_width"] = boardSize.x;
        parameters["board_height"] = boardSize.y;

        // The "live event" may change in a separate coroutine - capture the value at the start
        parameters["entry_cost"] = lastEntryCost;
        parameters["energy_entry_cost"] = lastEnergyEntryCost;
        parameters["gold_threshold"] = GetGoldScoreThreshold();
        // games_remaining is only sent while the player has not bought ad removal.
        if (!MetaGameService.Instance.GetIAPRemovedAds())
        {
            parameters["games_remaining"] = MetaGameService.Instance.GetTotalFreePlaysRemaining();
        }

        Phantasm.Track("game_starts", parameters);

        // Selections are tracked after game_starts and then discarded.
        for (int i = 0; i < pendingSelections.Count; i++)
        {
            Phantasm.Track("bear_selections", pendingSelections[i]);
        }
        pendingSelections.Clear();
    }

    /// <summary>
    /// Needs a live AlphaMatch. Returns the Above score of the Gold reward tier, or -1 when the
    /// match defines no gold tier.
    /// </summary>
    private int GetGoldScoreThreshold()
    {
        MatchRewardsCard[] rewardCards = AlphaMatch.Instance.MatchDefinition.Rewards;
        MatchRewardsCard gold = MatchRewardsCard.GetRewardForTier(MatchRewardTier.Gold, rewardCards);
        if (gold == null)
        {
            return -1;
        }
        return gold.Above;
    }

    /// <summary>
    /// Builds word_data with one x,y:turnsToLive; entry per letter used. Example: letters at (2,5)
    /// with 3 turns and (3,5) with 1 turn give "2,5:3;3,5:1;". Scoring bear names are joined with
    /// commas. OnWordAccepted completes and sends the same dictionary, so it must follow for the
    /// same word.
    /// </summary>
    void OnWordAccepting(IList<AlphaLetter> lettersUsed, IDictionary<string, int> scoringBears)
    {
        // Don't know the word score or anticipated board state yet
        acceptedWordParams.Clear();
        paramBuilder.Length = 0;
        for (int i = 0; i < lettersUsed.Count; i++)
        {
            AlphaLetter letter = lettersUsed[i];
            paramBuilder.AppendFormat("{0},{1}:{2};", letter.Tile.x, letter.Tile.y, letter.TurnsToLive);
        }
        acceptedWordParams["word_data"] = paramBuilder.ToString();
        acceptedWordParams["scoring_bears"] = string.Join(",", scoringBears.Keys.ToArray());
    }

    /// <summary>
    /// Null unless a match exists in competitive mode. For a response match it returns the accepted
    /// challenge's id; otherwise it returns the id of the challenge this match created.
    /// </summary>
    string CurrentChallengeID
    {
        get
        {
            if (!AlphaMatch.HasInstance || AlphaMatch.Instance.CurrentMatchMode != MenuMode.Competitive)
            {
                return null;
            }

            return AlphaMatch.Instance.MatchDefinition.IsCompetitiveResponseMatch
                ? AlphaMatch.Instance.MatchDefinition.CompetitiveParams.ChallengeID
                : AlphaMatch.Instance.NewCompetitiveChallengeID;
        }
    }

    /// <summary>
    /// The key is added only when a challenge id exists.
    /// </summary>
    void AddChallengeIDIfValid(Dictionary<string, object> trackParams, string challengeKey)
    {
        string challengeID = CurrentChallengeID;
        if (challengeID != null)
        {
            trackParams[challengeKey] = challengeID;
        }
    }

    /// <summary>
    /// Keyed to lastCompletedGameID rather than currentGameID, which LeaveEvent has already nulled
    /// once a match completes.
    /// </summary>
    void OnMadlibRegenerated()
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["game_id"] = lastCompletedGameID;
        // Must be lowercase?
        parameters["share_type"] = "regen";
        AddChallengeIDIfValid(parameters, "challenge_id");
        Phantasm.Track("share_events", parameters);
    }

    void OnMadlibTutorialShown()
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["game_id"] = lastCompletedGameID;
        parameters["share_type"] = "tutorial";
        Phantasm.Track("share_events", parameters);
    }

    /// <summary>
    /// An empty challengeID argument falls back to CurrentChallengeID. A negative
    /// teaseTemplateIndex omits the tease field.
    /// </summary>
    void OnPolaroidShared(string challengeID, string bearName, string madlibTemplate, string madlibComplete, int teaseTemplateIndex, string bannerURL)
    {
        challengeID = string.IsNullOrEmpty(challengeID) ? CurrentChallengeID : challengeID;
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["game_id"] = lastCompletedGameID;
        parameters["bear_name"] = bearName;
        parameters["madlib_template"] = madlibTemplate;
        parameters["madlib_complete"] = madlibComplete;
        parameters["banner"] = bannerURL;
        if (teaseTemplateIndex >= 0)
        {
            parameters["tease"] = teaseTemplateIndex;
        }
        parameters["share_type"] = "share";

        if (!string.IsNullOrEmpty(challengeID))
        {
            parameters["challenge_id"] = challengeID;
        }

        Phantasm.Track("share_events", parameters);
    }

    /// <summary>
    /// Writes the board row by row, from the highest y down and left to right. Each cell's features
    /// are appended in turn: --- for an empty cell, a letter code plus a turns digit, %%% for a
    /// rock, @ plus an orientation mark for a bear tile, and *** for a star. A cell holding several
    /// components appends each one.
    /// </summary>
    void OnWordAccepted(string word, int score)
    {
        acceptedWordParams["score"] = score;
        acceptedWordParams["word"] = word;
        acceptedWordParams["game_id"] = currentGameID;

        // Compute board state
        paramBuilder.Length = 0;
        AlphaBoard board = AlphaMatch.Instance.alphaBoard;
        IntBounds bounds = board.Dimensions;
        for (int y = bounds.Max.y; y >= bounds.Min.y; y--)
        {
            for (int x = bounds.Min.x; x <= bounds.Max.x; x++)
            {
                GameObject cellGO = board.GetCell(x, y);
                if (cellGO == null)
                {
                    paramBuilder.Append("---");
                    continue;
                }

                AlphaLetter letter = cellGO.GetComponent<AlphaLetter>();
                if (letter != null)
                {
                    // Show if it's a new letter (uppercase) or existing letter (lowercase)
                    string prefix = letter.Characters.Length == 1 ? letter.Characters + "_" : letter.Characters;
                    if (board.NewAlphaLetters.Contains(letter))
                    {
                        prefix = prefix.ToUpper();
                    }
                    paramBuilder.Append(prefix);
                    string turns = letter.TurnsToLive > 9 ? "0" : letter.TurnsToLive.ToString();
                    paramBuilder.Append(turns);
                }
                AlphaRock rock = cellGO.GetComponent<AlphaRock>();
                if (rock != null)
                {
                    paramBuilder.Append("%%%");
                }
                AlphaBear bear = cellGO.GetComponent<AlphaBear>();
                if (bear != null)
                {
                    // delta is this cell's offset from the bear's anchor tile. The anchor writes
                    // @__, cells whose x offset is smaller than their y offset write @v_, and all
                    // others write @<_. Example: anchor (2,3) with cell (2,4) gives delta (0,1),
                    // hence v; cell (3,3) gives (1,0), hence <.
                    Point delta = new Point(x, y) - new Point(bear.Tile.x, bear.Tile.y);
                    string topLeft = delta == Point.zero ? "_" : delta.x < delta.y ? "v" : "<";
                    paramBuilder.AppendFormat("@{0}_", topLeft);
                }
                AlphaStar star = cellGO.GetComponent<AlphaStar>();
                if (star != null)
                {
                    paramBuilder.Append("***");
                }
            }
        }
        acceptedWordParams["board_state_after"] = paramBuilder.ToString();
        Phantasm.Track("word_plays", acceptedWordParams);
    }

    /// <summary>
    /// Reports an aborted game and leaves the event only while the match is still playing or a
    /// post-match pause was requested. The handler then detaches itself from this match.
    /// </summary>
    void OnQuitMatch()
    {
        bool isMatchStillOn = AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing || AlphaMatch.Instance.IsPostMatchSequencePauseRequested;
        if (isMatchStillOn)
        {
            TrackGameEnd(GameEndReason.Abort, MatchRewardTier.None);
            LeaveEvent();
        }
        AlphaMatch.Instance.QuittingMatch -= OnQuitMatch;
    }

    void OnReceivedReward(MatchRewardsCard.Reward reward, int reroll = 0)
    {
        TrackReward(reward, reroll);
    }

    /// <summary>
    /// Sends the metadata size in bytes as int_field. Called once from Start with the boot value.
    /// </summary>
    void OnMetaSize(int byteSize)
    {
        TrackMiscEvent("meta_size", byteSize);
    }

    /// <summary>
    /// Sent by name as end_reason. Abort also leaves reward_tier out of game_ends.
    /// </summary>
    enum GameEndReason
    {
        TimeUp,
        BoardFull,
        Abort,
    }

    /// <summary>
    /// Without a match, seconds left falls back to 0, which makes a timed match count as TimeUp.
    /// Example: a timed match with 0 s left gives TimeUp; a timed match with 4 s left, or any
    /// untimed match, gives BoardFull. lastCompletedGameID is copied before LeaveEvent clears
    /// currentGameID.
    /// </summary>
    void OnMatchComplete(int score, MatchRewardsCard.Reward reward, MatchRewardTier tier, AlphaMatchDefinition matchDef)
    {
        SetModeStats();
        float finalSecondsLeft = AlphaMatch.HasInstance ? AlphaMatch.Instance.secondsLeft : 0;
        bool didTimeRunOut = matchDef.IsTimed && finalSecondsLeft <= 0;
        GameEndReason reason = didTimeRunOut ? GameEndReason.TimeUp : GameEndReason.BoardFull;
        TrackGameEnd(reason, tier);
        lastCompletedGameID = currentGameID;
        LeaveEvent();
    }

    /// <summary>
    /// is_finished is true only when the step index equals the last step index.
    /// </summary>
    void OnReachedTutorialStep(int stepIndex, string stepName, int lastStepIndex)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["step_num"] = stepIndex;
        parameters["step_name"] = stepName;
        parameters["is_finished"] = (stepIndex == lastStepIndex);
        Phantasm.Track("tutorial_steps", parameters);

    }

    /// <summary>
    /// A reward may carry a bear, gold or both; both rows then share one transaction id. The
    /// quantity is the bear level for bears and the coin count for gold. Only a bear reward updates
    /// lastBearAwardEconID.
    /// </summary>
    void TrackReward(MatchRewardsCard.Reward reward, int reroll = 0)
    {
        string transactionID = Phantasm.GenerateRandomId();
        if (reward.IsBearReward)
        {
            string bearName = SanitiseBearName(reward.Bear);
            TrackEconomyTransaction("match_reward", transactionID, bearName, reward.Level, reroll);
            lastBearAwardEconID = transactionID;
        }
        if (reward.IsGoldReward)
        {
            int coins = reward.Gold;
            TrackEconomyTransaction("match_reward", transactionID, "coins", coins, reroll);
        }
    }

    /// <summary>
    /// Example: "Big Honey Bear" becomes big_honey_bear.
    /// </summary>
    static string SanitiseBearName(string rawBearName)
    {
        return rawBearName.Replace(" ", "_").ToLower();
    }

    /// <summary>
    /// Two rows share one transaction id: one gains a single &lt;name&gt;_wakeup item, and one
    /// records wakeCost as negative coins.
    /// </summary>
    void OnBearManualWake(BearDefinition wokenBearDef, int wakeCost)
    {
        string transactionID = Phantasm.GenerateRandomId();
        string bearName = SanitiseBearName(wokenBearDef.Name);
        TrackEconomyTransaction("bear_wakeup", transactionID, bearName + "_wakeup", 1);
        TrackCoinSpend("bear_wakeup", transactionID, wakeCost);
    }

    /// <summary>
    /// Same two-row pattern as a wake-up: one reroll_reward_&lt;event&gt; item gained and the cost
    /// as negative coins.
    /// </summary>
    void OnRerollRewardPurchased(int cost, AlphaMatchDefinition def)
    {
        string transactionID = Phantasm.GenerateRandomId();
        TrackEconomyTransaction("reroll_reward", transactionID, "reroll_reward_" + def.EventName, 1);
        TrackCoinSpend("reroll_reward", transactionID, cost);
        // bears handled in OnReceivedReward
    }

    /// <summary>
    /// The transaction type is the item enum name in lowercase, with refund appended for refunds;
    /// for example, a refunded Skip gives skiprefund. The cost is recorded as negative coins.
    /// </summary>
    void OnBuyItem(MetaGameService.Purchase purchase)
    {
        string transactionID = Phantasm.GenerateRandomId();
        string refund = purchase.IsRefund ? "refund" : string.Empty;
        string transactionType = purchase.Item.ToString().ToLower() + refund;
        TrackCoinSpend(transactionType, transactionID, purchase.Cost);
    }

    /// <summary>
    /// The uppercased gift code serves as the transaction id for every row of one gift. Coins are
    /// tracked only when positive, each bear with its count, and a positive minimum league index as
    /// gift_chapters.
    /// </summary>
    void OnGiftsReceived(string giftCode, MetaGameService.Gifts gifts)
    { 
        giftCode = giftCode.ToUpper();
        if (gifts.Coins > 0)
        {
            TrackEconomyTransaction("gift", giftCode, "coins", gifts.Coins);
        }
        foreach (KeyValuePair<BearDefinition, int> bearPair in gifts.Bears)
        {
            TrackEconomyTransaction("gift", giftCode, bearPair.Key.Name, bearPair.Value);
        }
        // Assume minimum chapter gifts are infrequent
        if (gifts.MinLeagueIndex > 0)
        {
            TrackMiscEvent("gift_chapters", gifts.MinLeagueIndex);
        }
    }

    /// <summary>
    /// Recorded as negative energy, so a cost of 3 gives -3.
    /// </summary>
    void OnBuyItemWithEnergy(MetaGameService.Purchase energyPurchase)
    {
        string transactionID = Phantasm.GenerateRandomId();
        string energyPurchaseName = energyPurchase.Item.ToString().ToLower();
        string transactionType = energyPurchaseName;
        TrackEconomyTransaction(transactionType, transactionID, "energy", -energyPurchase.Cost);
    }

    /// <summary>
    /// Spending is recorded as a negative gain: 25 coins spent gives quantity_gained -25.
    /// </summary>
    void TrackCoinSpend(string transactionType, string transactionID, int coinsSpent)
    {
        TrackEconomyTransaction(transactionType, transactionID, "coins", - coinsSpent);
    }


    void OnAdStarted(string location)
    {
        TrackVideoAdStart(adManager.CurrentProviderName, location);
    }

    /// <summary>
    /// The embedded provider's class name is shortened to embedded; other provider names pass
    /// through unchanged.
    /// </summary>
    void TrackVideoAdStart(string providerName, string location)
    {
        if (providerName == "EmbeddedAdProvider")
        {
            providerName = "embedded";
        }
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["video_event_type"] = "Start";
        parameters["provider"] = providerName;
        parameters["location"] = location;
        Phantasm.Track("video_events", parameters);
    }

    void OnAdFinished(bool isRewarded, string location)
    {
        TrackVideoAdEnd(isRewarded, adManager.CurrentProviderName, location);
    }

    /// <summary>
    /// A rewarded view by a player who is not an energy player also records one games_remaining
    /// gained under vid_watched. The video event type is Reward or Abort.
    /// </summary>
    void TrackVideoAdEnd(bool isRewarded, string providerName, string location)
    {
        bool awardCoins = !AlphaGame.Instance.energyController.IsEnergyPlayer;
        if (isRewarded && awardCoins)
        {
            string rewardTransactionID = Phantasm.GenerateRandomId();
            TrackEconomyTransaction("vid_watched", rewardTransactionID, "games_remaining", 1);
        }
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["video_event_type"] = isRewarded ? "Reward" : "Abort";
        parameters["provider"] = providerName;
        parameters["location"] = location;
        Phantasm.Track("video_events", parameters);
    }

    /// <summary>
    /// Writes every econ_transactions row. reroll_num is added only when reroll is above 0, and
    /// match params only while a game id is set. Transactions outside a match therefore carry just
    /// id, type, item and quantity.
    /// </summary>
    void TrackEconomyTransaction(string transactionType, string transactionID, string itemName, int quantityGained, int reroll = 0)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        if (reroll > 0)
        {
            parameters["reroll_num"] = reroll;
        }
        parameters["transaction_id"] = transactionID;
        parameters["transaction_type"] = transactionType;
        // No game id if this is a free sku award
        if (!string.IsNullOrEmpty(currentGameID))
        {
            AddMatchParams(ref parameters);
        }
        parameters["item_name"] = itemName;
        parameters["quantity_gained"] = quantityGained;
        Phantasm.Track("econ_transactions", parameters);
    }

    /// <summary>
    /// Needs a live AlphaMatch. Adds score, remaining time for timed matches, board piece counts,
    /// the largest bear area and word stats. Example: bears of 2x2 and 3x1 give largest_bear_area
    /// 4; with no bears it stays 0.
    /// </summary>
    void AddMatchStats(ref Dictionary<string, object> matchParams)
    {
        AlphaMatch match = AlphaMatch.Instance;

        matchParams["score"] = match.CurrentScore;

        if (match.MatchDefinition.IsTimed)
        {
            matchParams["time_remaining"] = match.secondsLeft;
        }

        AlphaBoard board = match.alphaBoard;
        int bearArea = 0;
        matchParams["num_rocks"] = board.AllAlphaRocks.Count;
        matchParams["num_bears"] = board.AllAlphaBears.Count;
        matchParams["num_letters"] = board.AllAlphaLetters.Count;
        for (int i = 0; i < board.AllAlphaBears.Count; i++)
        {
            AlphaTile bear = board.AllAlphaBears[i].GetComponent<AlphaTile>();
            int area = bear.width * bear.height;
            bearArea = Mathf.Max(area, bearArea);
        }
        matchParams["largest_bear_area"] = bearArea;
        matchParams["longest_word"] = match.LongestWord;
        matchParams["num_tiles_explored"] = match.QuantityTilesExplored;
        matchParams["word_list"] = string.Join(",", match.AllSubmittedWords.ToArray());
        matchParams["num_words"] = match.AllSubmittedWords.Count;
        matchParams["active_play_seconds"] = match.GameTimeSinceMatchStart;
    }

    /// <summary>
    /// Match stats and the gold threshold are only added while an AlphaMatch exists. Match params
    /// always come from the current* fields.
    /// </summary>
    void TrackGameEnd(GameEndReason reason, MatchRewardTier rewardTier)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        AddMatchParams(ref parameters);

        if (AlphaMatch.HasInstance)
        {
            AddMatchStats(ref parameters);
            parameters["gold_threshold"] = GetGoldScoreThreshold();
        }

        parameters["end_reason"] = reason.ToString();
        if (reason != GameEndReason.Abort)
        {
            parameters["reward_tier"] = rewardTier.ToString();
        }
        Phantasm.Track("game_ends", parameters);
    }

    /// <summary>
    /// Handles both SaveGame and LoadGame. Each Convert takes the field by reference, so one list
    /// serves both writing and restoring. After a load, the restored events version stays frozen,
    /// and the refresh below reports it.
    /// </summary>
    void OnPersist(IPersistentStore storage)
    {
        // WARNING - do NOT change any of the string keys below - old save game data would be lost
        storage.Convert("phant-gameID", ref currentGameID);
        storage.Convert("phant-eventName", ref currentEventName);
        storage.Convert("phant-unlockDepth", ref currentUnlockDepth);
        storage.Convert("phant-league-name", ref currentLeagueIndex);
        storage.Convert("phant-isMission", ref currentIsMission);
        storage.Convert("phant-eventsVersion", ref currentEventsVersion);
        storage.Convert("phtan-eventType", ref currentEventType);
        storage.Convert("phant-rewardVersion", ref currentRewardVersion);
        storage.Convert("phant-challengeID", ref currentChallengeID);
        OnEventsUpdated(AlphaGame.Instance.remoteConfigFiles.PublicVersion);
    }

    /// <summary>
    /// Reports a resumed match with the restored context fields and live match stats.
    /// </summary>
    void TrackLoadGame()
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        AddMatchParams(ref parameters);
        AddMatchStats(ref parameters);
        Phantasm.Track("game_loads", parameters);
    }

    /// <summary>
    /// Copies the current game context into the payload. The league and reward version are skipped
    /// when negative, and the challenge id when empty.
    /// </summary>
    void AddMatchParams(ref Dictionary<string, object> trackParams)
    {
        trackParams["game_id"] = currentGameID;
        trackParams["mode"] = currentEventName;
        trackParams["ev_type"] = currentEventType;
        trackParams["ev_unlock_depth"] = currentUnlockDepth;
        if (currentLeagueIndex >= 0)
        {
            trackParams["ev_league"] = currentLeagueIndex;
        }
        trackParams["ev_is_mission"] = currentIsMission;
        if (currentRewardVersion >= 0)
        {
            trackParams["ev_reward_version"] = currentRewardVersion;
        }
        if(!string.IsNullOrEmpty(currentChallengeID))
        {
            trackParams["vs_challenge_id"] = currentChallengeID;
        }
    }

    /// <summary>
    /// Tracks the attempt and remembers the item for a later OnStoreError.
    /// </summary>
    void OnPurchaseStarted(string itemID)
    {
        PurchasableVirtualItem item = AlphaGame.Instance.storeAssets.GetItemByItemId(itemID);
        TrackIAPEvent("Attempt", item);
        itemAttemptingPurchase = item;
    }

    /// <summary>
    /// Restores and new purchases are told apart by event type. The no-ads item refreshes no_ads
    /// one frame later. Every other item is recorded as a coin purchase, using the currency pack's
    /// Quantity and the store's transaction id.
    /// </summary>
    void OnPurchaseSuccessful(string productID, string transactionID, bool isRestoring)
    {
        PurchasableVirtualItem item = AlphaGame.Instance.storeAssets.GetItemByItemId(productID);
        string attemptString = isRestoring ? "Restore" : "Transaction";
        TrackIAPEvent(attemptString, item, transactionID);
        if (item.ID == AlphaBearStoreAssets.NO_ADS_ID)
        {
            // After a rename, item.Name is not immediately updated to the new name - defer to the next frame after renaming has occurred
            StartCoroutine(DoNextFrame(SetNoAdsCommonField)); 
        }
        else {
            AlphaBearStoreAssets storeAssets = AlphaGame.Instance.storeAssets;
            AlphaBearStoreAssets.CurrencyPack packValue;
            
            storeAssets.IsCurrencyPack(item.ID, out packValue);
            TrackEconomyTransaction("buy_coins", transactionID, "coins", packValue.Quantity);
        }
        // The purchase has finished, so the remembered item is released.
        itemAttemptingPurchase = null;
    }

    void OnVerificationStarted(string productID, string transactionID)
    {
        PurchasableVirtualItem item = AlphaGame.Instance.storeAssets.GetItemByItemId(productID);
        TrackIAPEvent("VerificationAttempt", item, transactionID);
    }

    void OnPurchaseVerified(string productID, string transactionID, bool isRestoring)
    {
        PurchasableVirtualItem item = AlphaGame.Instance.storeAssets.GetItemByItemId(productID);
        TrackIAPEvent("VerificationSuccess", item, transactionID);
    }

    /// <summary>
    /// An unreachable verification server is reported under its own event type; every other status
    /// becomes VerificationError.
    /// </summary>
    void OnVerificationError(string productID, string transactionID, VerificationStatus status)
    {
        string type = status == VerificationStatus.Unverified_Unreachable ? "VeldeNiaServerError" : "VerificationError";
        PurchasableVirtualItem item = AlphaGame.Instance.storeAssets.GetItemByItemId(productID);
        TrackIAPEvent(type, item, transactionID);
    }

    void OnPurchaseReverifyAbort(string productID, string transactionID)
    {
        PurchasableVirtualItem item = AlphaGame.Instance.storeAssets.GetItemByItemId(productID);
        TrackIAPEvent("ReverificationAbort", item, transactionID);
    }

    void OnMarketPurchaseCancelled(string productID)
    {
        PurchasableVirtualItem item = AlphaGame.Instance.storeAssets.GetItemByItemId(productID);
        TrackIAPEvent("Cancel", item);
        itemAttemptingPurchase = null;
    }

    /// <summary>
    /// Attaches the remembered in-flight item, which may be null, along with the error text.
    /// </summary>
    void OnStoreError(string errorMsg)
    {
        // Note: you are not guaranteed that store errors will have a specific productID
        Dictionary<string, object> parameters = CreateIAPParams("StoreError", itemAttemptingPurchase, null);
        parameters["error_string"] = errorMsg;
        Phantasm.Track("iap_events", parameters);
        itemAttemptingPurchase = null;
    }

    /// <summary>
    /// The cast to string selects the three-argument overload with no transaction id.
    /// </summary>
    void TrackIAPEvent(string type, PurchasableVirtualItem item)
    {
        TrackIAPEvent(type, item, (string)null);
    }

    void TrackIAPEvent(string type, PurchasableVirtualItem item, string transactionID)
    {
        Dictionary<string, object> parameters = CreateIAPParams(type, item, transactionID);
        Phantasm.Track("iap_events", parameters);
    }

    /// <summary>
    /// bonus_reward is the excess over the base coins: total 150 with base 100 gives 50. The time
    /// since the last claim is truncated to whole seconds.
    /// </summary>
    void OnDailyBonus(DailyBonusController.Reward reward)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["time_since_last"] = (int)reward.Since.TotalSeconds;
        parameters["base_reward"] = reward.BaseCoins;
        parameters["bonus_reward"] = reward.TotalCoins - reward.BaseCoins;
        Phantasm.Track("daily_rewards", parameters);
    }

    /// <summary>
    /// Price fields are added only when an item is known. price_cents rounds the market price times
    /// 100, so 0.99 gives 99. price_local_currency divides micros by 10000, so 1990000 gives 199,
    /// and is added only when micros are positive. item_name and product_id both get the item id.
    /// The cast expects a market purchase type and throws InvalidCastException for any other.
    /// </summary>
    Dictionary<string, object> CreateIAPParams(string type, PurchasableVirtualItem item, string transactionID)
    {
        // Note: you are not guaranteed that store errors will have a specific productID
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["iap_event_type"] = type;
        if (item != null)
        {
            MarketItem marketItem = ((PurchaseWithMarket)item.PurchaseType).MarketItem;
            parameters["price_cents"] = Mathf.RoundToInt((float)(marketItem.Price*100));
            if (marketItem.MarketPriceMicros > 0)
            {
                parameters["price_local_currency"] = marketItem.MarketPriceMicros / 10000L;
            }
            parameters["item_name"] = parameters["product_id"] = item.ID;
        }
        if (!string.IsNullOrEmpty(transactionID))
        {
            parameters["store_transaction_id"] = transactionID;
        }
        return parameters;
    }

    /// <summary>
    /// Coroutine that waits one frame (yield return null) and then runs the action.
    /// </summary>
    IEnumerator DoNextFrame(Action todo)
    {
        yield return null;
        todo();
    }

    /// <summary>
    /// Every screen entry, plus the one reported from Start, becomes a screen_openings event.
    /// </summary>
    void OnEnteredScreen(string screenName)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();

        parameters["screen_name"] = screenName;
        Phantasm.Track("screen_openings", parameters);
    }

    /// <summary>
    /// The support request value is sent by its enum name in string_field.
    /// </summary>
    void OnSupportRequest(OptionsMenu.SupportRequest requestGranted)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();

        parameters["event_type"] = "support_requested";
        parameters["string_field"] = requestGranted.ToString();
        Phantasm.Track("miscellaneous_events", parameters);
    }

    /// <summary>
    /// Links a challenger reward claim to the most recent bear reward transaction. The reward and
    /// tier arguments are not sent.
    /// </summary>
    void OnChallengerRewardClaimed(string challengeID, int beatenResponderCount, int responderCount, MatchRewardsCard.Reward reward, MatchRewardTier tier)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["vs_challenge_id"] = challengeID;
        parameters["responders_beaten"] = beatenResponderCount;
        parameters["responders_count"] = responderCount;
        parameters["transaction_id"] = lastBearAwardEconID;
        Phantasm.Track("vs_creator_rewards", parameters);
    }

    /// <summary>
    /// Uses the live game id, or the last completed one once the match has ended, to link that game
    /// to the submitted challenge id.
    /// </summary>
    void OnChallengeSubmitted(string newChallengeID)
    {
        string gameID = string.IsNullOrEmpty(currentGameID) ? lastCompletedGameID : currentGameID;
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["game_id"] = gameID;
        parameters["vs_challenge_id"] = newChallengeID;
        Phantasm.Track("vs_game_links", parameters);
    }

    /// <summary>
    /// Only the Hours component is kept, so half-hour offsets are truncated: +5:30 gives 5.
    /// </summary>
    static int CalculateTimezoneOffset()
    {
        return (DateTime.Now - DateTime.UtcNow).Hours;
    }

    /// <summary>
    /// Detaches itself, so it runs once. It reports how far the client's UTC clock is ahead of the
    /// server time, in whole hours and then in seconds; 2.5 hours ahead gives 2 and 9000, and the
    /// values are negative when behind. The same dictionary is reused for both events.
    /// </summary>
    void FindUTCOffset(DateTime utcServerTime)
    {
        AlphaGame.Instance.internet.OnServerTime -= FindUTCOffset;

        TimeSpan differenceSinceServerRequest = DateTime.UtcNow - utcServerTime;
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["event_type"] = "client_utc_hours_ahead";
        parameters["int_field"] = (int)differenceSinceServerRequest.TotalHours;
        Phantasm.Track("miscellaneous_events", parameters);
        parameters["event_type"] = "client_utc_seconds_ahead";
        parameters["int_field"] = (int)differenceSinceServerRequest.TotalSeconds;
        Phantasm.Track("miscellaneous_events", parameters);
    }

    /// <summary>
    /// The upsell handlers pass their string argument unchanged as string_field; cancellation sends
    /// an empty string.
    /// </summary>
    void OnUpsellShown(string progress)
    {
        TrackMiscEvent("upsell_shown", progress);
    }

    void OnUpsellCancelled()
    {
        TrackMiscEvent("upsell_cancelled", string.Empty);
    }

    void OnUpsellSMSSentError(string phoneNumber)
    {
        TrackMiscEvent("upsell_sms_error", phoneNumber);
    }

    void OnUpsellSMSSentOk(string phoneNumber)
    {
        TrackMiscEvent("upsell_sms_ok", phoneNumber);
    }

    void OnUpsellEmailSentError(string emailTo)
    {
        TrackMiscEvent("upsell_email_error", emailTo);
    }

    void OnUpsellEmailSentOk(string emailTo)
    {
        TrackMiscEvent("upsell_email_ok", emailTo);
    }

    void OnUpsellClickedStore(string storeName)
    {
        TrackMiscEvent("upsell_store_clicked", storeName);
    }

    void OnUpsellLinkClickedNew(string phoneNumber)
    {
        TrackMiscEvent("upsell_clicked_new", phoneNumber);
    }

    void OnUpsellLinkClicked(string phoneNumber)
    {
        TrackMiscEvent("upsell_clicked", phoneNumber);
    }
}
#endregion
