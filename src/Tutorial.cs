using UnityEngine;

/// <summary>
/// The first match's guided steps: the bear asks for HI, then BIG (the tutorial board holds
/// those letters), then explains how letters age; each step reached is reported to the game.
/// </summary>
public class Tutorial : MonoBehaviour
{
	static readonly string[] s_stepNames = { "spell-hi", "spell-big", "keep-spelling" };
	static readonly string[] s_stepTexts = {
		"Welcome! Tap H and I to spell HI, then accept it!",
		"Great! Used letters grow bears. Now spell BIG!",
		"Letters you leave count down and turn to rocks. Keep spelling!"
	};

	int step = -1;

	void OnEnable()
	{
		AlphaMatch.Instance.OnWordAccepted += OnWordAccepted;
		NextStep();
	}

	void OnDisable()
	{
		if (AlphaMatch.HasInstance)
		{
			AlphaMatch.Instance.OnWordAccepted -= OnWordAccepted;
		}
	}

	void OnWordAccepted(string word, int score)
	{
		if (step < s_stepNames.Length - 1)
		{
			NextStep();
		}
		else
		{
			AlphaMatch.Instance.notificationBear.HideText();
			AlphaMatch.Instance.notificationBear.HideBear(false);
		}
	}

	void NextStep()
	{
		step++;
		var bear = AlphaMatch.Instance.notificationBear;
		bear.ShowBear(false);
		bear.ShowText(s_stepTexts[step]);
		AlphaGame.Instance.TriggerReachedTutorialStep(step, s_stepNames[step], s_stepNames.Length - 1);
	}
}
