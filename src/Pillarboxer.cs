using UnityEngine;

/**
 * Pillarboxer controls the horizontal positions of objects
 * that need to be hidden due to resolutions that are too narrow
 * to display centered content (e.g. a gameplay viewport)
 */
class Pillarboxer : MonoBehaviour
{
	// zero out these transforms' left horizontal positions on resolution change
	[SerializeField]
	RectTransform zeroLeftOnWide;
	float narrowLeft;

	/**
	 * the aspect ratio beyond which to make changes
	 */
	[SerializeField]
	[Range(0f, 1f)]
	float wideAspectRatio = 0.7f;

	void Awake ()
	{
		AlphaGame.Instance.ResolutionChanged += OnResChange;
		// Read once in Awake, before OnEnable first calls OnResChange, so this always holds the
		// offset the panel started with.
		narrowLeft = zeroLeftOnWide.offsetMin.x;
	}

	void OnDestroy ()
	{
		if (AlphaGame.HasInstance) 
		{
			AlphaGame.Instance.ResolutionChanged -= OnResChange;
		}
	}

	void OnEnable ()
	{
		OnResChange();
	}

	void OnResChange ()
	{
		float aspectRatio = (float)Screen.width / (float)Screen.height;
		// Example: 720x1280 gives 0.5625, below 0.7, so the original offset stays; 1280x720 gives
		// 1.78, so left becomes 0.
		bool aspectIsNarrow = aspectRatio < wideAspectRatio;
		float left = aspectIsNarrow ? narrowLeft : 0f;
		Debug.Log("new left: " + left + " on aspect " + aspectRatio);
		zeroLeftOnWide.offsetMin = new Vector2( left, zeroLeftOnWide.offsetMin.y );
	}
}
