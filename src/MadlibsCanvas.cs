/*
 * Holds canvas references for a speech-bubble scene and shows only one of its two bubbles at a
 * time. A second bubble is lazily cloned from the vertical one with the same parent and scale,
 * kept in secondBubble and destroyed on request.
 */
using UnityEngine;

public class MadlibsCanvas : MonoBehaviour {
	public SpeechBubble SideSpeechBubble;
	public SpeechBubble VerticalSpeechBubble;
	public AnchoredToTransform WatermarkBG;
	public AnchoredToTransform PlatformsWatermark;
	public AnchoredToTransform GameWatermark;

	private SpeechBubble secondBubble;

	/// <summary>
	/// Passing any other bubble, or null, hides both.
	/// </summary>
	public void SetSpeechBubble(SpeechBubble selectedBubble) {
		SideSpeechBubble.gameObject.SetActive(selectedBubble == SideSpeechBubble);
		VerticalSpeechBubble.gameObject.SetActive(selectedBubble == VerticalSpeechBubble);
	}

	// because PopToMap keeps function when leaving a story bit
	// and we need more than one bubble for 'should' interaction.
	public SpeechBubble EnsureSecondSpeechBubble() {
		// Repeat calls return the same clone until ClearSecondSpeechBubble resets the field.
		if ( secondBubble != null )
			return secondBubble;
		GameObject bubbleGO = GameObject.Instantiate(VerticalSpeechBubble.gameObject);
		bubbleGO.transform.SetParent(VerticalSpeechBubble.transform.parent);
		bubbleGO.transform.localScale = VerticalSpeechBubble.transform.localScale;
		secondBubble = bubbleGO.GetComponent<SpeechBubble>();
		return secondBubble;
	}

	public void ClearSecondSpeechBubble() {
		// okay if null
		if ( secondBubble != null ) {
			Object.Destroy(secondBubble.gameObject);
			secondBubble = null;
		}
	}
}
