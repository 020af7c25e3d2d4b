/*
 * Shows the end-of-match score screen. ScoreTicker counts a Text label from 0 up to an integer
 * target along an eased curve each time the target changes. ScoreUI.RefreshText waits for the
 * curtain to cover the board, fills in the longest word, the letter score and one breakdown row
 * per bear, then fades each element in one after another. If the match defines rewards, the reward
 * bar animates and its completion event reveals the continue button. Otherwise the total is
 * written directly and the button follows the fades. OnContinue either quits the match or lowers
 * the curtain, builds a reward screen chosen by match mode, and starts it once the curtain is up
 * again.
 */
using UnityEngine;
using System.Collections;
using Holoville.HOTween;
using UnityEngine.UI;
using System.Collections.Generic;

[RequireComponent(typeof(Text))]
public class ScoreTicker : MonoBehaviour
{
	[SerializeField]
	AnimationCurve easing;

	[SerializeField]
	float duration;

	int target;
	public int Target
	{
		get { return target; }
		set
		{
			// Assigning the same value keeps any running count going, while a new value restarts
			// the count from 0.
			if (target == value)
				return;

			target = value;
			// Stops every coroutine on this behaviour, so only one count runs at a time.
			StopAllCoroutines();
			StartCoroutine(TickScore());
		}
	}

	Text textOut;

	void Awake()
	{
		textOut = GetComponent<Text>();
	}

	void OnEnable()
	{
		// Writes the field rather than the property, so enabling resets the label to "0pts"
		// without starting a count.
		target = 0;
		Current = 0;
	}

	/// <summary>
	/// Starts at -1 so the first assignment of 0 passes the equality check and writes the label.
	/// </summary>
	int current = -1;
	int Current
	{
		get { return current; }
		set
		{
			if (current == value)
				return;

			current = value;
			textOut.text = value + "pts";
		}
	}

	IEnumerator TickScore()
	{
		Current = 0;
		float startTime = Time.unscaledTime;
		float endTime = startTime + duration;
		// Unscaled time keeps the count moving even while Time.timeScale is 0. Example: duration
		// 2, 1 second in, normalisedT is 0.5; if the curve returns 0.5 and Target is 300, Current
		// becomes floor(150) = 150.
		while (Time.unscaledTime <= endTime)
		{
			float normalisedT = (Time.unscaledTime - startTime) / duration;
			float currentEasing = easing.Evaluate(normalisedT);

			Current = Mathf.FloorToInt(Mathf.Lerp(0, Target, currentEasing));
			yield return null;
		}

		// The loop floors values and can exit before t reaches 1, so this sets the exact target at
		// the end.
		Current = Target;
	}
}

public class ScoreUI : MonoBehaviour
{
	public GameObject matchUI;

	public AlphaMatch alphaMatch;
	public Image line;
	public Text textYourScore;
	public Text textLongestWord;
	public Text textLetterScore;
	public BearScoreBreakdownView bigBearsScoreView;

	public CanvasGroupTweener bigBearsCanvasGroup;
	public Text textTotalScore;
	public RewardBarController rewardBar;
	public CanvasGroup rewardBarGroup;
	public CanvasGroup continueButtonGroup;
	public Text textLongestWordValue;
	public Text textLetterScoreValue;
	public GameObject firstBearScoreBreakdown;

	public CanvasGroup scoreScreenGroup;

	public GameObject highScoreNotifier;

	public GameObject eggRewardScreenPrefab;
	public GameObject competitiveRewardScreenPrefab;
	public GameObject competitiveResponseRewardScreenPrefab;

	public RewardScreen rewardScreenController { get; set; }
	public GameObject rewardScreenRoot { get; set; }

	/// <summary>
	/// Kept for OnContinue and TransitionToRewardScreen, which run later from the continue button.
	/// </summary>
	MatchRewardsCard.Reward rewardContents;
	MatchRewardTier rewardTier;
	bool isHighScore;

	public float speed = 0.5f;

