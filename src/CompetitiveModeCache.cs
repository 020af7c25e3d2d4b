using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

/// Local interface with the server that caches the user's status as it pertains
/// to Verses challenges, including any active challenge and any responses
/// received for said challenge.
public class CompetitiveModeCache : MonoBehaviour
{
    /// <summary>
    /// The poll interval is in seconds of unscaled time, so pausing or slowing the game does not
    /// delay polling.
    /// </summary>
    [SerializeField]
    private float pollInterval = 60.0f;

    /// The time at which we should poll the server again
    private float nextPollTime = 0.0f;

    private AlphaClient client = new AlphaClient();

    /// <summary>
    /// Callers of RegisterNewChallenge are collected in one multicast delegate. Every waiting
    /// caller gets the first ID that comes back, and all are then dropped.
    /// </summary>
    private System.Action<string> challengeIDListeners;

    /// <summary>
    /// Empty arrays start out in place of null, so readers can enumerate before the first download.
    /// They are read-only.
    /// </summary>
    private IList<string> startedChallengesHistory = new string[0];
    private IList<string> respondedChallengesHistory = new string[0];

    private IList<string> cachedSummaryChallengeIDs = new List<string>();
    private IDictionary <string, System.Action<string, AlphaClient.ChallengeSummary>> summaryListeners = 
            new Dictionary<string, System.Action<string, AlphaClient.ChallengeSummary>> ();
    private IDictionary <string, AlphaClient.ChallengeSummary> cachedSummaries =
        new Dictionary<string, AlphaClient.ChallengeSummary>();
    
    /// If true, next frame will trigger a cache refresh for all our known summaries.
    private bool isSummaryListDirty = false;

    /// True if we're currently requesting the recent history of end-user responses
    /// from the server.
    private bool isRequestingNewData = false;

    /// The current top user's challenge as it relates to you. May be the same as the event instance
    /// if such a user exists; otherwise, it will be the event on the server that you have yet to play.
    /// null if the event is inactive and will not become active; otherwise, use IsActive to determine
    /// current validity.
    public AlphaClient.CompetitiveModeData ActiveChallenge
    {
        get; private set;
    }

    /// True if ActiveChallenge is valid.
    public bool HasActiveChallenge
    {
        get {
            return ActiveChallenge != null && ActiveChallenge.IsActive;
        }
    }

    /// Whether or not we're running with placeholder data.
    public bool IsPlaceholderChallenge
    {
        get {
            return ActiveChallenge != null && ActiveChallenge.IsPlaceholder;
        }
    }

    /// When the cache is first started it isn't yet loaded; this flag lets us know that
    /// we shouldn't make any judgements about new data when we receive it (because it's
    /// better than no data) as well as not generically respond to menu mode changes.
    public bool IsBeforeFirstResponse
    {
        get; private set;
    }

    /// Called whenever competitive mode data is received from the server.
    public event Action<AlphaClient.CompetitiveModeData> ModeDataUpdated;

    /// Called with a newly started competitive challenge for the local user.
    /// This will not fire unnecessarily -- only when the last known competitive
    /// challenge is different from the current one.
    public event Action<AlphaClient.CompetitiveModeData> ActiveChallengeUpdated;

    /// Called when our known history of user-submitted competitive
    /// responses is changed.
    public event Action RecentChallengesUpdated;

    /// Registers a new challenge attempt instance with the "server". The
    /// callback given here will be called back when the server has responded
    /// and generated a Branch link for the new instance.
    /// <param name="score">Player's score</param>
    /// <param name="eventID">The event which they played.</param>
    /// <param name="challengePosted">Called with the new challenge ID.</param>
    public void RegisterNewChallenge(int score, string eventID, int seed, System.Action<string> challengePosted)
    {
        // With no live challenge, a placeholder takes its place at once, and the reward flag is
        // carried over so the badge does not drop while the server answers.
        if (! HasActiveChallenge)
        {
            bool isRewardAvailable = ActiveChallenge != null &&
                ActiveChallenge.IsRewardAvailable;
            ActiveChallenge = new AlphaClient.CompetitiveModeData
            {
                ChallengeID = AlphaClient.CompetitiveModeData.PlaceholderID,
                EndTimeUTC = DateTime.MaxValue,
                IsRewardAvailable = isRewardAvailable,
            };

            if (ActiveChallengeUpdated != null)
            {
                ActiveChallengeUpdated(ActiveChallenge);
            }
        }

        challengeIDListeners += challengePosted;
        IEnumerator requestor = client.RecordNewCompetitiveChallengeInstance(
            score, eventID, seed, OnChallengePosted);
        StartCoroutine(requestor);
    }

