/*
 * Holds the game's handbrake through cancellation tokens until clock and connection checks pass.
 * Awake applies a hold at once, and so do pause and focus changes; Update releases it only after a
 * recent server time, or shows a reconnect dialog. Each server time is saved encrypted in
 * PlayerPrefs and starts a coroutine that compares the device clock with it. An untrusted time
 * that is out of range triggers a second server request. Offline mode checks against the saved
 * time instead. A mismatch shows a blocking quit dialog under a hold that is not released here.
 */
using System;
using System.Collections;
using UnityEngine;

public class AntiTimeScumming : MonoBehaviour {

  /// <summary>
  /// Built in Awake from the serialized dialogTitle string, and used only to encrypt and decrypt
  /// the saved server time.
  /// </summary>
  private EncryptionService encrypter;

  [SerializeField] private string dialogTitle;

  /// <summary>
  /// The reconnect dialog currently shown, or null; lastDialogOfflineState records the connection
  /// status it was built for.
  /// </summary>
  private PopUpDialogRequest activeOfflineRequest;
  private NetConnStatus lastDialogOfflineState;
  /// <summary>
  /// Set once a mismatch is reported and never cleared, so every later test keeps the handbrake on.
  /// </summary>
  private bool isClockScumming;
  /// <summary>
  /// Keeps only one TestForClockScumming coroutine running at a time.
  /// </summary>
  private bool isTestingForClockScumming;

  // extra seconds added to timeout to prevent timeout race condition with continuous connection attempts
  private const double maxSecondsSinceSuccessfulOnlineCheck = 185; // seconds
  private DateTime latestSavedInternetServerTime = DateTime.MinValue;
  /// <summary>
  /// Working timeout, normally 185 seconds; ForceReconnectDialog lowers it and Update restores it
  /// once a check succeeds.
  /// </summary>
  private double currentMaxSecondsSinceSuccessfulOnlineCheck = maxSecondsSinceSuccessfulOnlineCheck;

  /// <summary>
  /// Each token holds a handbrake while it is uncancelled; cancelling and then resetting before
  /// reuse releases the old hold before a new one is applied.
  /// </summary>
  private CancellationToken emergency = new CancellationToken(); // offline/amnesia modes
  private CancellationToken possibleScumming = new CancellationToken();

  /// <summary>
  /// PlayerPrefs key under which the encrypted saved server time is stored.
  /// </summary>
  private static readonly string playerPrefLatestSavedInternetTime = "MusicPositionCache";

  #region debugging

  public void ForceReconnectDialog()
  {
    // Any gap over one second since the last successful check now counts as too long, so the next
    // Update shows the dialog.
    currentMaxSecondsSinceSuccessfulOnlineCheck = 1;
  }

  #endregion

  private void Awake ()
  {
    encrypter = new EncryptionService(dialogTitle);
    // Subscribing in Awake means server times that arrive before Start are still saved and tested.
    SingletonBehaviour<AlphaGame>.Instance.internet.OnServerTime += HandleServerTime;
    // The game stays held from the start until Update confirms a recent online check.
    EnableHandbrake();
  }
	
  private void Start () {
    var internetMonitor = SingletonBehaviour<AlphaGame>.Instance.internet;
    latestSavedInternetServerTime = LatestSavedServerTime;

    // Handles a server time the monitor already has, without waiting for the next OnServerTime
    // event.
    if (internetMonitor.IsLastServerTimeAvailable) {
      HandleServerTime(internetMonitor.LastServerTime);
    }
  }

  private void OnDestroy ()
  {
    // AlphaGame may already be gone during teardown, so the handler is removed only while it
    // exists.
    if (SingletonBehaviour<AlphaGame>.HasInstance) {
      SingletonBehaviour<AlphaGame>.Instance.internet.OnServerTime -= HandleServerTime;
    }
  }

  private void HandleOfflineServerTime ()
  {
    var savedServerDiff = (DateTime.Now - latestSavedInternetServerTime).TotalSeconds;
    // Example: a saved time four days before now gives 345600 seconds, over the 259200-second
    // (three-day) limit, so the reaction runs; a never-saved time (MinValue) does the same.
    var maxSecondsAheadOfServer = 3 * 86400;
    var isTimeScumming = Math.Abs(savedServerDiff) > maxSecondsAheadOfServer ||
                         latestSavedInternetServerTime == DateTime.MinValue;
    if (isTimeScumming) {
      ReactToClockScumming();
    }
  }

