/*
 * While enabled, registers this object with a ScreenStacker of the configured screen type; it
 * shows on enable and hides on disable.
 */
using UnityEngine;

public class ActivationDialog : MonoBehaviour {
	ScreenStacker helper;
	[SerializeField]
	ScreenStack.Type screenType = ScreenStack.Type.ChildMenu;

	void Awake() {
		helper = new ScreenStacker(screenType);
	}

	void OnEnable() {
		helper.OnShow(gameObject);
	}

	void OnDisable() {
		helper.OnHide();
	}
}
