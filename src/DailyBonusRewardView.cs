/*
 * Shows the daily bonus menu when a reward is available: instantly when booting to the menu, with
 * a fade on regaining focus or unpausing while idle in the menu, or as a post-match menu through
 * the nested controller. Before the menu shows, the labels get the current coins, the coins after
 * the reward and the time since. The show event resets the animations and the egg. The hide event
 * commits and clears the reward and can open an energy menu queued by the button. Events from the
 * coin controller and the egg drive the label animation and sounds.
 */
using System.Collections;


using VeldeNia.Common;

using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(AGenericMenu))]
class DailyBonusRewardView : MonoBehaviour
{
    /// <summary>
    /// Registered as a post-match menu. Execute runs the menu to completion inside the game's
    /// coroutine and does nothing when no reward is available.
    /// </summary>
    private class DailyBonusMenuController : IMenuController
    {
        private DailyBonusRewardView view;

        public DailyBonusMenuController(DailyBonusRewardView wrappedView)
        {
            view = wrappedView;
        }

        public IEnumerator Execute()
        {
            view.currentReward = AlphaGame.Instance.dailyBonus.FindAnyAvailableReward();
            if (view.currentReward.IsValid)
            {
                view.SetUpForReward(view.currentReward);
                var menuEngine = AlphaMenu.Instance.ShowMenuCoroutine(view.menu, Curtain.Drop.Fade);
                yield return AlphaGame.Instance.StartCoroutine(menuEngine);
            }
        }

        public void Cancel()
        {
            view.menu.Cancel();
        }

        public bool IsCanceled()
        {
            return false;
        }

        public void Hide()
        {
        }

        public bool CanCancelBackToThis
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Set by OpenEnergyMenu, read when the menu hides and cleared on every show, so the energy
    /// menu opens only after a hide that followed that button.
    /// </summary>
    bool isCurrencyStoreQueued;
    /// <summary>
    /// Holds the reward from setup until it is committed on hide. It is invalid otherwise, which
    /// lets TryShowRewardInMenu tell that no menu is pending.
    /// </summary>
    DailyBonusController.Reward currentReward = DailyBonusController.Reward.s_invalid;
    [SerializeField]
    Text timeSinceLabel;
    string timeSinceFormat;
    [SerializeField]
    EggController egg;
    [SerializeField]
    Text previousCurrencyLabel;
    [SerializeField]
    Text nextCurrencyLabel;
    [SerializeField]
    Animation currencyLabelAnimator;
    [SerializeField]
    GameObject energyLabel;
    AGenericMenu menu;
    DailyRewardCoinsController coinsController;
    [SerializeField]
    Animator mainUIAnimator;
    [SerializeField]
    ModeMenuChromeController chromeController;
    DailyBonusMenuController menuController;
    
    public void OpenEgg()
    {
        egg.StartOpen();
        mainUIAnimator.SetTrigger("on-egg-opening");
    }
    
    public void OpenEnergyMenu()
    {
        menu.Continue();
        isCurrencyStoreQueued = true;
    }

    void Awake()
    {
        menu = GetComponent<AGenericMenu>();
        menu.Appeared += OnShow;
        menu.Hiding += OnHide;
        // Deactivated after subscribing, so the menu starts hidden while its handlers stay
        // connected.
        gameObject.SetActive(false);
        // The label's authored text is captured once as the format string, before SetUpForReward
        // overwrites it.
        timeSinceFormat = timeSinceLabel.text;
        // The cast throws InvalidCastException if the egg's coins controller is a different type.
        coinsController = (DailyRewardCoinsController)egg.coinsController;
        coinsController.TransitionCompleted += OnCurrencyReachedLabel;
        coinsController.CountCompleted += OnCountUpCompleted;
        AlphaGame.Instance.BootingToMenu += OnBootToMenu;
        AlphaGame.Instance.ApplicationFocused += OnGameFocused;
        AlphaGame.Instance.ApplicationPaused += OnGamePaused;
        egg.Opened += OnEggOpened;
        menuController = new DailyBonusMenuController(this);
        AlphaGame.Instance.RegisterPostMatchMenu(menuController);
    }
    
