/*
 * Copies a letter skin's sprite lists and sprites onto the AlphaLetter of a given GameObject, then
 * refreshes its look.
 */
using System.Collections.Generic;
using UnityEngine;

public class SkinAlphaLetter : MonoBehaviour
{
	public List<Sprite> timeToLiveSprites;

	public List<Sprite> timeToLiveEdgeSprites;

	public Sprite down;

	public Sprite downSpecial;

	public Sprite shadow;

	public void Apply(GameObject g)
	{
		// The object must carry an AlphaLetter, and the down sprite is both shown now and stored
		// in downSprite.
		AlphaLetter component = g.GetComponent<AlphaLetter>();
		component.timeToLiveSprites = this.timeToLiveSprites;
		component.timeToLiveEdgeSprites = this.timeToLiveEdgeSprites;
		component.downSpriteRenderer.sprite = this.down;
		component.downSprite = this.down;
		component.downSpecialSprite = this.downSpecial;
		component.shadowSpriteRenderer.sprite = this.shadow;
		component.RefreshSkinFromTimeToLive();
	}
}
