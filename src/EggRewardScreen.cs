using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The reward screen after a chapter match: the egg of the tier reached opens on the reward (the
/// coins or the bear won); continuing leaves the match for the menu.
/// </summary>
public class EggRewardScreen : RewardScreen
{
	[SerializeField] Text tierLabel;
	[SerializeField] Text rewardLabel;
	[SerializeField] Button continueButton;

	public bool IsMadlibPresent { get { return !Polaroid.PolaroidUICanvas.VerticalSpeechBubble.IsEmpty; } }

	void Awake()
	{
		continueButton.onClick.AddListener(ExitMatch);
	}

	public override void InitPresentation(MatchRewardTier rewardTier, MatchRewardsCard.Reward reward)
	{
		base.InitPresentation(rewardTier, reward);
		tierLabel.text = rewardTier.ToString().ToUpper() + " EGG";
		rewardLabel.text = string.Empty;
		continueButton.gameObject.SetActive(false);
	}

	public override void StartPresentation()
	{
		var reward = Reward;
		if (reward == null || reward.IsEmpty)
		{
			rewardLabel.text = "No reward this time";
		}
		else if (reward.IsBearReward)
		{
			var def = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(reward.Bear);
			rewardLabel.text = (def != null ? def.DisplayName : reward.Bear) + (reward.Level > 1 ? " (level " + reward.Level + ")" : string.Empty);
		}
		else
		{
			rewardLabel.text = reward.Gold + " coins";
		}
		continueButton.gameObject.SetActive(true);
	}
}
