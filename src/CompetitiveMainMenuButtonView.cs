/*
 * Drives the main-menu button for the competitive mode. In the demo, pressing it upsells; if the
 * mode is available it transitions to the "competitive" child menu; otherwise a popup explains
 * that more of Chapters Mode must be completed first. On enable it shows a locked or unlocked
 * look, and when the mode is available it dresses and shows a menu bear that is hidden again when
 * the parent menu hides.
 */
using System;
using UnityEngine;

class CompetitiveMainMenuButtonView : MonoBehaviour
{
    [SerializeField] ModeMenuController mainMenu;
    
    [SerializeField] BearPoolSpawner menuBear;
    [SerializeField] AGenericMenu parent;
    [SerializeField] Animator buttonAnimator;
    [SerializeField] GameObject lockIcon;
    
    public void TryEnterCompetitiveMode()
    {
        // We can't *actually enter* this mode in the Demo, so just upsell.
        if (PlatformSpecifics.IsDemo()) {
            AlphaGame.Instance.upselling.Upsell(null);
        }
        else if (AlphaGame.Instance.IsCompetitiveModeAvailable()) {
            TransitionToCompetitive();
        }
        else {
            string msg =
                "Verses Mode lets you challenge your friends to beat your score!\n\n" +
                "You can play it soon; just complete a little more of Chapters Mode first.";
            
            new PopUpDialogRequest(
                "clicked-own-chall",
                msg,
                PopUpPriority.Info)
            
                .WithYesLabel("CLOSE",
                              PopUpIcon.Check)
                .WithCallback(OnCheatChoice)
                .WithModifiers(PopUpDialog.Modifiers.ShowBear)
                .Commit();
        }
    }
    
    void Awake()
    {
        parent.Hiding += OnHiding;
    }

    void OnEnable()
    {
        // Only the available state listens for bear updates and shows the bear, and OnHiding
        // undoes both.
        bool isDisabled = !AlphaGame.Instance.IsCompetitiveModeAvailable();
        
        if (!isDisabled) {
            AlphaGame.Instance.bearDB.BearsUpdated += OnNewBears;
            OnNewBears();
            
            menuBear.Appear();
        }
        
        // The animator flag and the lock icon both show the same availability check.
        buttonAnimator.SetBool("is-disabled", isDisabled);
        lockIcon.SetActive(isDisabled);
    }
    
    void OnHiding()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            AlphaGame.Instance.bearDB.BearsUpdated -= OnNewBears;
        }
        
        // The bear is hidden only if it is visible, because it never appears while the mode is
        // unavailable.
        if (menuBear.IsVisible) {
            menuBear.Hide();
        }
    }
    
    void OnDestroy()
    {
        if (parent != null) {
            parent.Hiding -= OnHiding;
        }
    }
    
    void OnCheatChoice(bool isHonest)
    {
    }

    void TransitionToCompetitive()
    {
        mainMenu.TransitionToChildMenu("competitive");
    }

    void OnNewBears()
    {
        // Date drops the time of day, so the seed is the same all day and the cover star changes
        // once per local day. The cast keeps the low 32 bits of the tick count.
        int todayDayIndex = Mathf.Abs((int) DateTime.Now.Date.Ticks);
        
        BearDefinition stareType = AlphaGame.Instance.bearDB.GetRandomCompetitiveCoverStar(
            todayDayIndex);
        menuBear.Skin = stareType.Skin;
    }
}
