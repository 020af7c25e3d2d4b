/*
 * Keeps the footer of the competitive-challenge responses screen in step with the challenge the
 * parent view shows, and runs the reshare and reward buttons. Awake subscribes SetFooterContent to
 * the parent's ChallengeUpdated event, and that handler caches the challenge ID, score, madlib and
 * share link for the button handlers. ClaimOrCheckRewards ties the wait overlay to a cancellation
 * token. For the still-active challenge it asks the parent for performance and shows a
 * pending-rewards popup. Otherwise it runs a claim coroutine, and a successful claim leads to
 * fetching performance and granting the reward, with each callback cancelling the token.
 */
using System;
using System.Collections;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;

internal class ChallengeResponsesFooterView : MonoBehaviour {
	[SerializeField] private CompetitiveModeSubmenuController submenus;
	[SerializeField] private CompetitiveResponsesView parent;
	[SerializeField] private GameObject reshareButton;
	[SerializeField] private GameObject rewardsButton;
	[SerializeField] private Text rewardsButtonLabel;
	[SerializeField] private GameObject rewardsAvailableNotification;
	private string challengeID;
	private int challengeScore;
	private string challengeMadlib;
	private string challengeLink;
	/// <summary>
	/// This token is reused on every press, so ClaimOrCheckRewards cancels and resets it before
	/// tying the overlay to it again.
	/// </summary>
	private CancellationToken gettingRewardInfo = new CancellationToken();
	private void Awake() {
		this.parent.ChallengeUpdated += SetFooterContent;
	}
	private void OnDestroy() {
		// The UnityEngine.Object comparison also treats a parent destroyed during teardown as
		// null, so unsubscribing is skipped.
		if ((UnityEngine.Object)this.parent != (UnityEngine.Object)null) {
			this.parent.ChallengeUpdated -= SetFooterContent;
		}
	}
	private void SetFooterContent(AlphaClient.CompetitiveChallengeInstance newChallenge) {
		// A challenge is "own" only when the current user is its challenger; a null challenge is
		// never own, so the rewards button is hidden.
		bool isOwnChallenge = newChallenge != null && (newChallenge.ChallengerID == SingletonBehaviour<AlphaGame>.Instance.Info.UserID);
		this.rewardsButton.SetActive((isOwnChallenge && !newChallenge.IsRewarded));
		if (isOwnChallenge) {
			CompetitiveModeCache competModeCache = SingletonBehaviour<AlphaGame>.Instance.competModeCache;
			bool isActiveChallenge = (competModeCache.HasActiveChallenge && (competModeCache.ActiveChallenge.ChallengeID == newChallenge.ID));
			// A challenge that is not the cached active one gets DateTime.MinValue, so
			// isTournamentRunning is false and it is treated as ended.
			DateTime endTimeUTC = (!isActiveChallenge) ? DateTime.MinValue : SingletonBehaviour<AlphaGame>.Instance.competModeCache.ActiveChallenge.EndTimeUTC;
			bool isTournamentRunning = (endTimeUTC > DateTime.UtcNow);
			this.reshareButton.SetActive(isTournamentRunning);
			this.rewardsButtonLabel.text = ((!isTournamentRunning) ? "COLLECT REWARDS" : "VIEW CURRENT REWARDS");
			// The badge shows only once the tournament has ended and the reward is still
			// unclaimed.
			this.rewardsAvailableNotification.SetActive((!newChallenge.IsRewarded && !isTournamentRunning));
		} else {
			this.rewardsAvailableNotification.SetActive(false);
			this.reshareButton.SetActive(false);
		}
		if (newChallenge == null) {
			this.challengeID = null;
			this.challengeScore = 0;
		} else {
			this.challengeID = newChallenge.ID;
			this.challengeScore = newChallenge.Score;
			this.challengeMadlib = newChallenge.ChallengerMadlib;
			this.challengeLink = newChallenge.ShareLink;
		}
	}
	public void ReshareChallenge() {
		ShareDialog sharingDialog = SingletonBehaviour<AlphaGame>.Instance.sharingDialog;
		// With no stored share link a fresh share starts with no art path; otherwise the existing
		// link is reshared.
		if (string.IsNullOrEmpty(this.challengeLink)) {
			string artPath = null;
			sharingDialog.AskForChallengeShare(this.challengeID, this.challengeScore, artPath, this.challengeMadlib);
		} else {
			sharingDialog.AskForChallengeReshare(this.challengeID, this.challengeLink, this.challengeScore, this.challengeMadlib);
		}
	}
	public void ClaimOrCheckRewards() {
		this.gettingRewardInfo.EnsureCancelled();
		this.gettingRewardInfo.Reset();
		SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(this.gettingRewardInfo);
		// A still-active challenge can only be checked; any other challenge is assumed ended and a
		// server claim is attempted.
		if (SingletonBehaviour<AlphaGame>.Instance.competModeCache.HasActiveChallenge && (SingletonBehaviour<AlphaGame>.Instance.competModeCache.ActiveChallenge.ChallengeID == this.challengeID)) {
			this.parent.GetPerformance(OnPerformanceToCheck);
		} else {
			IEnumerator coRoutine = new AlphaClient().TryClaimCompetitiveReward(this.challengeID, OnRewardClaimAttemptResult);
			base.StartCoroutine(coRoutine);
		}
	}
	private void OnPerformanceToCheck(int beatenResponders, int totalResponders, bool isInTopOfGlobalLeaderboard) {
		this.gettingRewardInfo.Cancel();
		CompetitiveEventsCard.ReasonedReward reasonedReward = SingletonBehaviour<AlphaGame>.Instance.events.CompetitiveConfig.CalculateChallengerRewards(beatenResponders, isInTopOfGlobalLeaderboard);
		TimeSpan timeUntilEnd = SingletonBehaviour<AlphaGame>.Instance.competModeCache.ActiveChallenge.EndTimeUTC - DateTime.UtcNow;
		// The remaining time is truncated to whole seconds and formatted with detail down to
		// hours.
		string timeLeft = ((long)timeUntilEnd.TotalSeconds).SecondsToTimeString(TimeExtensions.MaxTimeStringDetail.Hours);
		// Maps the tier to the egg phrase with its article; any other tier gives null.
		string eggName = (reasonedReward.Tier == MatchRewardTier.Booby) ? "a Wood" : ((reasonedReward.Tier == MatchRewardTier.Bronze) ? "a Granite" : ((reasonedReward.Tier == MatchRewardTier.Silver) ? "an Emerald" : ((!(reasonedReward.Tier == MatchRewardTier.Gold)) ? null : "a Diamond")));
		// The clause is added only when global performance matters for this reward; its wording
		// depends on top or bottom half.
		string leaderboardClause = (!reasonedReward.IsGlobalPerformanceRelavant || !isInTopOfGlobalLeaderboard) ? ((!reasonedReward.IsGlobalPerformanceRelavant || isInTopOfGlobalLeaderboard) ? string.Empty : " and are in the bottom half of the global leaderboard") : " and are in the top half of the global leaderboard";
		// Placeholders are {0} time left, {1} egg, {2} beaten count, {3} clause; for 3 beaten,
		// Silver and no clause it reads "You've beaten 3 players. You will earn an Emerald Egg…".
		// Trim drops the leading newline.
		string question = string.Format("\nYou've beaten {2} players{3}. You will earn {1} Egg when this tournament ends in {0}.\n\nChallenge and beat more players to improve your reward!".Trim(), timeLeft, eggName, beatenResponders, leaderboardClause);
		new PopUpDialogRequest("pending-rewards", question, PopUpPriority.Info).WithYesLabel("RESHARE CHALLENGE LINK", PopUpIcon.Check).WithNoLabel("BACK", PopUpIcon.Cross).WithCallback(OnPerfCheckChoice).WithModifiers(PopUpDialog.Modifiers.ShowBear)
			.Commit();
	}
	private void OnPerfCheckChoice(bool isReshare) {
		if (isReshare) {
			this.ReshareChallenge();
		}
	}
	private void OnRewardClaimAttemptResult(bool isRewardClaimed) {
		if (!isRewardClaimed) {
			this.gettingRewardInfo.Cancel();
			// On failure the overlay token is cancelled here, because no performance fetch
			// follows.
			string question = "There was a problem fetching your reward.\n\nIf this continues, contact support@studio.example with this code:\n" + SingletonBehaviour<AlphaGame>.Instance.Info.UserID;
			new PopUpDialogRequest("reward-fetch-error", question, PopUpPriority.Info).WithYesLabel("BACK", PopUpIcon.Check).Commit();
		} else {
			this.parent.GetPerformance(OnPerformanceToGive);
		}
	}
	/// <summary>
	/// Grants the reward first, then hides the button and marks both the parent's responses and the
	/// cached summary so the claim is not offered again.
	/// </summary>
	private void OnPerformanceToGive(int beatenResponders, int totalResponders, bool isInTopOfGlobalLeaderboard) {
		this.gettingRewardInfo.Cancel();
		SingletonBehaviour<AlphaGame>.Instance.ClaimChallengerReward(this.challengeID, beatenResponders, totalResponders, isInTopOfGlobalLeaderboard);
		this.rewardsButton.SetActive(false);
		this.parent.MarkResponsesDirty();
		SingletonBehaviour<AlphaGame>.Instance.competModeCache.MarkSummaryRewarded(this.challengeID);
	}
}
