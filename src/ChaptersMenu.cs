/*
 * Each time the menu is enabled, it checks once, on the next Update, whether to play an
 * introduction for a new event type. Treasure, challenge and boss are checked in that order. The
 * first type whose tutorial has not been shown and whose last button exists gets its introduction,
 * and the matching Mark method goes along with it.
 */
using UnityEngine;

public class ChaptersMenu : MonoBehaviour
{
	[SerializeField]
    MatchEventMenu eventsMenuList;

	bool checkForModeIntroduction;

    public void ShowChallenge()
    {

    }

	public void OnEnable()
	{
		// Defers the check to Update, so it runs once per enable rather than every frame.
		checkForModeIntroduction = true;
	}
	
	void Update()
	{
		if(checkForModeIntroduction)
		{
			checkForModeIntroduction = false;
			
			// The else-if chain plays at most one introduction per enable. Any other pending type
			// waits for a later enable.
			if(!MetaGameService.Instance.IsTutorialShownTreasure && eventsMenuList.LastTreasureButton != null)
			{
				string[] modeIntroduction = {
					"Whoa, a new type of event has appeared!", 
					"It's a TREASURE EVENT!", 
					"Treasure events cost coins to play, and have unique rules and board layouts.", 					  
					"Best of all, you can win amazing rare & legendary bears in treasure events!" };
				
				StartCoroutine(eventsMenuList.DoModeIntroduction(eventsMenuList.LastTreasureButton, modeIntroduction, MetaGameService.Instance.MarkTutorialShownTreasure));
			}
			else if(!MetaGameService.Instance.IsTutorialShownChallenge && eventsMenuList.LastChallengeButton != null)
			{
				string[] modeIntroduction = {
					"Wow, what's this?", 
					"It's a CHALLENGE EVENT!", 
					"Challenge events are very difficult", 					  
					"...but their gold rewards are always rare", 
					"Level up your bears before trying a challenge event!" };
				
				StartCoroutine(eventsMenuList.DoModeIntroduction(eventsMenuList.LastChallengeButton, modeIntroduction, MetaGameService.Instance.MarkTutorialShownChallenge));
			}
			else if(!MetaGameService.Instance.IsTutorialShownBoss && eventsMenuList.LastBossButton != null)
			{
				string[] modeIntroduction = {
					"Wow, what's this?", 
					"It's a BOSS EVENT!", 
					"Boss events are extremely difficult events...", 					  
					"It will probably take you time to collect the bears to take it on...", 
					"Beating a boss event unlocks a new chapter, with new events and new bears to win!" };
				
				StartCoroutine(eventsMenuList.DoModeIntroduction(eventsMenuList.LastBossButton, modeIntroduction, MetaGameService.Instance.MarkTutorialShownBoss));
			}
		}
	}
}
