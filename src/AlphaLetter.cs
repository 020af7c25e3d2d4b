/*
 * Drives one letter tile's display and input. It sets the character and turns-to-live counter
 * texts, the time-to-live skins, the frozen look, the sparkle, and the Animator bools and triggers
 * that callers fire for scoring, floating and decay. Each frame Update turns the hitbox off during
 * the listed animator states, mirrors the toggle's selection, and sets a panic flag. The Frozen
 * attribute blocks spelling and selection, suppresses panic and plays a sound on tap. Awake wires
 * the AToggle to IsSelectable and OnTap, and OnDestroy unhooks both.
 */
using System.Collections;
using System.Collections.Generic;
using DarkConfig;
using UnityEngine;
using VeldeNia;
using UnityEngine.UI;

[RequireComponent(typeof(AlphaTile))]
[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(Collider2D))]
public class AlphaLetter : MonoBehaviour
{
	/// <summary>
	/// Bit flags that can be combined; code tests them by masking, never by equality.
	/// </summary>
	public enum Attributes
	{
		None = 0,
		Frozen = 1 << 0,
		DontAgeThisTurn = 1 << 1,
	}
	
	public Text upCharacterText;
	public Text upCounterText;
	public Text upCounterTextNew;
	public Text downCharacterText;
	public Text downCounterText;
	
	public SpriteRenderer timeToLiveRenderer;
	public SpriteRenderer timeToLiveEdgeRenderer;
	
	public SpriteRenderer downSpriteRenderer;
	public Sprite downSprite;
	public Sprite downSpecialSprite;
	
	public SpriteRenderer shadowSpriteRenderer;
	
	/// <summary>
	/// Animator state names on layer 0 during which the collider is disabled.
	/// </summary>
	public string[] invalidPressStates;
	
	public Animator sparkleAnimator;
	public GameObject frozenObject;
	public Animator frozenAnimator;
	
	public Attributes TheAttributes;
	
	public List<Sprite> timeToLiveSprites;
	public List<Sprite> timeToLiveEdgeSprites;
	
	public float maxPanicTime = 10.0f;

	public void FrozenText()
	{
		upCharacterText.color = new Color( .55078125f, .796875f, .78125f);
		upCounterText.color = new Color(.36328125f, .5625f, .57421875f);
		// The new-counter text gets alpha zero here, so it stays invisible with the frozen
		// colours.
		upCounterTextNew.color = new Color(.36328125f, .5625f, .57421875f, 0f);
		
	}

	public void UnfrozenText()
	{
		upCharacterText.color = new Color( .859375f, .96875f, .87109375f);
		upCounterText.color = new Color(.859375f, .96875f, .87109375f);
		upCounterTextNew.color = new Color(.859375f, .96875f, .87109375f, 0f);
	}
	
	
	/// <summary>
	/// The flag is stored even when the object is inactive, because a coroutine cannot start there.
	/// OnEnable starts UpdateSparkling again, and that applies the stored value.
	/// </summary>
	public void SetSparkle(bool sparkle)
	{
		mSparkle = sparkle;
		if (!gameObject.activeSelf)
			return;

		StartCoroutine(UpdateSparkling());
	}
	
	public string Characters
	{
		get { return mCharacters; }
		set 
		{
			// The value must not be null, since it is upper-cased for both faces.
			if (mCharacters == value)
				return;
			
			mCharacters = value;
			upCharacterText.text = mCharacters.ToUpper();
			downCharacterText.text = mCharacters.ToUpper();
		}
	}
	
	public int TurnsToLive
	{
		get
		{
			return mTurnsToLive;
		}
		set
		{
			// Always passes the value to VisualTurnsToLive, which refreshes the text and skin only
			// if the displayed value differs.
			mTurnsToLive = value;
			VisualTurnsToLive = mTurnsToLive;
		}
	}
	