  private void HandleServerTime (DateTime latestServerTime)
  {
    // don't overwrite saved time while in an offline match
    if (AlphaGame.CurrentMenuMode == MenuMode.Offline) {
      return;
    }
    // Every server time received outside offline mode is saved so offline mode has a reference,
    // then a test starts unless one is running.
    LatestSavedServerTime = latestServerTime;
    if (!isTestingForClockScumming) {
      StartCoroutine(TestForClockScumming());
    }
  }

  private void EnableHandbrake()
  {
    // Cancelling releases any earlier hold from this token before Reset lets it carry a new one.
    emergency.EnsureCancelled();
    emergency.Reset();
    SingletonBehaviour<AlphaGame>.Instance.ApplyHandbrakeWhile(emergency, "haven't checked timescumming");
  }

  private void OnApplicationPause(bool pauseStatus)
  {
    // After a pause or a focus change the game is held again until Update sees a recent online
    // check.
    EnableHandbrake();
  }

  private void OnApplicationFocus(bool focusStatus)
  {
    EnableHandbrake();
  }

  private void Update ()
  {
    var isTooLongSinceOnline = CalculateIsTooLongSinceLastOnlineCheck();

    // Offline mode never shows the reconnect dialog; the saved-time check runs every frame
    // instead.
    if (AlphaGame.CurrentMenuMode == MenuMode.Offline)
    {
      isTooLongSinceOnline = false;
      HandleOfflineServerTime();
    }

    if (isTooLongSinceOnline) {
      TryShowReconnectingDialog();
    }
    else {
      // Online recently: restore the normal timeout, release the offline hold and close any
      // reconnect dialog.
      currentMaxSecondsSinceSuccessfulOnlineCheck = maxSecondsSinceSuccessfulOnlineCheck;
      emergency.EnsureCancelled();
      if (activeOfflineRequest != null) {
        activeOfflineRequest.Cancel();
        activeOfflineRequest = null;
      }
    }
  }

  private bool CalculateIsTooLongSinceLastOnlineCheck()
  {
    // No server time received yet counts as too long, so a launch without a connection shows the
    // dialog.
    if (!SingletonBehaviour<AlphaGame>.Instance.internet.IsLastServerTimeAvailable) {
      return true;
    }
    float secondsSinceLastSuccessfulCheck = SingletonBehaviour<AlphaGame>.Instance.internet.TimeSinceLastSuccessfulCheck;

    // Example: with the 185-second limit, 190 seconds since the last success returns true.
    return secondsSinceLastSuccessfulCheck > currentMaxSecondsSinceSuccessfulOnlineCheck;
  }

  #region timestamp functions

  private IEnumerator TestForClockScumming()
  {
    if (isTestingForClockScumming) {
      yield break;
    }

    isTestingForClockScumming = true;
    // Releases any hold left by the previous test before this one starts.
    possibleScumming.EnsureCancelled();
    possibleScumming.Reset();

    // After a mismatch, or with no server time to compare, the hold stays under possibleScumming
    // until a later test cancels it.
    if (isClockScumming || !SingletonBehaviour<AlphaGame>.Instance.internet.IsLastServerTimeAvailable) {
      SingletonBehaviour<AlphaGame>.Instance.ApplyHandbrakeWhile(possibleScumming, "possibly timescumming");
      isTestingForClockScumming = false;
      yield break;
    }

    var secondsAheadOfServer = (DateTime.Now - SingletonBehaviour<AlphaGame>.Instance.internet.LastServerTime).TotalSeconds;
    // Example: a device clock 30 hours ahead gives 108000 seconds, over the 93600-second (26-hour)
    // limit.
    var maxSecondsAheadOfServer = 26 * 3600;
    var isNowTimeScumming = Math.Abs(secondsAheadOfServer) > maxSecondsAheadOfServer;
    
    // An out-of-range trusted server time is acted on directly.
    if (isNowTimeScumming && SingletonBehaviour<AlphaGame>.Instance.internet.isServerTimeTrusted) {
      ReactToClockScumming();
    }

    // Only an out-of-range untrusted time goes on to the backup request; in range, or already
    // handled as trusted, the test ends here.
    if (!isNowTimeScumming || SingletonBehaviour<AlphaGame>.Instance.internet.isServerTimeTrusted) {
      isTestingForClockScumming = false;
      yield break;
    }
    // The game is held while the backup request runs.
    SingletonBehaviour<AlphaGame>.Instance.ApplyHandbrakeWhile(possibleScumming, "extended timescumming check");
    var backupTimeCheck = new AlphaClient().RequestServerUTCTime(SingletonBehaviour<AlphaGame>.Instance.internet.CreateRandomSuffix(), (accurateUTC) => {
      // A MinValue result is ignored, so no reaction follows when the backup yields no time.
      if (accurateUTC != DateTime.MinValue) {
        // The backup compares against UTC now, with the same 26-hour limit.
        var backupSecondsAheadOfServer = (DateTime.UtcNow - accurateUTC).TotalSeconds;
        var isBackupNowTimeScumming = Math.Abs(backupSecondsAheadOfServer) > maxSecondsAheadOfServer;
        if (isBackupNowTimeScumming) {
          ReactToClockScumming();
        }
      }
    });
    yield return StartCoroutine(backupTimeCheck);
    // The hold is released once the backup request finishes, whatever its result.
    possibleScumming.EnsureCancelled();

    isTestingForClockScumming = false;
  }