    void OnDestroy()
    {
        menu.Appeared -= OnShow;
        menu.Hiding -= OnHide;
        coinsController.TransitionCompleted -= OnCurrencyReachedLabel;
        coinsController.CountCompleted -= OnCountUpCompleted;
        egg.Opened -= OnEggOpened;
        // AlphaGame may already be gone at this point, so its unsubscribes are guarded.
        if (AlphaGame.HasInstance)
        {
            AlphaGame.Instance.BootingToMenu -= OnBootToMenu;
            AlphaGame.Instance.UnregisterPostMatchMenu(menuController);
            AlphaGame.Instance.ApplicationFocused -= OnGameFocused;
            AlphaGame.Instance.ApplicationPaused -= OnGamePaused;
        }
    }
    
    void OnCountUpCompleted()
    {
        SoundManager.Instance.BearAppearingAfterEggBreaking.Play();
    }
    
    void OnEggOpened()
    {
        SoundManager.Instance.EggBreaking.Play();
        SoundManager.Instance.CoinsAppearingAfterEggBreaking.Play();
    }

    
    void OnBootToMenu()
    {
        TryShowReward(Curtain.Drop.Instant);
    }
    
    void TryShowReward(Curtain.Drop fadeType)
    {
        currentReward = AlphaGame.Instance.dailyBonus.FindAnyAvailableReward();
        if (currentReward.IsValid)
        {
            SetUpForReward(currentReward);
            AlphaGame.Instance.StartCoroutine(ShowMenu(fadeType));
        }
    }

    void SetUpForReward(DailyBonusController.Reward rewardToView)
    {
        var currCoins = MetaGameService.Instance.Currency;
        // Example: with 120 coins and a reward total of 30, the labels read 120 and 150.
        nextCurrencyLabel.text = (currCoins + rewardToView.TotalCoins).ToString();
        previousCurrencyLabel.text = currCoins.ToString();
        energyLabel.SetActive(false);
        var since = ((long)rewardToView.Since.TotalSeconds).SecondsToTimeString(TimeExtensions.MaxTimeStringDetail.Default);
        timeSinceLabel.text = string.Format(timeSinceFormat, since);
        coinsController.SetCoinRewardValue(rewardToView.BaseCoins, rewardToView.TotalCoins, rewardToView.Bonus);
    }
    
    IEnumerator ShowMenu(Curtain.Drop fadeType)
    {
        // Defers the show by one frame.
        yield return null;
        AlphaMenu.Instance.ShowMenu(menu, fadeType);
    }
    
    void OnShow()
    {
        isCurrencyStoreQueued = false;
        currencyLabelAnimator.Rewind();
        previousCurrencyLabel.transform.localScale = Vector3.one;
        // The next-currency label starts with a Y scale of 0, while the previous label is at full
        // scale.
        nextCurrencyLabel.transform.localScale = new Vector3(1f, 0f, 1f);
        egg.Reset();
        mainUIAnimator.SetTrigger("reset");
        mainUIAnimator.ResetTrigger("on-egg-opening");
        mainUIAnimator.ResetTrigger("on-coins-counted");
        SoundManager.Instance.RewardTease.Play();
        chromeController.alpha = 0f;
    }
    
    void OnHide()
    {
        chromeController.alpha = 1f;
        AlphaGame.Instance.dailyBonus.CommitReward(currentReward);
        // The reward is committed and then invalidated, so a later focus or unpause can look for
        // the next reward.
        currentReward = DailyBonusController.Reward.s_invalid;
        coinsController.Reset();
        if (isCurrencyStoreQueued)
        {
            AlphaMenu.Instance.ShowEnergyMenu();
        }
        if (AlphaMenu.Instance.NotificationsRequester.IsTimeToRequestPrefs())
        {
            AlphaMenu.Instance.NotificationsRequester.MakeRequest();
        }
    }

    void OnCurrencyReachedLabel()
    {
        currencyLabelAnimator.Play();
        // The energy label shows only when ads have not been removed through purchase.
        energyLabel.SetActive(!MetaGameService.Instance.GetIAPRemovedAds());
        mainUIAnimator.SetTrigger("on-coins-counted");
        SoundManager.Instance.PurchaseComplete.Play();
    }
    
    void OnGamePaused(bool isPaused)
    {
        if (!isPaused)
        {
            TryShowRewardInMenu();
        }
    }
    
    void OnGameFocused(bool isFocused)
    {
        if (isFocused)
        {
            TryShowRewardInMenu();
        }
    }
    
    void TryShowRewardInMenu()
    {
        // Skipped when a reward is already pending or the menu isn't idle, so focus and unpause
        // events cannot stack a second show.
        if (!currentReward.IsValid && AlphaMenu.Instance.IsIdleInMenu)
        {
            TryShowReward(Curtain.Drop.Fade);
        }
    }
}