	public int VisualTurnsToLive
	{
		get
		{
			return mVisualTurnsToLive;
		}
		set
		{
			if (mVisualTurnsToLive == value)
				return;

			mVisualTurnsToLive = value;
			SetCounterText(mVisualTurnsToLive);
			RefreshSkinFromTimeToLive();
		}
	}
	
	public bool IsSelectable
	{
		get
		{
			return GetComponent<Collider2D>().enabled && gameObject.activeInHierarchy && IsSpellable;
		}
	}
	
	public bool IsSpellable
	{
		get
		{
			return (TheAttributes & Attributes.Frozen) == 0;
		}
	}
	
	public AlphaTile Tile { get; private set; }
	
	string mCharacters;
	int mTurnsToLive;
	int mVisualTurnsToLive;
	Animator anim;
	Collider2D fingerHitbox;
	bool mSparkle;

	/// <summary>
	/// The "new" text reads one lower. For example, 3 gives "3", "3" and "2".
	/// </summary>
	public void SetCounterText(int TimeToLive)
	{ 
		upCounterText.text = TimeToLive + "";
		downCounterText.text = TimeToLive + "";
		upCounterTextNew.text = (TimeToLive - 1) + "";
	}
	
	public void MatchTexts ()
	{
		// The explicit SetCounterText covers the case where the visual value was already equal and
		// the setter returned early. The new text then shows the real count instead of one less.
		VisualTurnsToLive = mTurnsToLive;
		SetCounterText(mVisualTurnsToLive);
		upCounterTextNew.text = mTurnsToLive + "";
	}
	
	void Awake()
	{
		Tile = GetComponent<AlphaTile>();
		anim = GetComponent<Animator>();
		fingerHitbox = GetComponent<Collider2D>();
		
		AToggle toggle = GetComponent<AToggle>();
		// The toggle asks this delegate before switching, so frozen, disabled or inactive letters
		// cannot be selected.
		toggle.canToggle = () => { return  IsSelectable; };
		toggle.onTap += OnTap;
	}
	
	void OnDestroy()
	{
		AToggle toggle = GetComponent<AToggle>();
		if (toggle != null)
		{
			toggle.canToggle = null;
			toggle.onTap -= OnTap;
		}
	}
	
	void OnReset(GameObject self)
	{
		// Animator parameters are reset only while the object is active. The sprite and frozen
		// visuals are reset either way.
		if (gameObject.activeSelf)
		{
			anim.SetBool("prescore",false);
			anim.SetBool("score", false);
			anim.SetBool("float", false);
			anim.ResetTrigger("decay");
		}
	
		SetSpecial(false);
		frozenObject.SetActive(false);
		UnfrozenText();
	}
	
	public void SetSpecial(bool v)
	{
		if(v)
		{
			downSpriteRenderer.sprite = downSpecialSprite;
		}
		else
			downSpriteRenderer.sprite = downSprite;
	}
	
	void OnEnable()
	{
		StartCoroutine(UpdateSparkling());
		
		anim.SetTrigger("reset");
		
		ResetAnimBeforeDisappear resetAnim = GetComponent<ResetAnimBeforeDisappear>();
		if (resetAnim != null)
			resetAnim.ResetStarted += OnReset;
	}
	
	public void OnAppeared()
	{
		if ((TheAttributes & Attributes.Frozen) != 0)
		{
			frozenObject.SetActive(true);
			FrozenText();
		}
	}
	
	public void AnimateThaw()
	{
		if (frozenAnimator != null && frozenAnimator.isActiveAndEnabled)
			frozenAnimator.SetTrigger("thaw");
		UnfrozenText();
	}
	
	void OnDisable()
	{
		if (Log.LogSpawns)
			Debug.Log("completed despawn letter object " + gameObject.name);
	}
	
	void OnTap()
	{
		if ((TheAttributes & Attributes.Frozen) != 0)
			SingletonBehaviour<SoundManager>.Instance.FrozenTileTouched.Play();
	}
	
