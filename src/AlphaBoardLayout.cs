using UnityEngine;
using System.Collections.Generic;

// Scales/offsets the board to fit in a given aspect ratio
[RequireComponent (typeof(RectTransform))]
public class AlphaBoardLayout : MonoBehaviour {

 	/// <summary>
        /// The aspect ratio enum -- CONSTRAINT: Portrait must come after Landscape ratios so IsLandscape works correctly.
        /// </summary>
	public enum AspectRatio
	{
		LandscapeFat,
		Landscape,
		LandscapeThin,
		PortraitFat,
		Portrait,
		PortraitThin // Most useful on a phone in a case?
	}

	// LayoutInfo -- descriptive struct that includes scale factor & vertical offset that need to be applied to the boardview
	[System.Serializable]
	public struct LayoutInfo {
		public AspectRatio aspect;

		// Use shorthand position if we have a standard offset for all boards (just set here) or custom for each specific layout (something must be set specific for each board)
		public float verticalOffset;
		public float scaleFactor;
       
        	public bool IsLandscape() { 
			return aspect == AspectRatio.Landscape || aspect == AspectRatio.LandscapeThin || aspect == AspectRatio.LandscapeFat;
		}
	}

	public LayoutInfo CurrentLayout { get; private set; }


	/// <summary>
	/// Optional layout overrides
	/// </summary>
	[SerializeField] private LayoutInfo[] layoutInfos = null;

	Dictionary<AspectRatio, LayoutInfo> layoutsMap;

	void Awake() {
		// Initialize the map
		layoutsMap = new Dictionary<AspectRatio, LayoutInfo> ();
		foreach (LayoutInfo info in layoutInfos) {
			// Add throws if two entries share an aspect, so each aspect may appear at most once in
			// layoutInfos.
			layoutsMap.Add (info.aspect, info);

		}

		// Remember original offset
		originalOffset = GetComponent<RectTransform> ().localPosition.y;

		// Refresh
		RefreshLayout();

		// Subscribed only after the first refresh; OnDestroy removes this handler again.
		SingletonBehaviour<AlphaGame>.Instance.ResolutionChanged += RefreshLayout; 
	}

        	float originalOffset;

	/// <summary>
	/// Refresh the current board layout - to be called on startup and on new match restart.
	/// </summary>
	public void RefreshLayout() {
		// Should compare cameraAspect to boardAspect - reduce board to make it fit (never enlarge)
		RectTransform rt = GetComponent<RectTransform>();
		float cameraAspect = (float)Screen.width / (float)Screen.height;

		AspectRatio aspect = AspectRatio.Portrait;
		// Portrait - compare camera aspect to 3:4 and 5:8 and pick the layout closest
		if (Screen.width < Screen.height) {
			aspect = AspectRatio.Portrait;
			// For example, 768x1024 gives 0.75 (PortraitFat) and 1080x1920 gives 0.5625
			// (PortraitThin).
			if(cameraAspect >= 3.0f/4f) {
				aspect = AspectRatio.PortraitFat;
			}
			else if(cameraAspect <= 5.0f/8f) {
				aspect = AspectRatio.PortraitThin;
			}

		}
		else {
			// Landscape - compare to roughly 4:3 and 16:10
			aspect = AspectRatio.Landscape;
			if(cameraAspect <= 1.334f) {
				aspect = AspectRatio.LandscapeFat;
			}
			else if(cameraAspect >= 1.6f) {
				aspect = AspectRatio.LandscapeThin;
			}

		}

		
		if (layoutsMap.ContainsKey(aspect)) {
			CurrentLayout = layoutsMap[aspect];
			

		}


		// No override for this aspect - fall back to defaults
		else {
			CurrentLayout = new LayoutInfo() { verticalOffset = 0, scaleFactor = 1.0f , aspect = aspect };
		}



		// Scale and position are reset from their base values, so repeated refreshes never
		// compound.
		rt.localScale = Vector3.one;

		rt.localPosition = Vector3.up * (originalOffset + CurrentLayout.verticalOffset);

		AlphaMatchDefinition matchDef = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition;
		if( matchDef != null ) {
			// Portrait swaps the limits: 7 columns by 8 rows instead of 8 by 7.
			int boardMaxX = CurrentLayout.IsLandscape() ? 8 : 7;
			int	boardMaxY = CurrentLayout.IsLandscape() ? 7 : 8;
			if(matchDef.BoardSize.x > boardMaxX || matchDef.BoardSize.y > boardMaxY) {
				// Figure out ratio	
				float scale = Mathf.Min( boardMaxX / (float)matchDef.BoardSize.x, boardMaxY / (float)matchDef.BoardSize.y );
				// For example, a 9x7 board in landscape gives min(8/9, 7/7) = 0.889.
				rt.localScale = new Vector3( scale, scale, 1f );

				// Adjust position
				if(CurrentLayout.IsLandscape()) {
					if( matchDef.BoardSize.y > boardMaxY ) {
						// Adjust back down a bit since we can only fit 7 in an 8 game space, and we need to lift up based on size increment
						if( matchDef.BoardBounds.Max.y > matchDef.BoardBounds.Min.y * -1 ) {
							// Moves down by half a row spacing per row over the limit. For
							// example, 9 rows in landscape give 0.5 * ySpacing.
							float adjust = SingletonBehaviour<AlphaMatch>.Instance.alphaBoard.ySpacing * (matchDef.BoardSize.y - boardMaxY) * 0.5f;
							rt.localPosition -= Vector3.up * adjust;
						}
					}
				}
					
			}

			// Adjust for tutorial thing
			if( matchDef.IsTutorial || matchDef.IsTutorialFirstRock ) {
				if(!PlatformSpecifics.AllowsLandscape()) {
					// Push up a bit -- for cost text
					float amt = SingletonBehaviour<AlphaMatch>.Instance.alphaBoard.ySpacing * CurrentLayout.scaleFactor;
					rt.localPosition += Vector3.up * amt;
				}

			}
		}

		// Apply scale factor after
		rt.localScale *= CurrentLayout.scaleFactor;
	}

	public void MatchTutorialThing(Transform transf) {
		transf.localScale = Vector3.one * CurrentLayout.scaleFactor;
		Vector3 pos = transf.localPosition;
		// Dividing by scaleFactor requires it to be non-zero.
		pos.y += CurrentLayout.verticalOffset / CurrentLayout.scaleFactor;

		if(PlatformSpecifics.AllowsLandscape()) {
			// Makes space for it oddly - shouldn't know about whether we're in layout/layout, etc
			pos.y -= SingletonBehaviour<AlphaMatch>.Instance.alphaBoard.ySpacing * CurrentLayout.scaleFactor;
		}

		transf.localPosition = pos;
	}

	void OnDestroy() {
		// Skips unsubscribing when no AlphaGame instance exists.
		if (SingletonBehaviour<AlphaGame>.HasInstance) {
			SingletonBehaviour<AlphaGame>.Instance.ResolutionChanged -= RefreshLayout;
		}
	}
}
