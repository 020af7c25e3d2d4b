using System;
using UnityEngine;

/// <summary>
/// A horizontal pager that snaps to one notch (child page) at a time and tells listeners which
/// notch is showing.
/// </summary>
public class ScrollSnap : MonoBehaviour
{
	public event Action<int> CurrentNotchIndexChanged;

	int currentNotchIndex;

	public int CurrentNotchIndex
	{
		get { return currentNotchIndex; }
		set
		{
			int clamped = Mathf.Clamp(value, 0, Mathf.Max(0, transform.childCount - 1));
			if (clamped == currentNotchIndex) return;
			currentNotchIndex = clamped;
			if (CurrentNotchIndexChanged != null) CurrentNotchIndexChanged(currentNotchIndex);
		}
	}
}
