/*
 * Fades a full-screen image in near the end of a timed match by reading a curve against the time
 * since the countdown passed a threshold. With timeRemainingToStart 10 and 4 seconds left, the
 * curve is read at 6.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
class PanicOverlay : MonoBehaviour
{
	[SerializeField]
	private float timeRemainingToStart;

	[SerializeField]
	private AnimationCurve alphaOverTime;

	private Image overlay;

	void Start()
	{
		overlay = GetComponent<Image>();
	}

	void Update()
	{
		Color color = overlay.color;
		var alpha = CalculateAlpha();
		color.a = alpha;
		overlay.color = color;
	}

	private float CalculateAlpha()
	{
		bool isTimedMatch = AlphaMatch.Instance.MatchDefinition.IsTimed;
	
		if (!isTimedMatch)
			return 0;

		float secondsLeft = AlphaMatch.Instance.secondsLeft;

		if (secondsLeft <= 0)
			return 0;

		// Negative until the countdown reaches the threshold, so the overlay stays transparent
		// before then.
		float secondsElapsed = timeRemainingToStart - secondsLeft;

		if (secondsElapsed < 0)
			return 0;

		return alphaOverTime.Evaluate(secondsElapsed);
	}
}
