/*
 * Lays out and animates a bear's sprite rig on an AlphaTile of any width and height. Rescale fits
 * the transform and the collider to the tile. When isDirty is set, Update rebuilds the back grid
 * and stretches both content rects to match it. OnReset, hooked to ResetAnimBeforeDisappear,
 * clears sprites, the skin and click listeners. The remaining methods set Animator parameters,
 * play sounds and toggle a silhouette, and LateUpdate overrides the rotation of registered
 * sprites.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(AlphaTile))]
public class AlphaBear : MonoBehaviour {
	public SpriteRenderer armLeft;
	public SpriteRenderer armRight;
	public SpriteRenderer earLeft;
	public SpriteRenderer earRight;
	public SpriteRenderer eyeLeft;
	public SpriteRenderer eyeHappyLeft;
	public SpriteRenderer eyebrowLeft;
	public SpriteRenderer eyeRight;
	public SpriteRenderer eyeHappyRight;
	public SpriteRenderer eyebrowRight;
	public SpriteRenderer legLeft;
	public SpriteRenderer legRight;
	public SpriteRenderer bearMouth;
	public SpriteRenderer bearMouthBlank;
	public SpriteRenderer bearMouthGrowl;
	public SpriteRenderer bearMouthSing;
	public SpriteRenderer bearMusicNote1;
	public SpriteRenderer bearMusicNote2;
	public SpriteRenderer bearShadow;
	public SpriteRenderer hat;
	public SpriteRenderer accessory;

	public ScaleGrid back;
	public RectTransform rectContent;
	public RectTransform rectContent2;
	public TransformScaled transformScaled;
	public SkinAlphaBear currentSkin;
	public Transform phoneBone;

	/// <summary>
	/// These defaults are captured in Awake, so each layout pass starts from the prefab values
	/// instead of compounding earlier changes.
	/// </summary>
	Vector3 defaultLocalScale;
	Vector2 defaultRectOffsetMin;
	Vector2 defaultRectOffsetMax;
	Vector3 defaultBackLocalPos;
	
	/// <summary>
	/// Created on first use. Holds transforms whose rotation LateUpdate overrides every frame.
	/// </summary>
	List<Transform> forcedRotationSprites;
	/// <summary>
	/// When true, the next Update runs a full layout pass and then clears it.
	/// </summary>
	private bool isDirty = true;
	
	public AlphaTile Tile { get; private set; }

	/// <summary>
	/// Replaced in OnEnable by the pedestal shadow colour from the menu background.
	/// </summary>
	private Color silhouetteColor = Color.grey;

	void Awake() {
		Tile = GetComponent<AlphaTile>();
		defaultLocalScale = transform.localScale;
		defaultRectOffsetMax = rectContent.offsetMax;
		defaultRectOffsetMin = rectContent.offsetMin;
		defaultBackLocalPos = back.transform.localPosition;
	}

	/// <summary>
	/// Clears any silhouette, rescales right away, and marks the layout dirty so the next Update
	/// rebuilds the back.
	/// </summary>
	void OnEnable() {
		SetSilhouette(false);
		bearShadow.color = Color.white;
		silhouetteColor = SingletonBehaviour<AlphaGame>.Instance.menuBg.PedestalShadowColor;

		isDirty = true;
		Rescale();
		ResetAnimBeforeDisappear comp = GetComponent<ResetAnimBeforeDisappear>();
		if (comp != null) {
			comp.ResetStarted += OnReset;
		}
	}

	/// <summary>
	/// Returns the bear to a blank state. The collider is re-enabled only while the object is
	/// active. isDirty is cleared, so no layout pass runs until the next OnEnable.
	/// </summary>
	void OnReset(GameObject self) {
		if (gameObject.activeSelf && GetComponent<BoxCollider2D>() != null) {
			GetComponent<BoxCollider2D>().enabled = true;
		}
		AButton button = GetComponent<AButton>();
		if (button != null) {
			button.onClick.RemoveAllListeners();
		}

		ClearRotationSprites();
		currentSkin = null;
		armLeft.sprite = null;
		armRight.sprite = null;
		earLeft.sprite = null;
		earRight.sprite = null;
		eyeLeft.sprite = null;
		eyeHappyLeft.sprite = null;
		eyebrowLeft.sprite = null;
		eyeRight.sprite = null;
		eyeHappyRight.sprite = null;
		eyebrowRight.sprite = null;
		legLeft.sprite = null;
		legRight.sprite = null;
		bearMouth.sprite = null;
		bearMouthBlank.sprite = null;
		bearMouthGrowl.sprite = null;
		bearMouthSing.sprite = null;
		bearMusicNote1.sprite = null;
		bearMusicNote2.sprite = null;
		bearShadow.sprite = null;
		hat.sprite = null;
		accessory.sprite = null;

		GetComponent<IsometricSorter>().OnResetting();
		back.ForgetSprites();
		isDirty = false;
	}

	void Update() {
		if (!isDirty) {
			return;
		}

		Rescale();
		back.Create(this);

		Vector3 backLocalPos = defaultBackLocalPos;
		// Raises the back by half its height times 85, the same per-cell factor the collider size
		// uses.
		backLocalPos.y += back.height * 85.0f / 2;
		back.transform.localPosition = backLocalPos;

		Vector2 rectOffsetMin = defaultRectOffsetMin;
		// Default offsets are scaled by half the back's size: a 2x2 back keeps the defaults, and a
		// 4x2 back doubles x.
		rectOffsetMin.x *= (back.width / 2.0f);
		rectOffsetMin.y *= (back.height / 2.0f);
		rectContent.offsetMin = rectOffsetMin;
		rectContent2.offsetMin = rectOffsetMin;

		Vector2 rectOffsetMax = defaultRectOffsetMax;
		rectOffsetMax.x *= (back.width / 2.0f);
		rectOffsetMax.y *= (back.height / 2.0f);
		rectContent.offsetMax = rectOffsetMax;
		rectContent2.offsetMax = rectOffsetMax;
		
		rectContent2.transform.localPosition = backLocalPos;

		// The ratio of the short side to the long side. A square gives 1; a 7x1 tile, whose back
		// is doubled to 14x2, gives 2/14.
		int shorter = Mathf.Min(back.width, back.height);
		int longer = Mathf.Max(back.width, back.height);
		transformScaled.scaler = 1.0f * shorter / longer;
		
		isDirty = false;
	}

	/// <summary>
	/// Copies the tile size to the back. A tile that is one cell wide or tall gets a halved
	/// transform and a back of double size. The scale then fits the back plus a 0.2 margin into the
	/// tile size minus 0.1.
	/// </summary>
	void Rescale() {
		back.width = Tile.width;
		back.height = Tile.height;

		transform.localScale = defaultLocalScale;

		if (Tile.width == 1 || Tile.height == 1) {
			Vector3 localScale = transform.localScale;
			localScale.x = 0.5f;
			localScale.y = 0.5f;
			transform.localScale = localScale;
			back.width *= 2;
			back.height *= 2;
		}

		// Example: a 2x2 tile at scale 1 gives desired 1.9 over real 2.2, so x scales by about
		// 0.86. A 1x7 tile gives 0.9 over (2 + 0.2) × 0.5 = 1.1, so x scales to about 0.41.
		float desiredTileWidth = Tile.width - 0.10f;
		float realTileWidth = ( back.width + 0.20f ) * transform.localScale.x;
		float desiredTileHeight = Tile.height - 0.10f;
		float realTileHeight = ( back.height + 0.20f ) * transform.localScale.y;

		Vector3 newLocalScale = transform.localScale;
		newLocalScale.x *= desiredTileWidth / realTileWidth;
		newLocalScale.y *= desiredTileHeight / realTileHeight;
		transform.localScale = newLocalScale;

		if (GetComponent<BoxCollider2D>() != null) {
			// Example: a 2x2 tile gives a collider of 161.5 by 161.5.
			GetComponent<BoxCollider2D>().size = new Vector2(desiredTileWidth * 85, desiredTileHeight * 85);
		}
	}

	public void DisableCollider() {
		if (GetComponent<BoxCollider2D>() != null) {
			GetComponent<BoxCollider2D>().enabled = false;
		}
	}

	/// <summary>
	/// The score depends only on the tile size, through the current match definition.
	/// </summary>
	public int GetScore() {
		AlphaTile tile = GetComponent<AlphaTile>();
		return SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.GetBaseBearScore(tile.width, tile.height);
	}

	public void MergeOut() {
		// Sets the "reset" trigger, which Hatch clears before setting "hatched".
		GetComponent<Animator>().SetTrigger("reset");
	}

	public void Hatch() {
		// allow an anim state machine condition to check if it's been hatched previously
		GetComponent<Animator>().ResetTrigger("reset");
		GetComponent<Animator>().SetTrigger("hatched");
	}

	public void SetMerge() {
		GetComponent<Animator>().SetBool("merge", true);
	}

	public void SetScore() {
		GetComponent<Animator>().SetBool("score", true);
	}

	public void SoundBearSing() {
		SingletonBehaviour<SoundManager>.Instance.BearSing.Play();
	}

	public void SoundBearScratch() {
		SingletonBehaviour<SoundManager>.Instance.BearScratch.Play();
	}

	public void SoundBearGrowl() {
		SingletonBehaviour<SoundManager>.Instance.BearGrowl.Play();
	}

	public void SoundBearHop() {
		SingletonBehaviour<SoundManager>.Instance.BearHop.Play();
	}

	public void SoundBearQuiry() {
		SingletonBehaviour<SoundManager>.Instance.BearQuiry.Play();
	}

	public void SoundBearWakes() {
		SingletonBehaviour<SoundManager>.Instance.BearWakes.Play();
	}

	/// <summary>
	/// True tints every sprite with silhouetteColor, hides the shadow and blocks idle animation;
	/// false undoes all three.
	/// </summary>
	public void SetSilhouette(bool isSilhoutted) {
		var component = GetComponent<SetAlphaChildren>();
		if (isSilhoutted) {
			component.ForceSpriteCol(silhouetteColor);
			bearShadow.gameObject.SetActive(false);
		} else {
			component.ResetSpriteCol();
			bearShadow.gameObject.SetActive(true);
		}
		GetComponent<BearAnimationMediator>().IsIdleAllowed = !isSilhoutted;
	}

	/// <summary>
	/// Adding a sprite that is already registered has no effect.
	/// </summary>
	public void AddForcedRotationSprite(SpriteRenderer spr) {
		if (forcedRotationSprites == null) {
			forcedRotationSprites = new List<Transform>();
		}

		Transform sprt = spr.transform;
		if (forcedRotationSprites.Contains(sprt)) {
			return;
		}
		forcedRotationSprites.Add(sprt);
	}

	public void RemoveForcedRotationSprite(SpriteRenderer spr) {
		if (forcedRotationSprites == null) {
			return;
		}
		forcedRotationSprites.Remove(spr.transform);
	}

	public void ClearRotationSprites() {
		if (forcedRotationSprites == null) {
			return;
		}
		forcedRotationSprites.Clear();
	}

	/// <summary>
	/// Runs after animation each frame. Each registered sprite keeps its x angle, has its y angle
	/// forced to 180, and has its current z angle negated.
	/// </summary>
	void LateUpdate() {
		if (forcedRotationSprites == null) {
			return;
		}

		for (int i = 0; i < forcedRotationSprites.Count; i++) {
			Transform sprt = forcedRotationSprites[i];
			sprt.localEulerAngles = new Vector3(
				sprt.localEulerAngles.x,
				180.0f,
				-sprt.localEulerAngles.z
			);
		}
	}
}