  #endregion

  private void TryShowReconnectingDialog()
  {
    NetConnStatus state = SingletonBehaviour<AlphaGame>.Instance.internet.CurrentConnectionStatus;

    // An open dialog is kept while the connection status is unchanged; a new status replaces it
    // with a fresh dialog showing that status.
    if (activeOfflineRequest != null) {
      if (lastDialogOfflineState == state) {
        return; // only prompt once, until user has chosen
      }
      activeOfflineRequest.Cancel();
    }
    activeOfflineRequest = CreateReconnectionDialogRequest(state);
    lastDialogOfflineState = state;

    // Rearms the offline hold; Update cancels it once a check succeeds again.
    emergency.EnsureCancelled();
    emergency.Reset();
    SingletonBehaviour<AlphaGame>.Instance.ApplyHandbrakeWhile(emergency, "offline");
  }

  private PopUpDialogRequest CreateReconnectionDialogRequest(NetConnStatus connState)
  {
    // The connection status is shown in the text as its integer value.
    var request = new PopUpDialogRequest(
                "reconnecting",
                "Restoring internet connection\n\nLast State:"+(int)connState,
                PopUpPriority.Info)
                  .WithYesLabel("RETRY NOW", PopUpIcon.Check)
                  .WithCallback(RetryInternet)
                  .WithModifiers(PopUpDialog.Modifiers.DoNotCloseOnInput);

    // The offline-mode choice is offered only when the internet monitor allows it.
    if (SingletonBehaviour<AlphaGame>.HasInstance && SingletonBehaviour<AlphaGame>.Instance.internet.IsOfflineModeAllowed) {
        request.WithNoLabel("ENTER OFFLINE MODE\n(your progress is saved)", PopUpIcon.Cross);
    }

    // The request is committed before being returned, and it is later cancelled through the stored
    // reference.
    request.Commit();
    return request;
  }

  private void RetryInternet(bool isRetryNotRestart)
  {
    // The flag is true for the yes choice (RETRY NOW) and false for the offline-mode choice.
    if (isRetryNotRestart) {
      // Just force a retry
      SingletonBehaviour<AlphaGame>.Instance.internet.RequestRetry();
      return;
    }

    // Switch to offline mode
    activeOfflineRequest.Cancel();
    activeOfflineRequest = null;
    SingletonBehaviour<AlphaGame>.Instance.ChangeOfflineModeAndRestart();
  }

  private void ReactToClockScumming ()
  {
    // Reacts only once; later calls return at once.
    if (isClockScumming) {
      return;
    }

    // Display a modal fullscreen anti-cheat alert.
    new PopUpDialogRequest(
      "clockscumm",
      "Clock error has occurred. Please set your device's clock to the correct time, connect to the Internet if you are not already connected, and reload the game.",
      PopUpPriority.Blocker)
        .WithYesLabel("QUIT GAME", PopUpIcon.Check)
        .WithCallback(PlatformSpecifics.ProperQuit)
        .WithModifiers(PopUpDialog.Modifiers.DoNotCloseOnInput | PopUpDialog.Modifiers.ShowUserID)
        .Commit();

    // The fresh token is stored nowhere, so nothing here ever releases this hold.
    SingletonBehaviour<AlphaGame>.Instance.ApplyHandbrakeWhile(new CancellationToken(), "clock error");
    isClockScumming = true;
  }

  private DateTime LatestSavedServerTime
  {
    get {
      // With no saved key the result is MinValue, which the offline check treats as a changed
      // clock.
      if (!PlayerPrefs.HasKey(playerPrefLatestSavedInternetTime)) {
        return DateTime.MinValue;
      }
      var value = PlayerPrefs.GetString(playerPrefLatestSavedInternetTime);
      value = encrypter.Decrypt(value);
      return DateTime.FromBinary (Convert.ToInt64 (value));
    }
    set {
      // Stored as encrypted DateTime.ToBinary text, so the getter rebuilds the same value, Kind
      // included.
      PlayerPrefs.SetString(playerPrefLatestSavedInternetTime, encrypter.Encrypt(value.ToBinary ().ToString()));
    }
  }

}
