/*
 * Watches game events and reports achievements through Unity's Social API. The constructor
 * subscribes to AlphaGame's match start and completion events. Each match start then subscribes to
 * the current AlphaMatch's word, score and board events. The handlers check word lengths,
 * timed-match scores, bear sizes and reward rarity, and call AddAchievement. AddAchievement skips
 * unsupported platforms, unauthenticated users and achievements already granted. Dispose removes
 * every subscription that can still be reached, and does so only once.
 */
using System;
using UnityEngine;
using UnityEngine.SocialPlatforms.GameCenter;

public class Achievements : IDisposable {
	public enum AchievementType {
		WideBear,
		TallBear,
		SquareBear,
		EntireBoardBear,
		TimedGameLowPoints,
		TimedGameMedPoints,
		TimedGameHighPoints,
		Word8Letters,
		Word10Letters,
		LegendaryBear
	};
	
	private bool isDisposed;
	/// <summary>
	/// Both arrays are sized to the enum count and indexed by the enum's int value, so the IDs
	/// assigned in the constructor must follow the enum order.
	/// </summary>
	private string[] achievementIDs = new string[Enum.GetNames(typeof(AchievementType)).Length];
	/// <summary>
	/// Records achievements reported successfully during this object's lifetime; all start false.
	/// </summary>
	private bool[] achievements = new bool[Enum.GetNames(typeof(AchievementType)).Length]; 
	
	public Achievements() {
		SingletonBehaviour<AlphaGame>.Instance.StartedMatch += OnMatchStarted;
		SingletonBehaviour<AlphaGame>.Instance.MatchCompleted += OnMatchCompleted;
		achievementIDs[0] = "ACHIEVEMENT_ID_WIDE_BEAR";
		achievementIDs[1] = "ACHIEVEMENT_ID_TALL_BEAR";
		achievementIDs[2] = "ACHIEVEMENT_ID_SQUARE_BEAR";
		achievementIDs[3] = "ACHIEVEMENT_ID_ENTIRE_BOARD_BEAR";
		achievementIDs[4] = "ACHIEVEMENT_ID_TIMED_LOW_POINTS";
		achievementIDs[5] = "ACHIEVEMENT_ID_TIMED_MED_POINTS";
		achievementIDs[6] = "ACHIEVEMENT_ID_TIMED_HIGH_POINTS";
		achievementIDs[7] = "ACHIEVEMENT_ID_WORD_8_LETTERS";
		achievementIDs[8] = "ACHIEVEMENT_ID_WORD_10_LETTERS";
		achievementIDs[9] = "ACHIEVEMENT_ID_LEGENDARY_BEAR";
	}
	
	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	
	/// <summary>
	/// Runs Dispose(false) if Dispose was never called. The disposing flag is not read, so both
	/// paths unsubscribe the same way.
	/// </summary>
	~Achievements() {
		Dispose(false);
	}
	
	private void Dispose(bool disposing) {
		// This guard makes repeated Dispose calls do nothing.
		if (this.isDisposed) {
			return;
		}
		
		if (SingletonBehaviour<AlphaGame>.HasInstance) {
			SingletonBehaviour<AlphaGame>.Instance.StartedMatch -= OnMatchStarted;
			SingletonBehaviour<AlphaGame>.Instance.MatchCompleted -= OnMatchCompleted;
		}
		
		if (SingletonBehaviour<AlphaMatch>.HasInstance) {
			SingletonBehaviour<AlphaMatch>.Instance.OnWordAccepted -= OnWordAccepted;
			SingletonBehaviour<AlphaMatch>.Instance.PreBonusScoreChanged -= TestForScoreAchievements;

			if (SingletonBehaviour<AlphaMatch>.Instance.alphaBoard != null) {
				SingletonBehaviour<AlphaMatch>.Instance.alphaBoard.OnAlphaBearsChanged -= OnAlphaBearsChanged;
			}
		}
		
		this.isDisposed = true;
	}
	
	/// <summary>
	/// Subscribes on the singleton AlphaMatch instance rather than on the alphaMatch argument.
	/// </summary>
	private void OnMatchStarted(AlphaMatch alphaMatch) {
		SingletonBehaviour<AlphaMatch>.Instance.OnWordAccepted += OnWordAccepted;
		SingletonBehaviour<AlphaMatch>.Instance.PreBonusScoreChanged += TestForScoreAchievements;

		SingletonBehaviour<AlphaMatch>.Instance.alphaBoard.OnAlphaBearsChanged += OnAlphaBearsChanged;
	}
	
