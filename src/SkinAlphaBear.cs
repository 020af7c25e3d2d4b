/*
 * Holds one bear skin's sprites and applies them to an AlphaBear. Apply assigns each part's
 * sprite, lets right-side parts and right-hand back tiles reuse the left sprite mirrored when
 * their own is missing, rebuilds the back, and hides renderers left without a sprite. Mirrored
 * parts are turned 180 degrees about Y and registered with the bear as forced rotation sprites, so
 * the bear must be stored before any mirroring happens.
 */
using UnityEngine;

public class SkinAlphaBear : ScriptableObject
{
	public Sprite armLeft;

	public Sprite armRight;

	public Sprite earLeft;

	public Sprite earRight;

	public Sprite eyeHappyLeft;

	public Sprite eyeHappyRight;

	public Sprite eyeLeft;

	public Sprite eyeRight;

	public Sprite eyeBrowLeft;

	public Sprite eyeBrowRight;

	public Sprite legLeft;

	public Sprite legRight;

	public Sprite bearMouth;

	public Sprite bearMouthBlank;

	public Sprite bearMouthGrowl;

	public Sprite bearMouthSing;

	public Sprite bearMusicNote1;

	public Sprite bearMusicNote2;

	public Sprite bearShadow;

	public Sprite bearTileB;

	public Sprite bearTileBL;

	public Sprite bearTileBR;

	public Sprite bearTileC;

	public Sprite bearTileL;

	public Sprite bearTileR;

	public Sprite bearTileT;

	public Sprite bearTileTL;

	public Sprite bearTileTR;

	public Sprite hat;

	public Sprite accessory;

	private AlphaBear alphaBear;

	public void Apply(AlphaBear a)
	{
		// The bear is stored first because SetMirrorSprite registers mirrored renderers with it,
		// and ClearRotationSprites runs before any of those registrations.
		this.alphaBear = a;
		a.ClearRotationSprites();
		a.currentSkin = this;
		a.armLeft.sprite = this.armLeft;
		this.SetMirrorSprite(this.armRight, this.armLeft, a.armRight);
		a.earLeft.sprite = this.earLeft;
		this.SetMirrorSprite(this.earRight, this.earLeft, a.earRight);
		a.eyeLeft.sprite = this.eyeLeft;
		a.eyeHappyLeft.sprite = this.eyeHappyLeft;
		a.eyebrowLeft.sprite = this.eyeBrowLeft;
		this.SetMirrorSprite(this.eyeRight, this.eyeLeft, a.eyeRight);
		this.SetMirrorSprite(this.eyeHappyRight, this.eyeHappyLeft, a.eyeHappyRight);
		this.SetMirrorSprite(this.eyeBrowRight, this.eyeBrowLeft, a.eyebrowRight);
		a.legLeft.sprite = this.legLeft;
		this.SetMirrorSprite(this.legRight, this.legLeft, a.legRight);
		a.bearMouth.sprite = this.bearMouth;
		a.bearMouthBlank.sprite = this.bearMouthBlank;
		a.bearMouthGrowl.sprite = this.bearMouthGrowl;
		a.bearMouthSing.sprite = this.bearMouthSing;
		a.bearMusicNote1.sprite = this.bearMusicNote1;
		a.bearMusicNote2.sprite = this.bearMusicNote2;
		a.bearShadow.sprite = this.bearShadow;
		a.hat.sprite = this.hat;
		a.accessory.sprite = this.accessory;
		a.back.b = this.bearTileB;
		a.back.bl = this.bearTileBL;
		bool isBRMissing = this.bearTileBR == null;
		// With no BR tile, BL is reused and flagged for mirroring, and R and TR follow the same
		// rule.
		a.back.br = (isBRMissing ? this.bearTileBL : this.bearTileBR);
		a.back.isBRMirror = isBRMissing;
		a.back.c = this.bearTileC;
		a.back.l = this.bearTileL;
		bool isRMissing = this.bearTileR == null;
		a.back.r = (isRMissing ? this.bearTileL : this.bearTileR);
		a.back.isRMirror = isRMissing;
		a.back.t = this.bearTileT;
		a.back.tl = this.bearTileTL;
		bool isTRMissing = this.bearTileTR == null;
		a.back.tr = (isTRMissing ? this.bearTileTL : this.bearTileTR);
		a.back.isTRMirror = isTRMissing;
		// The back is rebuilt only after all tiles and mirror flags are set.
		a.back.Clear();
		a.back.Create(a);
		foreach (SpriteRenderer spriteRenderer in new SpriteRenderer[]
		{
			a.armLeft,
			a.armRight,
			a.earLeft,
			a.earRight,
			a.eyeLeft,
			a.eyeRight,
			a.eyeHappyLeft,
			a.eyeHappyRight,
			a.eyebrowLeft,
			a.eyebrowRight,
			a.legLeft,
			a.legRight,
			a.bearMouth,
			a.bearMouthBlank,
			a.bearMouthGrowl,
			a.bearMouthSing,
			a.bearMusicNote1,
			a.bearMusicNote2,
			a.bearShadow,
			a.hat,
			a.accessory
		})
		{
			// Parts with no sprite in this skin, such as a skin without a hat, are hidden.
			spriteRenderer.enabled = (spriteRenderer.sprite != null);
		}
	}

	/// <summary>
	/// A present native sprite is shown with its rotation reset to zero, which undoes an earlier
	/// skin's mirroring. Otherwise the other side's sprite is shown turned 180 degrees about Y and,
	/// once a bear is stored, registered with it.
	/// </summary>
	private void SetMirrorSprite(Sprite nativeSprite, Sprite mirroredSprite, SpriteRenderer target)
	{
		bool isMirrored = nativeSprite == null;
		target.sprite = (isMirrored ? mirroredSprite : nativeSprite);
		target.transform.localEulerAngles = ((!isMirrored) ? Vector3.zero : new Vector3(0f, 180f, 0f));
		if (isMirrored && this.alphaBear != null)
		{
			this.alphaBear.AddForcedRotationSprite(target);
		}
	}
}
