/*
 * Builds the challenge list: a button for the active challenge at the top, followed by history
 * buttons for recently started challenges and then for responses, all driven by the competitive
 * mode cache. While enabled it listens to the cache and asks it for recent data, and Update asks
 * the cache to refresh on a fixed interval. Each cache or menu update rebuilds the list through
 * OnMenuUpdate. Buttons send detail requests to the submenu controller. The first populate that
 * happens before the tutorial flag is set starts a coroutine that plays the mode introduction and
 * then offers to load a queued challenge.
 */
using static AlphaClient;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MatchEventMenu))]
class CompetitiveEventsMenu : MonoBehaviour
{
    [SerializeField] GameObject eventInstancePrefab;
    [SerializeField] CompetitiveModeSubmenuController submenus;
    [SerializeField] Transform findRandomChallengeRoot; 
    [SerializeField] Transform finalSpacer;
    
    /// <summary>
    /// The interval is measured in unscaled seconds, so pausing or slowing time does not delay
    /// refreshes.
    /// </summary>
    [SerializeField] int secondsRefreshInterval = 60; // Once per minute.

    /// <summary>
    /// One reusable button is created in Awake and moved in and out of this list instead of being
    /// destroyed.
    /// </summary>
    ChallengeInstanceButton activeChallengeButton;
    /// <summary>
    /// History buttons are indexed by slot and grown or shrunk to match the number of entries.
    /// </summary>
    IList<ChallengeInstanceButton> responseHistoryButtons = new List<ChallengeInstanceButton>();
    
    MatchEventMenu menu;
    
    AGenericMenu parentMenu;
    
    /// <summary>
    /// This starts at 0, so the first Update requests a refresh right away.
    /// </summary>
    float nextUpdateTime;
    
    /// <summary>
    /// This stops OnMenuUpdate, which fires often, from starting a second tutorial coroutine while
    /// one is running.
    /// </summary>
    bool isTutorialRunning;
    
    void Awake()
    {
        // parentMenu has to be set before SpawnChallengeButton, which subscribes each button to
        // its Hiding event.
        parentMenu = GetComponentInParent<AGenericMenu>();
        
        activeChallengeButton = SpawnChallengeButton();
        // The active button starts parked and hidden until an active challenge arrives.
        ClearActiveChallenge();
        
        menu = GetComponent<MatchEventMenu>();
        menu.Populated += OnMenuUpdate;
    }
    
    ChallengeInstanceButton SpawnChallengeButton()
    {
        var instance = Instantiate<GameObject>(eventInstancePrefab);
        var challengeButton = instance.GetComponent<ChallengeInstanceButton>();
        
        // Each button is hidden along with the parent menu; EnsureHistoryButtonCount removes this
        // subscription before it destroys a button.
        parentMenu.Hiding += challengeButton.OnHide;
        challengeButton.DetailedViewRequested += OnDetailsRequested;
        
        return challengeButton;
    }
    
    void OnDestroy()
    {
        if (activeChallengeButton != null && submenus != null) {
            activeChallengeButton.DetailedViewRequested -= OnDetailsRequested;
        }
        
        menu.Populated -= OnMenuUpdate;
    }

    void OnEnable()
    {
        CompetitiveModeCache cache = AlphaGame.Instance.competModeCache;
        cache.ActiveChallengeUpdated += OnNewActiveChallenge;
        cache.RecentChallengesUpdated += OnMenuUpdate;
        
        // This triggers a first fill of the list through the handlers registered just above.
        cache.RequestRecentData();
    }

    void Update()
    {
        if (nextUpdateTime < Time.unscaledTime) {
            AlphaGame.Instance.competModeCache.RefreshSoon();
            
            nextUpdateTime = Time.unscaledTime + secondsRefreshInterval;
        }
    }
    
