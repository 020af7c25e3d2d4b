/*
 * Asset that maps each Affinity to its icon sprite. Any value not handled in the switch returns
 * null.
 */
using System;
using UnityEngine;

[Serializable]
public class AffinitiesMap : ScriptableObject {
	public Sprite HappyIcon;
	public Sprite SadIcon;
	public Sprite ScaryIcon;
	public Sprite AngryIcon;
	public Sprite BraveIcon;

	public Sprite GetSpriteForAffinity(Affinity aff) {
		switch (aff) {
			case Affinity.Happy: return HappyIcon;
			case Affinity.Angry: return AngryIcon;
			case Affinity.Sad: return SadIcon;
			case Affinity.Scary: return ScaryIcon;
			case Affinity.Brave: return BraveIcon;
			default: return null;
		}
	}
}
