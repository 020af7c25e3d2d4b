using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using VeldeNia.Common;

/// <summary>
/// The Animator is required because Awake fetches it and Show and Complete set triggers on it.
/// </summary>
[RequireComponent(typeof(Animator))]
public class CreditsMenu : MonoBehaviour
{
	[Serializable]
	public class Credit
	{
		public string  Name;
		
		// for now, we allow you to create your role yourself,
		// but you could build this off an enum instead if you
		// want consistency.
		public string  Role;
	}
	
	public List<Credit>  credits;
	public List<string>  copyrights;

	// Canvas group for disabling all of our controls
	[SerializeField]
	CanvasGroup  allControls;
	
	//Animator to drive our transition animations
	Animator  anim;

	// Prefab that we can fill with data.  The more, the better, right?
	[SerializeField]
	GameObject  linePrefab;
	
	// Likewise, some copyrights; feel free to shove this next to
	// your company logo anywhere on the set.
	[SerializeField]
	Text  noticePrefab;

	[SerializeField]
	ScrollRect scroller;

	ScreenStacker stacker = new ScreenStacker(ScreenStack.Type.ChildMenu);
	
	void Awake()
	{
		// Get our components
		anim  = GetComponent<Animator>();
		
		// This consumes the serialized list by removing each drawn credit, so credits is empty
		// after Awake.
		while(credits.Count > 0)
		{
			// randomize the order just because it's easy
			int index = UnityEngine.Random.Range(0, credits.Count);
			var credit = credits[index];
			credits.RemoveAt(index);
			
			// Each copy is parented beside the template, so it inherits the template's layout
			// group.
			var line = linePrefab.InstantiateGetComp<LinePrefab>();
			line.transform.SetParent(linePrefab.transform.parent);
			line.NameText.text = credit.Name;
			line.RoleText.text = credit.Role;
		}
		
		foreach(var copy in copyrights)
		{
			var line = noticePrefab.InstantiateGetComp<Text>();
			line.transform.SetParent(noticePrefab.transform.parent);
			line.text = copy;
		}
		
		// Templates are hidden only after cloning, so the clones stay active.
		noticePrefab.gameObject.SetActive(false);
		linePrefab.SetActive(false);
	}
	
	public void Show()
	{
		this.gameObject.SetActive(true);
		allControls.interactable = true;
		anim.SetTrigger("on-show");
		// Registers with the screen stack; Complete pops it with OnHide.
		stacker.OnShow( this.gameObject );

		// Back or cancel routes to Hide while the menu is open and is removed again in Complete.
		InputManager.instance.PushCancelAction(Hide);
		// A normalized position of 1 scrolls back to the top on every show.
		scroller.verticalNormalizedPosition = 1.0f;
	}
	
	public void Hide()
	{
		StartCoroutine(Complete());
	}
	
	IEnumerator Complete()
	{
		// Controls are disabled first so no input arrives during the hide transition.
		allControls.interactable = false;
		InputManager.instance.RemoveCancelAction(Hide);
		
		// Since endTime is the current time, the loop exits at once.
		float endTime = Time.unscaledTime;
		while( Time.unscaledTime < endTime )
		{
			yield return null;
		}

		stacker.OnHide();
		anim.SetTrigger("on-hide");
	}
}