    /// <summary>
    /// Registers a response to a challenge; simply records that a user played
    /// and the given score.
    /// </summary>
    /// <param name="challengeID">The challenge instance ID they played.</param>
    /// <param name="score">The new score of the user who played.</param>
    public void RegisterChallengeResponse(string challengeID, int score)
    {
        IEnumerator requestor = client.RecordCompetitiveResponse(challengeID, score);
        StartCoroutine(requestor);
    }

    /// <summary>
    /// Requests that the server refresh the competitive challenge, if any is registered
    /// with your account.
    /// </summary>
    public void RefreshNow()
    {
        // The next poll is pushed back one full interval even when offline, so without a
        // connection polling is tried again only after the interval.
        nextPollTime = Time.unscaledTime + pollInterval;
        if (SingletonBehaviour<AlphaGame>.Instance.internet.IsConnected)
        {
            StartCoroutine(client.RequestCompetitiveModeData(OnActiveChallengeFound));
        }
    }

    /// <summary>
    /// Requests that the server refresh the competitive challenge on the next ping, ignoring
    /// the usual refresh interval.
    /// </summary>
    public void RefreshSoon()
    {
        // One second into the past, so the very next ping finds the poll time already passed.
        nextPollTime = Time.unscaledTime - 1.0f;
    }

    /// <summary>
    /// The list of competitive challenge IDs that the user has started
    /// recently which have not received responses. The server
    /// will only update this per RequestRecentData().
    /// </summary>
    public IList<string> RecentStartedChallenges
    {
        get {
            return startedChallengesHistory;
        }
    }

    /// <summary>
    /// The list of competitive challenge IDs to which the user has responded
    /// recently. The server will only update this per RequestRecentData().
    /// </summary>
    public IList<string> RecentChallengeResponses
    {
        get {
            return respondedChallengesHistory;
        }
    }

    /// <summary>
    /// Requests a refresh of RecentStartedChallenges and RecentChallengeResponses,
    /// unless one is already in progress.
    /// </summary>
    public void RequestRecentData()
    {
        if (! isRequestingNewData) {
            StartCoroutine(
                client.RequestCompetitiveRecentMatches(OnRecentDataDownload));
            // The flag is set after starting the coroutine. If the request completed at once, its
            // callback would clear the flag before this line sets it again, blocking every later
            // request.
            isRequestingNewData = true;
        }
    }

    /// <summary>
    /// Queues an onSummary callback to be invoked when the given challengeIDToFind's summary becomes
    /// known. Because summaries are a shared resource, any such event handler will be called on all
    /// listeners.
    /// </summary>
    /// <param name="challengeIDToFind">The queried challenge ID.</param>
    public void GetSummaryForChallenge (string challengeIDToFind, System.Action<string, AlphaClient.ChallengeSummary> onSummary)
    {
        if (! summaryListeners.ContainsKey(challengeIDToFind)) {
            // A null delegate may be stored here. Adding to it with += still works.
            summaryListeners[challengeIDToFind] = onSummary;
        } else {
            summaryListeners[challengeIDToFind] += onSummary;
        }

        if (cachedSummaries.ContainsKey(challengeIDToFind)) {
            // A known summary is delivered at once, and the listener also stays registered for
            // later updates.
            onSummary(challengeIDToFind, cachedSummaries[challengeIDToFind]);
        } else {
            if (! cachedSummaryChallengeIDs.Contains(challengeIDToFind)) {
                cachedSummaryChallengeIDs.Add(challengeIDToFind);
            }
            // Requests are grouped into one server call on the next Update, however many IDs were
            // asked for in the same frame.
            isSummaryListDirty = true; // main update loop will finish
        }
    }

    /// <summary>
    /// Like GetSummaryForChallenge, but removes listeners.
    /// </summary>
    /// <param name="challengeIDToFind">Pattern for key.</param>
    /// <param name="onSummary">The callback for this listener.</param>
    public void UnregisterSummaryListener(string challengeIDToFind, System.Action<string, AlphaClient.ChallengeSummary> onSummary)
    {
        if (summaryListeners.ContainsKey(challengeIDToFind)) {
            // The key stays in place even when the last listener is removed; it then holds a null
            // delegate, which OnSummariesUpdated skips.
            summaryListeners[challengeIDToFind] -= onSummary;
        }
    }

    /// <summary>
    /// Marks a competitive summary that the game knows is stale as it has just been
    /// rewarded.
    /// </summary>
    /// <param name="challengeIDToReward">ID of a competitive challenge known to be rewarded</param>
    public void MarkSummaryRewarded(string challengeIDToReward)
    {
        // Throws if the summary was never cached. The value is read, changed and written back,
        // which also covers the case where ChallengeSummary is a struct.
        AlphaClient.ChallengeSummary newSummary = cachedSummaries[challengeIDToReward];
        newSummary.IsRewardAvailable = false;
        cachedSummaries[challengeIDToReward] = newSummary;
        RefreshNow();
    }

