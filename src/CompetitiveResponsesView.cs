/*
 * Shows a competitive challenge's responses and leaderboard and switches between them with a
 * toggle. Each side has its own DataState. A side is fetched when it is shown while Invalid, or on
 * each network ping while the menu is visible, throttled by a refresh interval. Responses fill a
 * growing pool of summary rows with load-more paging, and the leaderboard fills six fixed entries:
 * three leaders and three around the player. GetPerformance queues callbacks until both sides are
 * Populated, then reports responders beaten, total responders and whether the player is above the
 * median.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

class CompetitiveResponsesView : MonoBehaviour
{
    [SerializeField] Text challengeTitleLabel;
    [SerializeField] CountdownView countdown;
    [SerializeField] Text challengerLabel;
    [SerializeField] Text scoreLabel;

    [SerializeField] Transform responsesContainer;
    [SerializeField] GameObject responseViewPrefab;
    [SerializeField] GameObject noResponsesObject;

    /// <summary>
    /// Six entries are expected: slots 0 to 2 for the top three, and 3 to 5 for the player's
    /// neighbours.
    /// </summary>
    [SerializeField] CompetitiveResponseSummaryView[] leaderboardEntries;

    [SerializeField] GameObject responsesRoot;
    [SerializeField] GameObject leaderboardsRoot;

    [SerializeField] Toggle isResponsesToggle;
    [SerializeField] GameObject leaderboardSeparator;
    [SerializeField] GameObject loadMoreButtonRoot;

    /// <summary>
    /// Minimum number of seconds between automatic refreshes.
    /// </summary>
    [SerializeField] float secondsRefreshInterval = 60;

    [SerializeField] Text leaderboardTotal;

    AlphaClient client = new AlphaClient();
    /// <summary>
    /// Time.unscaledTime before which AttemptChallengeDataRefresh does nothing. Setting
    /// float.MinValue lets the next attempt through.
    /// </summary>
    float nextRefreshTime;

    string viewingChallengeID;

    AlphaClient.CompetitiveChallengeInstance cachedInstance;
    /// <summary>
    /// Pool of response rows created on demand. Reset hides them rather than destroying them.
    /// </summary>
    IList<CompetitiveResponseSummaryView> responseViews = new List<CompetitiveResponseSummaryView>();

    DataState responsesState;
    DataState leaderboardsState;

    public event Action<AlphaClient.CompetitiveChallengeInstance> ChallengeUpdated;

    /// <summary>
    /// Setting the same ID keeps the cached data. A new ID clears both views and marks both sides
    /// Invalid.
    /// </summary>
    public void SetChallengeIDToView(string challengeIDToView)
    {
        if (viewingChallengeID != challengeIDToView)
        {
            viewingChallengeID = challengeIDToView;
            Reset();
        }
    }

    public AGenericMenu Menu { get; private set; }

    public delegate void MetricsProcessor(int respondersBeaten, int totalResponders, bool isAboveGlobalMedian);

    enum DataState
    {
        Invalid,
        Requested,
        Populated
    }

    void Awake()
    {
        Menu = GetComponent<AGenericMenu>();

        Menu.Appeared += OnAppeared;
        Menu.Hiding += OnHide;

        // Deactivated so it stays hidden. Clones are activated explicitly in
        // GetResponseViewInSlot.
        responseViewPrefab.SetActive(false);

        isResponsesToggle.onValueChanged.AddListener(OnViewToggle);
    }

    void Start()
    {
        Reset();
    }

    void Reset()
    {
        for (int i = 0; i < leaderboardEntries.Length; ++i)
        {
            leaderboardEntries[i].gameObject.SetActive(false);
        }

        for (int i = 0; i < responseViews.Count; ++i)
        {
            responseViews[i].gameObject.SetActive(false);
        }

        leaderboardSeparator.gameObject.SetActive(false);

        responsesState = leaderboardsState = DataState.Invalid;
        // Listeners learn that the challenge is cleared through a null argument.
        if (ChallengeUpdated != null)
            ChallengeUpdated(null);

        challengeTitleLabel.text = "CHALLENGE #" + viewingChallengeID;
        challengerLabel.text = "LOADING...";
        scoreLabel.text = string.Empty;

        leaderboardTotal.gameObject.SetActive(false);
    }

    void OnEnable()
    {
        // Disabling the object stops its coroutines, so a request still in flight would never
        // complete. Its state goes back to Invalid so it can be requested again.
        if (leaderboardsState == DataState.Requested) 
            leaderboardsState = DataState.Invalid;

        if (responsesState == DataState.Requested)
            responsesState = DataState.Invalid;

        UpdateToggle();
    }

    void OnDestroy()
    {
        isResponsesToggle.onValueChanged.RemoveListener(OnViewToggle);

        Menu.Appeared -= OnAppeared;
        Menu.Hiding -= OnHide;

        if (AlphaGame.HasInstance)
            AlphaGame.Instance.internet.StartPing -= AttemptChallengeDataRefresh;
    }

    bool IsResponsesVisible { get { return isResponsesToggle.isOn; } }

    void OnViewToggle(bool isResponsesVisible)
    {
        UpdateToggle();
    }

    void UpdateToggle()
    {
        responsesRoot.SetActive(IsResponsesVisible);
        leaderboardsRoot.SetActive(!IsResponsesVisible);

        var hasView = !string.IsNullOrEmpty(viewingChallengeID);
        if (hasView)
        {
            // Only the visible side is fetched. For example, switching to an Invalid leaderboard
            // clears the throttle and refreshes at once if the menu is visible.
            bool shouldAttemptRefresh = (IsResponsesVisible && responsesState == DataState.Invalid)
                         || (!IsResponsesVisible && leaderboardsState == DataState.Invalid);

            if (shouldAttemptRefresh)
            {
                nextRefreshTime = float.MinValue;
                if (Menu.IsVisible)
                    AttemptChallengeDataRefresh();
            }
        }
    }

    void OnAppeared()
    {
        // Subscribed only while shown; OnHide and OnDestroy unsubscribe.
        AlphaGame.Instance.internet.StartPing += AttemptChallengeDataRefresh;
        AttemptChallengeDataRefresh();
    }

    void OnHide()
    {
        AlphaGame.Instance.internet.StartPing -= AttemptChallengeDataRefresh;
        // The next showing starts on the responses side, and pending metric callbacks are dropped.
        isResponsesToggle.isOn = true;
        metricCallbacks = null;
    }

    void AttemptChallengeDataRefresh()
    {
        // No need to over-poll
        if (Time.unscaledTime >= nextRefreshTime)
            RefreshChallengeData();
    }

    void RefreshChallengeData()
    {
        if (IsResponsesVisible)
        {
            RefreshResponsesData();
        }
        else
        {
            RefreshLeaderboardData();
        }

        // With the default of 60, a refresh at t=100 blocks automatic refreshes until t=160.
        nextRefreshTime = Time.unscaledTime + secondsRefreshInterval;
    }

    void RefreshResponsesData()
    {
        var responseRequest = client.RequestCompetitiveChallengeDetails(viewingChallengeID, OnChallengeData);
        StartCoroutine(responseRequest);

        // Stays Requested until OnChallengeData marks it Populated.
        responsesState = DataState.Requested;
    }

    void RefreshLeaderboardData()
    {
        var leaderboardRequest = client.RequestCompetitiveLeaderboards(viewingChallengeID, OnLeaderboardData);
        StartCoroutine(leaderboardRequest);

        leaderboardsState = DataState.Requested;
    }

    void OnLeaderboardData(AlphaClient.CompetitiveLeaderboard leaderboardData)
    {
        leaderboardsState = DataState.Populated;

        // Set top 3 leaders in first 3 text fields
        var topBounded = Mathf.Min(leaderboardData.Leaders.Length, 3);
        for (int i = 0; i < topBounded; ++i)
        {
            var leaderboardEntryView = leaderboardEntries[i];
            var leaderboardEntry = leaderboardData.Leaders[i];

            // PlayerRank is compared with the zero-based leader index.
            var nickname = leaderboardData.PlayerRank == i ? "YOU" : leaderboardEntry.PlayerNick;
            leaderboardEntryView.Set(i, nickname, leaderboardEntry.Score);

            leaderboardEntryView.gameObject.SetActive(true);
        }

        // disable the remaining leader slots
        for (int i = topBounded; i < 3; ++i)
        {
            leaderboardEntries[i].gameObject.SetActive(false);
        }

        // Set player neighbour views in second 3 slots
        var neighbourCount = leaderboardData.PlayerNeighbours.Length;

        // If the player is in the leaderboard, ensure we don't fill all 3 neighbour spots
        var maxNeighbourViews = leaderboardData.PlayerRank <= 3
            ? Mathf.Max(0, neighbourCount - (4 - leaderboardData.PlayerRank))
            : neighbourCount;

        // ensure we don't overflow the view array
        maxNeighbourViews = Mathf.Min(3, maxNeighbourViews);
        // Rows come from the end of the neighbour list. For example, rank 10 with 5 neighbours
        // caps at 3 rows and skips 2, so it shows neighbours 2 to 4.
        var skipedNeighbors = leaderboardData.PlayerNeighbours.Length - maxNeighbourViews;
        
        for (int i = 0; i < maxNeighbourViews; ++i)
        {
            var leaderboardEntryView = leaderboardEntries[3 + i];

            var neighbourOffset = skipedNeighbors + i;
            var leaderboardEntry = leaderboardData.PlayerNeighbours[neighbourOffset];
            // Neighbour ranks are zero-based like PlayerRank and counted from NeighbourStartRank.
            var neighbourRank = leaderboardData.NeighbourStartRank + neighbourOffset;

            var nickname = leaderboardData.PlayerRank == neighbourRank ? "YOU" : leaderboardEntry.PlayerNick;
            leaderboardEntryView.Set(neighbourRank, nickname, leaderboardEntry.Score);

            leaderboardEntryView.gameObject.SetActive(true);
        }

        // disable the remaining neighbour slots
        for (int i = maxNeighbourViews; i < 3; ++i)
        {
            leaderboardEntries[3 + i].gameObject.SetActive(false);
        }

        // The separator shows when neighbour rows exist and the first shown rank is not 3, meaning
        // those rows do not continue straight on from the leaders at ranks 0 to 2.
        var showSeparator = maxNeighbourViews > 0 && ((leaderboardData.NeighbourStartRank + skipedNeighbors) != 3);
        leaderboardSeparator.SetActive(showSeparator);

        leaderboardTotal.gameObject.SetActive(true);
        leaderboardTotal.text = leaderboardData.BoardSize + " players";

        // Uses integer division: with BoardSize 10, rank 4 is above (5 > 4) and rank 5 is not. A
        // board of one always counts as above.
        isAboveGlobalMedian = leaderboardData.BoardSize == 1 || (leaderboardData.BoardSize / 2) > leaderboardData.PlayerRank;

        // Either data callback may arrive last, so both try to release the queued metric
        // callbacks.
        TryReturnCachedMetricRequests();
    }

    void OnChallengeData(AlphaClient.CompetitiveChallengeInstance newChallenge)
    {
        scoreLabel.text = newChallenge.Score.ToString("n0") + "pts";

        var isUs = newChallenge.ChallengerID == AlphaGame.Instance.Info.UserID;
        if (isUs)
        {
            challengerLabel.text = "YOUR SCORE";
        }
        else
        {
            Debug.Log("got nick " + newChallenge.ChallengerNick);

            // A nickname ending in a lowercase 's' gets a bare apostrophe, so "Cass" gives "Cass'
            // SCORE". An uppercase 'S' still gets 's.
            bool nameEndsInS = !string.IsNullOrEmpty(newChallenge.ChallengerNick)
                && newChallenge.ChallengerNick[newChallenge.ChallengerNick.Length - 1] == 's';
            var apostropheEnding = nameEndsInS ? "'" : "'s";
            challengerLabel.text = newChallenge.ChallengerNick + apostropheEnding + " SCORE";
        }
        
        countdown.EndTimeUTC = newChallenge.EndTimeUTC;

        // Subtracts ChallengerRank from the total response count; 10 responses at rank 3 give 7
        // beaten.
        beatenResponderCount = newChallenge.ChallengeResponseCount - newChallenge.ChallengerRank;
        cachedInstance = newChallenge;

        OnMoreResponsesLoaded(newChallenge);

        noResponsesObject.SetActive(newChallenge.ChallengeResponseCount == 0);

        if (ChallengeUpdated != null)
            ChallengeUpdated(newChallenge);

        responsesState = DataState.Populated;

        TryReturnCachedMetricRequests();
    }

    void OnMoreResponsesLoaded(AlphaClient.CompetitiveChallengeInstance expandedChallenge)
    {
        var responses = expandedChallenge.ResponseList;

        // Rows are set from slot 0 each time, so the list passed in must include the responses
        // already shown.
        for (int i = 0; i < responses.Length; ++i)
        {
            var response = GetResponseViewInSlot(i);
            response.Set(expandedChallenge, i);
        }

        var visibleResponderCount = expandedChallenge.ResponseList.Length;
        // For example, 25 responses with 10 loaded shows the button, which is moved to the end of
        // the container so it stays below the rows.
        var canLoadMore = expandedChallenge.ChallengeResponseCount > visibleResponderCount;
        loadMoreButtonRoot.SetActive(canLoadMore);

        if (canLoadMore)
            loadMoreButtonRoot.transform.SetAsLastSibling();
    }

    public void LoadMoreResponses()
    {
        // Needs cachedInstance, which is set by an earlier OnChallengeData.
        var request = client.RequestMoreCompetitiveChallengeResponses(cachedInstance, OnMoreResponsesLoaded);
        StartCoroutine(request);
    }

    CompetitiveResponseSummaryView GetResponseViewInSlot(int slotIndex)
    {
        // Grows the pool until slotIndex exists; asking for slot 4 with 2 rows creates rows 2, 3
        // and 4.
        while (responseViews.Count <= slotIndex)
        {
            var newResponseObj = Instantiate(responseViewPrefab);
            newResponseObj.SetActive(true);
            // Passing false keeps the prefab's local layout values rather than its world position.
            newResponseObj.transform.SetParent(responsesContainer, false);
            newResponseObj.transform.localScale = Vector3.one;

            var newResponseView = newResponseObj.GetComponent<CompetitiveResponseSummaryView>();
            responseViews.Add(newResponseView);
        }

        responseViews[slotIndex].gameObject.SetActive(true);
        return responseViews[slotIndex];
    }

    int beatenResponderCount;

    bool isAboveGlobalMedian;
    MetricsProcessor metricCallbacks;

    public void GetPerformance(MetricsProcessor metricsCallback)
    {
        // With both sides loaded, the callback runs at once. Otherwise it is chained onto the
        // multicast delegate and any Invalid side is requested, while a side already Requested is
        // left to finish.
        if (responsesState == DataState.Populated && leaderboardsState == DataState.Populated)
        {
            ReturnMetricsRequest(metricsCallback);
        }
        else
        {
            metricCallbacks += metricsCallback;

            if (responsesState == DataState.Invalid)
            {
                RefreshResponsesData();
            }

            if (leaderboardsState == DataState.Invalid)
            {
                RefreshLeaderboardData();
            }
        }
    }

    void TryReturnCachedMetricRequests()
    {
        // All queued callbacks run once with the same values, and then the queue is cleared.
        if (responsesState == DataState.Populated && leaderboardsState == DataState.Populated && metricCallbacks != null)
        {
            ReturnMetricsRequest(metricCallbacks);
            metricCallbacks = null;
        }
    }

    void ReturnMetricsRequest(MetricsProcessor metricsCallback)
    {
        metricsCallback(beatenResponderCount, cachedInstance.ChallengeResponseCount, isAboveGlobalMedian);
    }

    /// <summary>
    /// Forces a fresh responses fetch the next time that side is needed.
    /// </summary>
    public void MarkResponsesDirty() { responsesState = DataState.Invalid; }
}
