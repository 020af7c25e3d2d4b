/*
 * Polls connectivity from a coroutine started in OnEnable. Each round waits until nextTestTime,
 * requests one of the platform ping URLs with a random query suffix that bypasses caches, and
 * sorts the reply into a NetConnStatus. A status change raises GoneOnline or GoneOffline, and a
 * successful ping also records the server time, read from the reply's Date header or fetched by a
 * separate server-time request. A failing URL rotates to the next one, with the index kept in
 * PlayerPrefs across runs. RequestRetry, RequestHightenedChecksWhile and pause or focus changes
 * alter the shared nextTestTime and isRequestStillValid fields that the coroutine reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This component on the scene provides a simple interface to determine
/// whether the user is connected to the internet. Whenever it waits to re-check
/// that fact, it does internally, and it has the ability to be told when that
/// has occured. It has a single instance which saves it having to ping the network
/// so often when multiple objects want to know the network status.
/// </summary>
public class InternetConnectionMonitor : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key holding 1 or 0; while it is absent, offline mode counts as not allowed.
    /// </summary>
    private static readonly string playerPrefOfflineModeAllowed = "OfflineModeAllowed";

    public event Action GoneOffline;
    public event Action GoneOnline;
    public event Action StartPing;
    public event Action PingDone;
    public event Action<DateTime> OnServerTime;

    [SerializeField]
    private float timeout = 10f;
    [SerializeField]
    private float testInterval = 0;
    [SerializeField]
    private float hightenedTestInterval = 0;
    [SerializeField]
    private float initDelaySeconds = 1f;

    /// <summary>
    /// The status last passed through the setter, kept so that online and offline events fire only
    /// when the status changes.
    /// </summary>
    private NetConnStatus lastConnState = NetConnStatus.None_Unknown;

    [SerializeField]
    private bool debugForceOffline = true;
    [SerializeField]
    private bool debugPretendOnline = false;

    private NetConnStatus currentStatus;

    /// <summary>
    /// While any request on it is active, pings run at hightenedTestInterval.
    /// </summary>
    private RefCounter isHightened = new RefCounter();

    /// <summary>
    /// The coroutine re-reads this every frame while waiting, so a change from outside moves the
    /// next ping without restarting the loop.
    /// </summary>
    private float nextTestTime;

    public bool IsConnected
    {
        get { return CurrentConnectionStatus == NetConnStatus.OK; }
    }

    public NetConnStatus CurrentConnectionStatus
    {
        // A NotReachable platform report overrides the cached ping result, but it is not stored.
        get
        {
            // We deliberately use the slow immediate value rather than a cached one so that we don't mislead ourselves.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                return NetConnStatus.None_Unreachable;
            }
            return currentStatus;
        }
        private set
        {
            currentStatus = value;

            // Writing the same status again raises no event.
            if (currentStatus != lastConnState)
            {
                if (currentStatus == NetConnStatus.OK)
                {
                    if (GoneOnline != null)
                    {
                        GoneOnline();
                    }
                }
                else
                {
                    if (GoneOffline != null)
                    {
                        GoneOffline();
                    }
                }
            }
            lastConnState = currentStatus;
        }
    }

    public void AssumeOffline()
    {
        // This bypasses the setter, so it raises no event and leaves lastConnState as it was; a
        // later ping that returns the previous status raises nothing either.
        currentStatus = NetConnStatus.None_Unknown;
    }

    public bool IsOfflineModeAllowed
    {
        get
        {
            if (!PlayerPrefs.HasKey(playerPrefOfflineModeAllowed))
            {
                return false;
            }

            return PlayerPrefs.GetInt(playerPrefOfflineModeAllowed) == 1;
        }

        set
        {
            PlayerPrefs.SetInt(playerPrefOfflineModeAllowed, value ? 1 : 0);
        }
    }

    /// <summary>
    /// Static, so all instances share it.
    /// </summary>
    private static DateTime s_lastServerTime = DateTime.MinValue;

    public DateTime LastServerTime
    {
        get
        {
            return s_lastServerTime;
        }
        private set
        {
            s_lastServerTime = value;
            // double.MinValue marks an unset offset, so only the first server time ever seen sets
            // it. For example, a device clock at 12:00:30 and a server time of 12:00:00 give 30.
            if(s_secondsAheadOfServer == double.MinValue)
            {
                s_secondsAheadOfServer = (DateTime.Now - value).TotalSeconds;
            }
            if(OnServerTime != null)
            {
                OnServerTime(value);
            }
        }
    }

    public float TimeSinceLastSuccessfulCheck
    {
        get
        {
            // Counts from Awake until the first successful ping.
            return Time.realtimeSinceStartup - lastSuccessfulCheckTime;
        }
    }

    private float lastSuccessfulCheckTime;

    private static double s_secondsAheadOfServer = double.MinValue;

    public double InitialSecondsAheadOfServer
    {
        get
        {
            return s_secondsAheadOfServer;
        }
    }

    public bool isServerTimeTrusted { get; private set; }

    public bool IsLastServerTimeAvailable
    {
        get
        {
            // DateTime.MinValue means no server time has been recorded yet.
            return LastServerTime != DateTime.MinValue;
        }
    }

    public void RequestHightenedChecksWhile(CancellationToken cancelHightened)
    {
        // Entering heightened mode moves the target to -1, so the current wait ends on the next
        // frame and a ping runs at once.
        if(!isHightened.IsRequested)
        {
            nextTestTime = -1;
        }
        isHightened.RequestService(cancelHightened);
    }

    public void RequestRetry()
    {
        // If the coroutine is in a timeout wait, this has no effect, because the loop overwrites
        // nextTestTime when its next round begins.
        nextTestTime = Time.unscaledTime + initDelaySeconds;
    }

    /// <summary>
    /// Cleared on pause or focus changes so that the result of a ping in flight across one is
    /// discarded; it is set again before each new ping.
    /// </summary>
    private bool isRequestStillValid = true;

    private AlphaClient client = new AlphaClient();

    public int NextTestURLIndex
    {
        get
        {
            // The modulo keeps a stored index in range if the URL list has shrunk, so a stored 5
            // with 3 URLs gives 2.
            return PlayerPrefs.GetInt(s_nextURLKey, 0) % PlatformSpecifics.PingURLS.Length;
        }

        private set
        {
            PlayerPrefs.SetInt(s_nextURLKey, value);
        }
    }

    private System.Random rng;
    private static readonly string s_suffixChars = "~_-abcdefghijklmnopqrstuvwxyz0123456789";

    private static char[] s_suffixBuffer = new char[32];

    /// <summary>
    /// Seeds the generator once, from the clock ticks masked to 16 bits and, when the game exists,
    /// the user ID hash. Each call returns 32 characters drawn from the 39-character set.
    /// </summary>
    public string CreateRandomSuffix()
    {
        if (rng == null)
        {
            int xrSource = 17;
            xrSource = (xrSource * 31 + (int)System.DateTime.Now.Ticks) & 0xffff;
            if (AlphaGame.HasInstance)
            {
                xrSource = xrSource * 31 + AlphaGame.Instance.Info.UserID.GetHashCode();
            }

            rng = new System.Random(xrSource);
        }

        for (int ii = 0; ii < s_suffixBuffer.Length; ++ii)
        {
            s_suffixBuffer[ii] = s_suffixChars[rng.Next(s_suffixChars.Length)];
        }

        // The string constructor copies the buffer, so reusing the static buffer on later calls
        // does not change strings already returned.
        string s = new string(s_suffixBuffer);

        return s;
    }

    private static readonly Dictionary<string, string> s_cachebustingHeader = new Dictionary<string, string>()
    {
        {"Cache-Control", "no-cache"}
    };

    private static readonly string s_nextURLKey = "internet_last_successful_url";

    private void Awake()
    {
        lastSuccessfulCheckTime = Time.realtimeSinceStartup;
    }

    private void OnEnable()
    {
        // The status is assumed to be OK before the first ping. Because lastConnState starts as
        // None_Unknown, the first ping result always passes as a change and raises an event.
        currentStatus = NetConnStatus.OK;
        StartCoroutine(MonitorNetwork());
    }

    private void OnApplicationPause(bool pauseStatus)
    {
        isRequestStillValid = false;
        RequestRetry();
    }

    private void OnApplicationFocus(bool focusStatus)
    {
        isRequestStillValid = false;
        RequestRetry();
    }

    private IEnumerator MonitorNetwork()
    {
        // The first ping waits only initDelaySeconds.
        float nextTestInterval = initDelaySeconds;

        while (true)
        {
            nextTestTime = Time.unscaledTime + nextTestInterval;

            while (Time.unscaledTime < nextTestTime)
            {
                yield return null;
            }

            isRequestStillValid = true;

            string baseURL = PlatformSpecifics.PingURLS[NextTestURLIndex];

            string cachelessURL = string.Format("{0}?rhcptngosx={1}", baseURL, CreateRandomSuffix());

            WWW netRequest;
            // On limited networking the request is sent without the no-cache header, and the query
            // suffix alone bypasses caches.
            if (PlatformSpecifics.HasLimitedNetworking())
            {
                netRequest = new WWW(cachelessURL);
            }
            else
            {
                netRequest = new WWW(cachelessURL, null, s_cachebustingHeader);
            }

            if (StartPing != null)
            {
                StartPing();
            }

            // If the request is still unfinished when this time is reached, FindStatusFromResponse
            // reports RequestTimeout.
            var timeoutTime = Time.unscaledTime + timeout;
            while (Time.unscaledTime < timeoutTime && !netRequest.isDone)
            {
                yield return null;
            }

            if (isRequestStillValid)
            {
                var pingState = FindStatusFromResponse(netRequest);

                // A URL that succeeds is kept; a failing one advances with wraparound, so with 3
                // URLs, index 2 goes to 0.
                NextTestURLIndex = (pingState == NetConnStatus.OK) ?
                    NextTestURLIndex :
                    (NextTestURLIndex + 1) % PlatformSpecifics.PingURLS.Length;

                CurrentConnectionStatus = pingState;

                if (PingDone != null)
                {
                    PingDone();
                }

                if (IsConnected)
                {
                    lastSuccessfulCheckTime = Time.realtimeSinceStartup;
                    // A Date header gives a server time that is only marked untrusted; otherwise
                    // the round waits for an accurate server UTC time before continuing.
                    if (!PlatformSpecifics.HasLimitedNetworking() && netRequest.responseHeaders.ContainsKey("DATE"))
                    {
                        string dateStr = netRequest.responseHeaders["DATE"];
                        isServerTimeTrusted = false;
                        LastServerTime = System.DateTime.Parse(dateStr);
                    }
                    else
                    {
                        var serverTimeRequest = client.RequestServerUTCTime(
                            CreateRandomSuffix(),
                            OnAccurateServerTime);
                        yield return StartCoroutine(serverTimeRequest);
                    }
                }
                else
                {
                    Debug.LogWarning("in conn state " + CurrentConnectionStatus + " with error " + netRequest.error + " on url " + baseURL);
                }
            }

            // Heightened polling applies while it is requested and also whenever the connection is
            // down.
            bool isHightenedIntervalUsed = isHightened.IsRequested || !IsConnected;
            nextTestInterval = isHightenedIntervalUsed ? hightenedTestInterval : testInterval;
        }
    }

    void OnAccurateServerTime(System.DateTime accurateUTC)
    {
        // DateTime.MinValue signals that the request failed, and the previous server time is kept.
        bool accurateFailed = accurateUTC == System.DateTime.MinValue;
        if(accurateFailed)
        {
            return;
        }
        isServerTimeTrusted = true;
        LastServerTime = accurateUTC;
    }

    private NetConnStatus FindStatusFromResponse(WWW response)
    {
        // An unfinished request maps to RequestTimeout and an error maps to WWWFailure. A finished
        // request with no error maps to OK only when its body is empty; a non-empty body gives
        // CouldntGetTimestamp.
        return response.isDone ? (string.IsNullOrEmpty(response.error) ?
                (string.IsNullOrEmpty(response.text) ? NetConnStatus.OK : NetConnStatus.CouldntGetTimestamp) :
                NetConnStatus.WWWFailure) : NetConnStatus.RequestTimeout;
    }
}