    // -------------------------------------------------------------------------
    // private methods below

    private void Awake()
    {
        // Marked before the first refresh, so the first response always counts as a change.
        IsBeforeFirstResponse = true;
        // Awake reads AlphaGame.Instance, so AlphaGame has to exist before this component wakes.
        SingletonBehaviour<AlphaGame>.Instance.internet.StartPing += OnPing;
        RefreshNow();
    }

    private void OnDestroy()
    {
        if (AlphaGame.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.internet.StartPing -= OnPing;
        }
    }

    private void OnPing()
    {
        // Pings drive polling. With no pings, nothing refreshes apart from explicit calls.
        if (nextPollTime < Time.unscaledTime)
        {
            RefreshNow();
            RefreshSummaries();
        }
    }

    private void Update()
    {
        // event end
        bool isEventOccurring = HasActiveChallenge && ! IsPlaceholderChallenge;
        // Compares against the system's UTC clock, so changing the device clock can end the event
        // early or late.
        bool isEventOver = isEventOccurring && ActiveChallenge.EndTimeUTC < DateTime.UtcNow;
        if (isEventOver)
        {
            // The reward flag is kept when the challenge ends, so an unclaimed reward stays
            // visible until the server says otherwise.
            ActiveChallenge = new AlphaClient.CompetitiveModeData
            {
                ChallengeID = null,
                IsRewardAvailable = ActiveChallenge.IsRewardAvailable,
            };
            RefreshNow();
            RequestRecentData();
            if (ActiveChallengeUpdated != null)
            {
                ActiveChallengeUpdated(ActiveChallenge);
            }
        }

        if (isSummaryListDirty)
        {
            RefreshSummaries();
            isSummaryListDirty = false;
        }
    }

    private void RefreshSummaries()
    {
        if (cachedSummaryChallengeIDs.Count > 0 && SingletonBehaviour<AlphaGame>.Instance.internet.IsConnected)
        {
            // The client fills cachedSummaries directly, and every summary that has been asked for
            // is requested again on each refresh.
            StartCoroutine(client.GetCompetitiveChallengeSummaries(cachedSummaryChallengeIDs,
                                                        cachedSummaries, OnSummariesUpdated));
        }
    }

    private void OnSummariesUpdated ()
    {
        // Every cached summary is sent to its listeners again, even ones that did not change.
        foreach (KeyValuePair<string, AlphaClient.ChallengeSummary> item in cachedSummaries)
        {
            string challengeID = item.Key;
            if (summaryListeners.ContainsKey(challengeID)) {
                System.Action<string, AlphaClient.ChallengeSummary> perChallengeListeners = summaryListeners[challengeID];
                if (perChallengeListeners != null) {
                    perChallengeListeners(challengeID, item.Value);
                }
            }
        }
    }

    private void OnActiveChallengeFound(AlphaClient.CompetitiveModeData newChallenge)
    {
        // The first response always counts as a change. After that, only null to non-null,
        // non-null to null, or a different ID fire ActiveChallengeUpdated.
        bool newIsDifferent = IsBeforeFirstResponse ||
            ActiveChallenge == null && newChallenge != null ||
                newChallenge == null && ActiveChallenge != null ||
                newChallenge != null && ActiveChallenge != null &&
                newChallenge.ChallengeID != ActiveChallenge.ChallengeID;

        IsBeforeFirstResponse = false;
        ActiveChallenge = newChallenge;

        if (newIsDifferent && ActiveChallengeUpdated != null)
        {
            ActiveChallengeUpdated(newChallenge);
        }

        if (ModeDataUpdated != null)
        {
            // Fires on every response, even when nothing changed, so views such as the reward
            // badge stay in step.
            ModeDataUpdated(newChallenge);
        }
    }

    private void OnChallengePosted(string newChallengeID)
    {
        if (challengeIDListeners != null)
        {
            challengeIDListeners(newChallengeID);
            // Cleared after the call so each caller hears only once. A caller that registers
            // during the call is dropped as well.
            challengeIDListeners = null;
        }

        RefreshNow();
    }

    private void OnRecentDataDownload(IList<string> startedChallenges,
                                      IList<string> responses)
    {
        // this should always be called by us, but might as well
        isRequestingNewData = false;
        // A null list means the download failed. The previous history is kept.
        if (startedChallenges == null)
        {
            // bad data or couldn't download
            return;
        }

        startedChallengesHistory = startedChallenges;
        respondedChallengesHistory = responses;
        if (RecentChallengesUpdated != null)
        {
            RecentChallengesUpdated();
        }
    }
}