	public IEnumerator RefreshText(
		MatchRewardsCard.Reward reward, int letterScore, int bearsScore,
		IDictionary<string, int> bearContributions,
		MatchRewardTier rewardTier)
	{
		this.rewardContents = reward;
		this.rewardTier = rewardTier;

		int totalScore = letterScore + bearsScore;

		string mode = AlphaMatch.Instance.MatchDefinition.ID;
		// Worked out here, but the notifier only appears when the continue button starts fading
		// in.
		isHighScore = MetaGameService.Instance.LocalLeaderboards.IsHighScore(mode, totalScore);

		var curtainDown = new CancellationToken();
		// The curtain stays down until the token is cancelled. Waiting for it to be fully down
		// hides the board teardown and menu background swap behind it.
		AlphaGame.Instance.curtain.RequestCurtainDownUntil(curtainDown, Curtain.Drop.Fade);
		while (!AlphaGame.Instance.curtain.IsCurtainFullyDown)
			yield return null;

		AlphaGame.Instance.boardElements.DisappearAll();
		matchUI.SetActive(false);
		AlphaGame.Instance.menuBg.RequestMenuBG();
		curtainDown.Cancel();

		gameObject.SetActive(true);

		continueButtonGroup.alpha = 0;
		continueButtonGroup.GetComponent<Button>().interactable = false;

		if (alphaMatch.LongestWord != null)
		{
			textLongestWordValue.text = "\"" + alphaMatch.LongestWord.ToUpper() + "\"";
		}
		else
		{
			textLongestWordValue.text = "\"\"";
		}

		// Filled in dictionary order so each bear row can get its own staggered fade below.
		var breakdownTweeners = new GameObject[bearContributions.Count];
		if (bearContributions.Count == 0)
		{
			firstBearScoreBreakdown.SetActive(false);
		}
		else
		{
			int bearIndex = 0;
			// Clones go directly after the original row, in order, so rows keep the dictionary
			// order.
			int siblingRootIndex = firstBearScoreBreakdown.transform.GetSiblingIndex();
			var def = AlphaMatch.Instance.MatchDefinition;
			foreach (var kv in bearContributions)
			{
				// The shown letter score excludes bear contributions: 500 with contributions 40
				// and 60 shows 400. totalScore was already computed from the original values.
				letterScore -= kv.Value;
				
				var breakdownObject =
						bearIndex == 0
						? firstBearScoreBreakdown
						: Instantiate(firstBearScoreBreakdown);

				if (bearIndex > 0)
				{
					var breakdownTransform = breakdownObject.transform;
					breakdownTransform.SetParent(firstBearScoreBreakdown.transform.parent);
					breakdownTransform.SetSiblingIndex(siblingRootIndex + bearIndex);
					// SetParent keeps world position by default, which can change local scale, so
					// it is reset.
					breakdownTransform.localScale = Vector3.one;
				}

				var breakdownView = breakdownObject.GetComponent<BearScoreBreakdownView>();
				var modifier = def.FindLevelledModifierNamed(kv.Key);
				var tint = AlphaMenu.Instance.uiConstants.GetColorForModifier(modifier);
				breakdownView.Set(modifier.BearName, modifier.Description, tint, kv.Value);

				breakdownTweeners[bearIndex] = breakdownObject;
				++bearIndex;
			}
		}
		textLetterScoreValue.text = letterScore.ToString("n0");

		var bigBearsColor = AlphaMenu.Instance.uiConstants.bigBearScoreColor;
		bigBearsScoreView.Set("Big Bears", "Bigger bears = more pts", bigBearsColor, bearsScore);
		
		float delay = 0;
		// From with relative true fades in from alpha lowered by 1. Each step adds speed to the
		// delay: with speed 0.5, line at 0, longest word 0.5, letter score 1.0, big bears 1.5,
		// then each bear row 0.5 apart.
		HOTween.From(line, 1 * speed, "color", new Color(0, 0, 0, -1), true, EaseType.Linear, delay);
		HOTween.From(textYourScore.GetComponent<Text>(), 1 * speed, "color", new Color(0, 0, 0, -1), true, EaseType.Linear, delay);
		delay += 1 * speed;
		
		HOTween.From(textLongestWord, 1 * speed, "color", new Color(0, 0, 0, -1), true, EaseType.Linear, delay);
		HOTween.From(textLongestWordValue, 1 * speed, "color", new Color(0, 0, 0, -1), true, EaseType.Linear, delay);
		delay += 1 * speed;

		HOTween.From(textLetterScore, 1 * speed, "color", new Color(0, 0, 0, -1), true, EaseType.Linear, delay);
		HOTween.From(textLetterScoreValue, 1 * speed, "color", new Color(0, 0, 0, -1), true, EaseType.Linear, delay);
		delay += 1 * speed;

		HOTween.From(bigBearsCanvasGroup, 1 * speed, "alpha", -1f, true, EaseType.Linear, delay);
		delay += 1 * speed;

		for (int breakdownIndex = 0; breakdownIndex < breakdownTweeners.Length; ++breakdownIndex)
		{
			var group = breakdownTweeners[breakdownIndex].GetComponent<CanvasGroupTweener>();
			HOTween.From(group, 1 * speed, "alpha", -1f, true, EaseType.Linear, delay);
			delay += 1 * speed;
		}
		
		HOTween.From(textTotalScore, 1 * speed, "color", new Color(0, 0, 0, -1), true, EaseType.Linear, delay);
		delay += 1 * speed;

		// The bar appears only when the match definition lists at least one reward.
		var isRewardBarShown = alphaMatch.MatchDefinition.Rewards.Length > 0;
		if (isRewardBarShown)
		{
			rewardBar.Reset(alphaMatch.MatchDefinition, totalScore);

			// A CanvasGroupTweener is added at runtime as the tween target. The bar's own
			// animation starts when its fade begins.
			var rewardBarGroupTweener = rewardBarGroup.gameObject.AddComponent<CanvasGroupTweener>();
			var tweenParams =
				new TweenParms()
				.Prop("alpha", -1f, true)
				.Ease(EaseType.Linear)
				.Delay(delay)
				.OnStart(() => rewardBar.Animate());
			HOTween.From(rewardBarGroupTweener, 1 * speed, tweenParams);
			delay += 1 * speed;
			// The continue button in this branch waits for the bar's completion event instead of a
			// fixed delay.
			rewardBar.AnimationCompleted += OnRewardBarFull;
		}
		else
		{
			// The total text is written only in this branch.
			textTotalScore.text = totalScore.ToString("n0") + "pts";

			rewardBarGroup.gameObject.SetActive(false);
			ShowContinueButtonAfterDelay(delay);
		}
	}

