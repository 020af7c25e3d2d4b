/*
 * Flips a boolean when pressed and reports the change. OnMouseDown sets isDown and calls Toggle.
 * isDown is cleared on release, on exit, or when a scroll starts, unless isScrollingIgnored is
 * set.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class AToggle : MonoBehaviour {

	public event Action onTap;

	public BooleanEvent onToggle;
	public bool isOn;

	[HideInInspector]
	public bool isDown;

	public bool isScrollingIgnored;

	public Func<bool> canToggle;

	void Update() {
		if (isDown && !isScrollingIgnored && InputManager.instance.StartedScrolling) {
			isDown = false;
		}
	}

	void OnMouseDown() {
		isDown = true;
		Toggle();
	}
	void OnMouseUp() {
		isDown = false;
	}
	void OnMouseExit() {
		isDown = false;
	}

	/// <summary>
	/// Does nothing while input is disallowed. onTap fires even when canToggle then blocks the
	/// flip.
	/// </summary>
	public void Toggle() {
		if (InputManager.instance.IsInputAllowed) {

			if (onTap != null) onTap();

			if (canToggle != null && !canToggle()) {
				return;
			}

			isOn = !isOn;
			onToggle.Invoke(isOn);
		}
	}
}
