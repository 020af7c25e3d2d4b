/*
 * Switches this menu between a chapter-select submenu and an event list, and keeps the input
 * manager's cancel actions in step with whichever view is showing. Changes the player starts go
 * through a white-curtain fade first. Chapter select is used only when the highest unlocked league
 * index is above 0 and the menu mode is Chapter. Otherwise ReturnToChapterSelect goes straight
 * back to the top menu.
 */
using UnityEngine;

[RequireComponent(typeof(AGenericMenu))]
class ChapterSubmenuController : MonoBehaviour
{
	[SerializeField]
	ModeMenuController mainMenu;
	[SerializeField]
	GameObject eventMenu;
	[SerializeField]
	AGenericMenu chapterSelectMenu;

	AGenericMenu thisMenu;
	
	public void ReturnToChapterSelect()
	{
		if(IsChapterSelectUsed)
		{
			StartCoroutine(AlphaMenu.Instance.WhiteCurtainThen(ShowChapterSelect));
		}
		else
		{
			mainMenu.TransitionBackToTopMenu();
		}
	}
	
	public void TransitionToChapter(int chapterIndex)
	{
		StartCoroutine(AlphaMenu.Instance.WhiteCurtainThen(() => {
			AlphaGame.Instance.events.SetLeagueIndex(chapterIndex);
			ShowEventList();
		}));
	}

	void Awake()
	{
		// Both child views start inactive so that OnAppear or the mode callbacks decide which one
		// becomes visible.
		chapterSelectMenu.gameObject.SetActive(false);
		eventMenu.SetActive(false);
		
		thisMenu = GetComponent<AGenericMenu>();
		thisMenu.Hiding += OnHide;
		thisMenu.Appeared += OnAppear;
	}
	
	void OnDestroy()
	{
		if(thisMenu != null)
		{
			thisMenu.Hiding -= OnHide;
			thisMenu.Appeared -= OnAppear;
		}
	}
	
	void OnHide()
	{
		EnsureRunning(chapterSelectMenu, false);
		// Drops both cancel actions so neither can fire while another menu is in front.
		InputManager.instance.RemoveCancelAction(mainMenu.TransitionBackToTopMenu);
		InputManager.instance.RemoveCancelAction(ReturnToChapterSelect);
	}
	
	bool IsChapterSelectUsed
	{
		get { return AlphaGame.Instance.events.MaxUnlockedLeagueIndex > 0 && AlphaGame.CurrentMenuMode == MenuMode.Chapter; }
	}
	
	void OnAppear()
	{
		// An event list that is already active is kept, so only a fresh appearance falls back to
		// chapter select.
		if(!eventMenu.activeSelf)
		{
			ShowChapterSelect();
		}
	}
	
	void OnMenuModeEnter()
	{
		if(IsChapterSelectUsed)
		{
			ShowChapterSelect();
		}
		else
		{
			ShowEventList();
		}
	}
	
	void OnMenuModeUnsuspend()
	{
		ShowEventList();
	}
	
	void EnsureRunning(AGenericMenu menu, bool isRunning)
	{
		if(isRunning)
		{
			if(!menu.gameObject.activeSelf)
			{
				StartCoroutine(menu.Execute());
			}
		}
		else
		{
			if(menu.gameObject.activeSelf)
			{
				menu.Hide();
			}
		}
	}
	
	void ShowChapterSelect()
	{
		// Removing before pushing leaves exactly one entry on the cancel stack, however often this
		// runs.
		InputManager.instance.RemoveCancelAction(mainMenu.TransitionBackToTopMenu);
		InputManager.instance.PushCancelAction(mainMenu.TransitionBackToTopMenu);
		EnsureRunning(chapterSelectMenu, true);
		InputManager.instance.RemoveCancelAction(ReturnToChapterSelect);
		eventMenu.SetActive(false);
	}

	void ShowEventList()
	{
		// The chapter-select cancel is dropped here, and the return-to-chapter cancel is pushed
		// once at the end by the same remove-then-push pattern.
		InputManager.instance.RemoveCancelAction(mainMenu.TransitionBackToTopMenu);
		EnsureRunning(chapterSelectMenu, false);
		eventMenu.SetActive(true);
		InputManager.instance.RemoveCancelAction(ReturnToChapterSelect);
		InputManager.instance.PushCancelAction(ReturnToChapterSelect);
	}
}
