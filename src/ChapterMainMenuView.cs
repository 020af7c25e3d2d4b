/*
 * Puts a bear on the chapter main menu. Each time the view is enabled it spawns one at the anchor,
 * dressed in the skin of the active league boss event's cover star. The parent menu's Hiding event
 * removes it again.
 */
using UnityEngine;

class ChapterMainMenuView : MonoBehaviour {

	[SerializeField]
	private Transform bearAnchor = null;

	[SerializeField]
	private AGenericMenu parent = null;

	private AlphaBear bear = null;

	void Awake() {
		parent.Hiding += OnHide;
	}

	void OnDestroy() {
		if (parent != null) {
			parent.Hiding -= OnHide;
		}
	}

	void OnEnable() {

		this.bear = AlphaGame.Instance.boardElements.AppearAlphaBear( 0, 500, 2, 2, bearAnchor );
		bear.transform.localPosition = Vector3.zero;
		bear.transform.localScale = Vector3.one;

		var currentLeague = AlphaGame.Instance.events.ActiveLeague;
		var definition = AlphaGame.Instance.bearDB.FindBearDefinitionNamed( currentLeague.GetBossEvent().BearCoverStar );
		definition.Skin.Apply( bear );
	}

	void OnApplicationQuit() {
		bear = null;
	}


	void OnDisable() {
	}

	void OnHide() {
		// The HasInstance check skips the removal when no game instance exists, but the field is
		// cleared either way.
		if ( bear != null && AlphaGame.HasInstance ) {
			AlphaGame.Instance.boardElements.ForceDisappear( bear.gameObject );
		}
		bear = null;
	}
}