	private bool HasAchievement(AchievementType type) {
		return this.achievements[(int) type];
	}
	
	private void AddAchievement(AchievementType type) {
		Debug.Log("AddAchievement() start " + type);

		if(!PlatformSpecifics.HasAchievements()) {
			Debug.Log("Not supported in this platform");
			return;
		}
		
		if(!Social.localUser.authenticated) {
			Debug.Log("AddAchievement(): not authenticated");
			return;
		}
		
		if(HasAchievement(type)) {
			Debug.Log("AddAchievement(): already has achievement");
			return;
		}
		
		Debug.Log("GameCenterPlatform.ShowDefaultAchievementCompletionBanner(true)");
		// The completion banner is requested before each report attempt.
		GameCenterPlatform.ShowDefaultAchievementCompletionBanner(true);

		string id = achievementIDs[(int) type];
		// The granted flag is set only when the callback reports success. A failed report leaves
		// the achievement eligible, and any trigger before the callback arrives reports again.
		Social.ReportProgress(id, 100f, (bool success) => {
			Debug.Log("Social.ReportProgress() " + type + " success: " + success);
			
			if(success) {
				this.achievements[(int) type] = true;
				return;
			}
			
		});
	}
	
	private void OnWordAccepted(string word, int wordScore) {
		// The two checks are independent, so a 10-letter word qualifies for both achievements.
		if(word.Length >= 8) {
			AddAchievement(AchievementType.Word8Letters);
		}
		
		if(word.Length >= 10) {
			AddAchievement(AchievementType.Word10Letters);
		}
	}
	
	private void TestForScoreAchievements(int score) {
		// Running score changes count only in timed matches.
		if(SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.IsTimed) {
			TestForTimedScoreAchievements(score);
		}
	}
	
	private void TestForTimedScoreAchievements(int score) {
		// The thresholds add up: a score of 4500 qualifies for both the low and medium
		// achievements.
		if(score >= 2000) {
			AddAchievement(AchievementType.TimedGameLowPoints);
		}
		if(score >= 4000) {
			AddAchievement(AchievementType.TimedGameMedPoints);
		}
		if(score >= 10000) {
			AddAchievement(AchievementType.TimedGameHighPoints);
		}
	}
	
	/// <summary>
	/// Looks up the tile in the changed cell and checks its width and height against fixed shapes
	/// and the board size.
	/// </summary>
	private void  OnAlphaBearsChanged(int x, int y) {
		GameObject newBearInCell = SingletonBehaviour<AlphaMatch>.Instance.alphaBoard.GetCell(x, y);
		AlphaTile tilie = newBearInCell.GetComponent<AlphaTile>();
		
		int tileWidth = tilie.width;
		int tileHeight = tilie.height;
		
		if(tileHeight == 1 && tileWidth == 7) {
			AddAchievement(AchievementType.WideBear);
		}
		
		if(tileHeight == 7 && tileWidth == 1) {
			AddAchievement(AchievementType.TallBear);
		}
		
		if(tileHeight == 5 && tileWidth == 5) {
			AddAchievement(AchievementType.SquareBear);
		}
		
		VeldeNia.Common.Point size = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.BoardSize;
		if(tileHeight == size.y && tileWidth == size.x) {
			AddAchievement(AchievementType.EntireBoardBear);
		}
	}

	/// <summary>
	/// Timed matches also check the final score, in addition to the running checks.
	/// </summary>
	private void OnMatchCompleted(int finalScore, MatchRewardsCard.Reward reward, MatchRewardTier rewardTier, AlphaMatchDefinition match) {
		if(match.IsTimed) {
			TestForTimedScoreAchievements(finalScore);
		}
		
		// The legendary check applies only to bear rewards that have a reward tier.
		if(rewardTier == MatchRewardTier.None || reward == null || !reward.IsBearReward) {
			return;
		}
		
		BearDefinition bd = SingletonBehaviour<AlphaGame>.Instance.bearDB.FindBearDefinitionNamed(reward.Bear);
		if (bd.Rarity >= Rarity.Legendary) {
			AddAchievement(AchievementType.LegendaryBear);
		}
	}
}