	void OnRewardBarFull(RewardBarController.Reward reward)
	{
		ShowContinueButtonAfterDelay(0);
	}

	void ShowContinueButtonAfterDelay(float delay)
	{
		continueButtonGroup.GetComponent<Button>().interactable = true;

		var tweenParams =
			new TweenParms()
			.Prop("alpha", 1f, false)
			.Ease(EaseType.Linear)
			.Delay(delay)
			.OnStart(() => 
			{
				if (isHighScore)
					highScoreNotifier.SetActive(true);
			});

		// Tweens alpha to an absolute 1 after the delay, and shows the high score notifier when
		// the fade starts.
		HOTween.To(continueButtonGroup, speed, tweenParams);
	}

	public void OnContinue()
	{
		// Outside competitive mode, the match quits directly when no reward bar was shown or no
		// tier was earned. Competitive matches always go to a reward screen.
		var isQuitMatchImmediate = AlphaMatch.Instance.CurrentMatchMode != MenuMode.Competitive
			&& (!rewardBarGroup.gameObject.activeInHierarchy || rewardTier == MatchRewardTier.None);
		if (isQuitMatchImmediate)
		{
			alphaMatch.QuitMatch();
			return;
		}

		// Turning the button off stops a second press from starting another transition.
		continueButtonGroup.GetComponent<Button>().interactable = false;
		StartCoroutine(TransitionToRewardScreen());
	}

	public void InstantiateRewardScreen()
	{
		var rewardScreenPrefab = SelectRewardScreenPrefab();
		rewardScreenRoot = Instantiate(rewardScreenPrefab) as GameObject;
		rewardScreenRoot.transform.SetParent(AlphaMatch.Instance.scoreScreen.transform);
		var rectTransform = rewardScreenRoot.GetComponentInChildren<RectTransform>();
		// Zero offsets put the rect's edges on its anchors.
		rectTransform.offsetMin = new Vector2(0, 0);
		rectTransform.offsetMax = new Vector2(0, 0);
		rectTransform.localScale = Vector3.one;
		rewardScreenController = rewardScreenRoot.GetComponentInChildren<RewardScreen>();
	}

	GameObject SelectRewardScreenPrefab()
	{
		// Non-competitive modes get the egg screen. Competitive mode picks between the response
		// and standard screens.
		var isEggRewardMode = AlphaMatch.Instance.CurrentMatchMode != MenuMode.Competitive;
		if (isEggRewardMode)
			return eggRewardScreenPrefab;

		var isCompetitiveResponseMatch = AlphaMatch.Instance.MatchDefinition.IsCompetitiveResponseMatch;
		return
			isCompetitiveResponseMatch
			? competitiveResponseRewardScreenPrefab
			: competitiveRewardScreenPrefab;
	}

	IEnumerator TransitionToRewardScreen()
	{
		var rewardScreenCancellation = new CancellationToken();
		// The curtain request is released once lowering finishes. The screen is then built while
		// hidden, and its presentation and sound begin only after the curtain is fully up.
		yield return StartCoroutine(AlphaGame.Instance.LowerCurtain(Curtain.Drop.Fade, rewardScreenCancellation, true));
		rewardScreenCancellation.Cancel();

		InstantiateRewardScreen();
		scoreScreenGroup.gameObject.SetActive(false);
		rewardScreenController.InitPresentation(rewardTier, rewardContents);

		while (!AlphaGame.Instance.curtain.IsCurtainFullyUp)
		{
			yield return null;
		}

		rewardScreenController.StartPresentation();
		SoundManager.Instance.EggAwarded.Play();
	}
}