	void Update ()
	{
		bool allowInput = !IsInInvalidPressState();
		
		fingerHitbox.enabled = allowInput;
		
		anim.SetBool("selected", GetComponent<AToggle>().isOn);
		
		// Panic starts in a timed match once the seconds left fall in (0, maxPanicTime], for
		// example 7.5 with the default 10. It also starts when one turn is shown.
		bool panic = SingletonBehaviour<AlphaMatch>.HasInstance && 
				SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.IsTimed && 
				SingletonBehaviour<AlphaMatch>.Instance.secondsLeft > 0.0 &&
				SingletonBehaviour<AlphaMatch>.Instance.secondsLeft <= maxPanicTime;
		
		panic |= mVisualTurnsToLive == 1;
		
		// Without a match instance, only this check is skipped, so the turn-based panic still
		// applies.
		if (SingletonBehaviour<AlphaMatch>.HasInstance && SingletonBehaviour<AlphaMatch>.Instance.CurrentState != AlphaMatch.State.Playing)
			panic = false;
		
		if ((TheAttributes & Attributes.Frozen) != 0)
			panic = false;
		
		anim.SetBool("panic!", panic);
	}
	
	bool IsInInvalidPressState()
	{
		// Only the current state of layer 0 is compared, one name at a time.
		for (int i = 0; i < invalidPressStates.Length; i++)
		{
			string state = invalidPressStates[i];
			if (anim.GetCurrentAnimatorStateInfo(0).IsName(state))
				return true;
		}
		return false;
	}
	
	public bool IsSelected
	{
		get
		{
			return GetComponent<AToggle>().isOn;
		}
	}
	
	public void RefreshSkinFromTimeToLive()
	{
		if (timeToLiveSprites.Count > 0)
		{
			// The index is clamped into the list. For example, 2 turns gives index 1, 0 turns
			// gives index 0, and 5 turns with 3 sprites gives index 2.
			int backSkinIndex = Mathf.Max(0, Mathf.Min(mVisualTurnsToLive - 1, timeToLiveSprites.Count - 1));
			timeToLiveRenderer.sprite = timeToLiveSprites[backSkinIndex];
		}
		
		if (timeToLiveEdgeSprites.Count > 0)
		{
			int edgeSkinIndex = Mathf.Max(0, Mathf.Min(mVisualTurnsToLive - 1, timeToLiveEdgeSprites.Count - 1));
			timeToLiveEdgeRenderer.sprite = timeToLiveEdgeSprites[edgeSkinIndex];
		}
	}
	
	public void SetPreScore()
	{
		anim.SetBool("prescore",true);	
	}
	
	public void SetScore()
	{
		anim.SetBool("score",true);
	}
		
	public void SetFloat(GameObject floatTarget)
	{
		anim.SetBool("float", true);
		
		// The letter "h" starts a per-frame state logger that only prints while LogSpawns is on.
		// It runs until Unity stops the object's coroutines.
		if(Characters == "h")
			StartCoroutine(WatchState());
	}
	  
	public void SetDecay()
	{
		anim.SetTrigger("decay");
	}

	public void SetCountdown()
	{
		anim.SetTrigger("countdown");
	}
	
	public void SetCountdownDecay()
	{
		anim.SetTrigger("countdown_decay");
	}

	public void SetDecayTutorial()
	{
		anim.SetTrigger("decay_tutorial");
	}
	
	IEnumerator WatchState ()
	{
		while (true)
		{
			if (Log.LogSpawns)
				Debug.Log(Characters + " anim state " + anim.GetCurrentAnimatorStateInfo(0).fullPathHash);
			yield return null;
		}
	}
	
	IEnumerator UpdateSparkling ()
	{
		// Random.Range with ints excludes the upper end, so turning the sparkle on waits 0 to 29
		// frames. Turning it off applies at once.
		int delay = mSparkle ? Random.Range(0,30) : 0;
		while (delay-- > 0)
			yield return null;
		sparkleAnimator.SetBool("sparkle", mSparkle);
	}
}
