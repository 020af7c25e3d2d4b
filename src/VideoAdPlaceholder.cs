/*
 * Runs a 15-second countdown screen. Reset restarts the timer and fades the children in with
 * HOTween. Update counts down and prints the time every frame. At zero it starts a fade-out once,
 * and the public finished flag is set when the fade-out completes.
 */
using UnityEngine;
using UnityEngine.UI;
using Holoville.HOTween;
using Holoville.HOTween.Core;

public class VideoAdPlaceholder : MonoBehaviour
{
	public bool finished = false;
	private bool finishing = false;
	public Text text = null;
	public float timeRemaining = 0f;
	
	public void Reset()
	{
		timeRemaining = 15f;
		finished = false;
		finishing = false;
		
		GetComponent<SetAlphaChildren>().alpha = 0f;
		HOTween.To(GetComponent<SetAlphaChildren>(), 0.5f, new TweenParms().Prop("alpha", 1));
	}
	
	void Update()
	{
		timeRemaining -= Time.deltaTime;
		timeRemaining = Mathf.Max(0f, timeRemaining);
		
		float numOut = Mathf.Floor(timeRemaining);
		// Pads the count to two digits. For example, 7.6 seconds floors to 7 and shows as 0:07.
		string numStr = numOut < 10f ? "0" + numOut : string.Empty + numOut;
		text.text = string.Format("Game starts in... 0:{0}", numStr);
		
		// The finishing flag keeps the fade-out from starting again while timeRemaining stays
		// clamped at zero.
		if (timeRemaining == 0f && !finishing)
		{
			finishing = true;
			
			HOTween.To(GetComponent<SetAlphaChildren>(), 0.5f, new TweenParms().Prop("alpha", 0).Ease(EaseType.EaseOutQuad).OnComplete(delegate() {
				finished = true;
			}));
		}
	}
}
