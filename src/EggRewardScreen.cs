using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The reward screen after a chapter match: the egg of the tier reached opens on the reward (the
/// coins or the bear won), then the polaroid shows a madlib of the words played, which the player
/// may regenerate; when a tier was reached the reward may be rerolled for coins. Continuing leaves
/// the match for the menu.
/// </summary>
public class EggRewardScreen : RewardScreen
{
	[SerializeField] Text tierLabel;
	[SerializeField] Text coinsLabel;
	[SerializeField] Button continueButton;
	[SerializeField] RewardDetailsAnimationMediator detailsAnimMediator;
	[SerializeField] GameObject regenMadlibButton;
	[SerializeField] GameObject rerollButton;

	MadLib madlib;

	public bool IsMadlibPresent { get { return !Polaroid.PolaroidUICanvas.VerticalSpeechBubble.IsEmpty; } }

	void Awake()
	{
		continueButton.onClick.AddListener(ExitMatch);
	}

	public override void InitPresentation(MatchRewardTier rewardTier, MatchRewardsCard.Reward reward)
	{
		base.InitPresentation(rewardTier, reward);
		tierLabel.text = rewardTier.ToString().ToUpper() + " EGG";
		coinsLabel.text = reward != null && !reward.IsBearReward ? reward.Gold + " coins" : string.Empty;
		detailsAnimMediator.SetReward(rewardTier, reward);
		continueButton.gameObject.SetActive(false);
		// The challenger's egg, claimed in the menu, has no match: no score, madlib or reroll.
		if (AlphaMatch.HasInstance)
			Polaroid.PrepForAppear(string.Format("I scored {0:n0}pts", AlphaMatch.Instance.CurrentScore));
	}

	public override void StartPresentation()
	{
		// The details' show clip calls back when it ends; the polaroid comes after it.
		detailsAnimMediator.DetailsShown += OnDetailsShown;
		detailsAnimMediator.IsDetailsShown = true;
		detailsAnimMediator.Announce();
	}

	void OnDetailsShown()
	{
		detailsAnimMediator.DetailsShown -= OnDetailsShown;
		continueButton.gameObject.SetActive(true);
		if (!AlphaMatch.HasInstance)
			return;
		Polaroid.PolaroidUICanvas.SetSpeechBubble(Polaroid.PolaroidUICanvas.VerticalSpeechBubble);
		Polaroid.Appear(ShowMadlib);
		rerollButton.SetActive(RewardTier != MatchRewardTier.None);
	}

	void ShowMadlib()
	{
		if (madlib == null)
		{
			madlib = new MadLib();
		}
		Polaroid.PolaroidUICanvas.VerticalSpeechBubble.Content = madlib.GenerateRandomPhrase(AlphaMatch.Instance.AllSubmittedWords);
		regenMadlibButton.SetActive(IsMadlibPresent);
	}

	// UI Button API.
	public void RegenerateMadlib()
	{
		AlphaMatch.Instance.TriggerRegeneratedMadlib();
		ShowMadlib();
	}
}