    void OnDisable()
    {
        // Coroutines stop when disabled, so the tutorial may start again once enabled.
        isTutorialRunning = false;
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            CompetitiveModeCache cache = AlphaGame.Instance.competModeCache;
            cache.ActiveChallengeUpdated -= OnNewActiveChallenge;
            cache.RecentChallengesUpdated -= OnMenuUpdate;
        }
    }
    
    void OnNewActiveChallenge(CompetitiveModeData newChallenge)
    {
        // Updates that arrive while the list is inactive are ignored; OnMenuUpdate reapplies the
        // active challenge on the next populate.
        if (!gameObject.activeInHierarchy) { return; }
        
        ClearActiveChallenge();
        if (newChallenge != null && newChallenge.IsActive) {
            // With worldPositionStays set to true the scale can be changed by reparenting, so it
            // is reset to one after the button is moved to the top.
            activeChallengeButton.transform.SetParent(transform, true);
            activeChallengeButton.gameObject.SetActive(true);
            activeChallengeButton.transform.SetAsFirstSibling();
            activeChallengeButton.transform.localScale = Vector3.one;
            
            activeChallengeButton.SetForInstance(newChallenge);
        }
    }
    
    void ClearActiveChallenge()
    {
        activeChallengeButton.OnHide();
        // Moving the button to the parent takes it out of the child indexing that history slots
        // and beginSlot rely on.
        activeChallengeButton.transform.SetParent(transform.parent, true);
        activeChallengeButton.gameObject.SetActive(false);
    }
    
    void OnMenuUpdate()
    {
        CompetitiveModeCache cache = AlphaGame.Instance.competModeCache;
        OnNewActiveChallenge(cache.ActiveChallenge);
        
        string activeChallengeID = cache.HasActiveChallenge
                                 ? cache.ActiveChallenge.ChallengeID
                                 : null;
        
        // First, we want to find out how many slots we need, with de-duping.
        IList<string> challengeIDs = cache.RecentStartedChallenges;
        IList<string> responseIDs = cache.RecentChallengeResponses;
        // For example, started [A, X, B] with X active and responses [R] give 3 + 1 − 1 = 3
        // buttons.
        int buttonCount = responseIDs.Count + challengeIDs.Count;
        
        // Don't double-up in case the active challenge is in the history.
        if (challengeIDs.Contains(activeChallengeID)) {
            --buttonCount;
        }
        
        // Second, we want to grow or shrink the button list.
        EnsureHistoryButtonCount(buttonCount);
        
        // Last, we need to populate and move the buttons into position.
        int beginSlot = (activeChallengeButton.gameObject.activeInHierarchy ? 1 : 0) + 2;
        findRandomChallengeRoot.SetSiblingIndex(beginSlot);
        // Once the active challenge has been passed, the slots of later entries move up by one.
        bool dnuActiveChallenge = false;
        for (int i = 0; i < challengeIDs.Count; ++i) {
            string cID = challengeIDs[i];
            if (cID == activeChallengeID) {
                dnuActiveChallenge = true;
            }
            else {
                // Continuing the example, A goes to slot 0, X is skipped, and B goes to slot 2 − 1
                // = 1.
                int slot = i - (dnuActiveChallenge ? 1 : 0);
                ChallengeInstanceButton request = ShowHistoryButton(slot);
                request.SetForHistoricalChallenge(cID);
            }
        }
        for (int i = 0; i < responseIDs.Count; ++i) {
            // Responses follow the started challenges, so R goes to slot 0 + 3 − 1 = 2.
            int slot = i + challengeIDs.Count - (dnuActiveChallenge ? 1 : 0);
            string rID = responseIDs[i];
            ChallengeInstanceButton response = ShowHistoryButton(slot);
            response.SetForHistoricalResponse(rID);
        }
        
        // Move the spacer to the bottom.
        finalSpacer.SetAsLastSibling();

        // This starts only when the introduction has not been marked as shown; the flag is cleared
        // when the coroutine ends or the object is disabled.
        if(!MetaGameService.Instance.IsTutorialShownCompetitive && !isTutorialRunning) {
            isTutorialRunning = true;
            StartCoroutine(TriggerCompetitiveTutorial());
        }
            
    }

    IEnumerator TriggerCompetitiveTutorial()
    {
        // Wait until any requested mode change has completed before showing the introduction.
        while(AlphaGame.Instance.IsModeChangeRequested) {
            yield return null;
        }

        // wait for the BGM to update after mode changeover
        yield return null;
        yield return null;

        // MarkIsTutorialShownCompetitive is passed so the introduction sequence can record that it
        // was shown.
        var tutorialSeq = menu.DoModeIntroduction(
            menu.FirstEventButton,
            new string[] {
                "Welcome to VERSES MODE!",

                "In Verses Mode you challenge a group of friends to beat your score...",

                "...and complete your bear photo with a few words of their own!",

                "Best of all, you'll all win rewards for playing!",

                "To get started, play an event, then send a challenge to your friends...." ,

                "...via Twitter, Facebook, email, or any other service."
            },
            MetaGameService.Instance.MarkIsTutorialShownCompetitive);
        
        yield return StartCoroutine(tutorialSeq);

        // The queued-challenge offer is shown only after the introduction has finished.
        if(AlphaGame.Instance.competModeBooter.IsSavedChallengeToBoot) {
            string msg = 
            "You have a challenge queued from earlier.\n\n" +
            "Would you like to load it now?";

            new PopUpDialogRequest(
                "load-queued-challenge",
                msg, 
                PopUpPriority.Info)
            
            .WithYesLabel(
                "LOAD CHALLENGE", 
                PopUpIcon.Check)
            
            .WithNoLabel(
                "DISCARD CHALLENGE",
                PopUpIcon.Cross)
            
            .WithCallback(IsSavedChallengeLoaded)
            .WithModifiers(PopUpDialog.Modifiers.ShowBear)
            .Commit();
        }
        isTutorialRunning = false;
    }

    /// <summary>
    /// The popup calls this with true for the load label; any other answer leaves the saved
    /// challenge alone.
    /// </summary>
    void IsSavedChallengeLoaded(bool isLoaded)
    {
        if(isLoaded) {
            AlphaGame.Instance.competModeBooter.LoadSavedChallenge();
        }
    }

    ChallengeInstanceButton ShowHistoryButton(int slotIndex)
    {
        ChallengeInstanceButton result = responseHistoryButtons[slotIndex];
        
        // Slots count back from the end of the children, so the history buttons stay together at
        // the bottom. With 10 children and 3 buttons, slot 0 goes to index 7 and slot 2 to index
        // 9; the spacer is then moved below them.
        int slot = transform.childCount - (responseHistoryButtons.Count - slotIndex);
        result.transform.SetSiblingIndex(slot);
        result.transform.localScale = Vector3.one;
        
        return result;
    }
    
    void EnsureHistoryButtonCount(int buttonCount)
    {
        // Surplus buttons are removed from the end, and each one is unsubscribed from Hiding
        // before it is destroyed.
        while (responseHistoryButtons.Count > buttonCount) {
            var button = responseHistoryButtons[responseHistoryButtons.Count - 1];
            parentMenu.Hiding -= button.OnHide;
            
            Destroy(button.gameObject);
            
            responseHistoryButtons.RemoveAt(responseHistoryButtons.Count - 1);
        }
        
        while (responseHistoryButtons.Count < buttonCount) {
            var button = SpawnChallengeButton();
            // New buttons are parented here so that ShowHistoryButton can count them among this
            // transform's children.
            button.transform.SetParent(transform, true);
            
            responseHistoryButtons.Add(button);
        }
    }
    
    void OnDetailsRequested(string challengeID)
    {
        // Placeholder entries have no instance screen, so their requests are dropped.
        if (challengeID != CompetitiveModeData.PlaceholderID) {
            submenus.TransitionToInstanceScreen(challengeID);
        }
    }
}
