/*
 * Shows one bear choice: it sets a background sprite, and assigning a definition skins the bear
 * image, shows its container and enables the button, while null hides the container and disables
 * the button.
 */
using UnityEngine;
using UnityEngine.UI;

public class BearSelectionItem : MonoBehaviour {
	[SerializeField]
	private Image bg;
	[SerializeField]
	private GameObject bearContainer;
	[SerializeField]
	private BearImageSkeleton bear;
	[SerializeField]
	private Button btn;

	private BearDefinition def;

	public void SetBG(Sprite newBG) {
		bg.sprite = newBG;
	}

	public BearDefinition BearDef {
		get {
			return def;
		}

		set {
			def = value;

			bearContainer.SetActive(def != null);

			if (def != null) {
				bear.SkinWith(def.Skin);
			}

			btn.interactable = def != null;
		}
	}
}
