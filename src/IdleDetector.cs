using System;
using UnityEngine;

/// <summary>
/// Attach to any gameobject, will raise IdleChanged when the
/// player is idle (no input) for a set number of seconds and when they wake up.
/// </summary>
public class IdleDetector : MonoBehaviour
{
	public int idleSeconds = 120;
	public KeyCode[] checkKeys = new KeyCode[] {};
	public bool checkTouches = true;
	public bool checkClicks = true;

	float idleTimer = 9999;
	public event Action<bool> IdleChanged;

	public Boolean IsIdle
	{
		get
		{
			return idleTimer <= 0;
		}
	}

	/// <summary>
	/// Reports waking only when idle was already reported, then restarts the countdown.
	/// </summary>
	void Stab()
	{
		if (IsIdle && IdleChanged != null)
		{
			IdleChanged(false);
		}
		idleTimer = idleSeconds;
	}

	void Start()
	{
		Stab();
	}

	void Update ()
	{
		if (checkTouches)
		{
			if (Input.touchCount > 0)
			{
				Stab();
			}
		}
		if (checkClicks)
		{
			if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
			{
				Stab();
			}
		}
		foreach (KeyCode keyCode in checkKeys)
		{
			if (Input.GetKeyDown(keyCode))
			{
				Stab();
			}
		}

		// Fires true once, on the frame the timer drops below zero; IsIdle then stops repeats
		// until input resets the timer.
		if (idleTimer - Time.deltaTime < 0 && !IsIdle && IdleChanged != null)
		{
			IdleChanged(true);
		}
		idleTimer -= Time.deltaTime;
	}
}
