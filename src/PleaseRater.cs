using System;

/// <summary>
/// Decides when to ask whether the player enjoys the game (which leads on to rating it): after a
/// match that gave a bear, once enough matches were played since the last ask, and never again
/// once the player has rated.
/// </summary>
public class PleaseRater
{
	public class Model
	{
		public bool hasRated;
		public int matchesSinceShow;
		public int timesShown;
	}

	const int MatchesBetweenAsks = 5;

	readonly Model modelInstance;
	readonly Action forceSave;

	public PleaseRater(Model newModelInstance, Action forceSave)
	{
		modelInstance = newModelInstance;
		this.forceSave = forceSave;
	}

	/// <summary>
	/// Called once per finished match; true when the enjoyment prompt is due now.
	/// </summary>
	public bool IsNewsletterDueGivenIsBearReward(bool isBearReward)
	{
		modelInstance.matchesSinceShow++;
		forceSave();
		return !modelInstance.hasRated && isBearReward && modelInstance.matchesSinceShow >= MatchesBetweenAsks;
	}

	public void CommitNewsletterShow()
	{
		modelInstance.matchesSinceShow = 0;
		modelInstance.timesShown++;
		forceSave();
	}

	public void OnRate()
	{
		modelInstance.hasRated = true;
		forceSave();
	}
}
