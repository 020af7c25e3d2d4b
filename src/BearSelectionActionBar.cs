/*
 * Drives an action bar for the chosen bear button: it picks one of five modes, fills the icon and
 * labels for that mode, and performs the mode's action when pressed. OnNewBearSelected is the
 * central path: it drops the previous button's wake and sleep subscriptions, shows or hides the
 * bar through the CanvasGroup, computes and draws the mode, then subscribes to the new button so
 * wake or sleep changes redraw it. A button passed before Awake is parked and replayed there.
 * OnAction acts on the current button and then redraws through the same path.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))]
class BearSelectionActionBar : MonoBehaviour
{
    [SerializeField]
    BearSelection controller;

    [SerializeField, Header("Template")]
    Text prefixLabel;
    [SerializeField]
    Text suffixLabel;
    [SerializeField]
    GameObject suffixObject;
    [SerializeField]
    Image icon;

    [Header("Instances"), SerializeField]
    Sprite wakeIcon;
    [SerializeField]
    Sprite selectIcon;
    [SerializeField]
    Sprite unselectIcon;
    
    [SerializeField]
    string wakePrefix;
    [SerializeField]
    string wakeFreeText;
    [SerializeField]
    string selectText;
    [SerializeField]
    string unselectText;
    [SerializeField]
    string fullText;
    [SerializeField]
    string restrictedSelectionText;

    enum ModeType {
        WakeWithCoins,
        Select,
        Unselect,
        /// <summary>
        /// Restricted_NoRoom covers a non-restricted button that isn't Clickable, while
        /// Restricted_Other covers any button the controller restricts.
        /// </summary>
        Restricted_NoRoom,
        Restricted_Other
    }
    
    ModeType currentMode;

    CanvasGroup barGroup;
    BearButton currentBearButton = null;
    /// <summary>
    /// Holds a button passed to OnNewBearSelected before Awake has found the CanvasGroup, so that
    /// selection isn't lost.
    /// </summary>
    BearButton earlyButton;

    public void OnAction()
    {
        if (currentMode == ModeType.WakeWithCoins) {
            AwakenCurrentBear();
            // The bear is selected only if the button reports Clickable after the wake attempt,
            // which can also end in a dialog or the store.
            if (currentBearButton.Clickable) {
                currentBearButton.Selected = true;
            }
        } else if (currentMode == ModeType.Unselect) {
            currentBearButton.Selected = false;
        } else if (currentMode == ModeType.Select) {
            currentBearButton.Selected = true;
        }
        // Redraws for the changed state; this also runs for both restricted modes, where nothing
        // else happens.
        OnNewBearSelected(currentBearButton);
    }
    
    public void OnNewBearSelected(BearButton newButton)
    {
        // A null barGroup means Awake hasn't run yet.
        if (barGroup == null) {
            earlyButton = newButton;
            return;
        }

        // This nulls currentBearButton. Calls that pass currentBearButton, such as Refresh, still
        // work because the argument was read before this point.
        ClearBearButton();

        barGroup.interactable = newButton != null;
        // With no button the bar is fully hidden. SetUnclickable may later set a dimmed 0.4 alpha.
        barGroup.alpha = barGroup.interactable ? 1 : 0;
        
        if (newButton != null) {
            currentMode = CalculateModeTypeFor(newButton);
            DisplayForCurrentMode(newButton.UnlockedBear);
        }

        currentBearButton = newButton;

        if (currentBearButton != null) {
            currentBearButton.BearAwakes += OnBearSleepStateChange;
            currentBearButton.BearSleeps += OnBearSleepStateChange;
        }
    }

    public void Refresh()
    {
        OnNewBearSelected(currentBearButton);
    }

    //
    // Messages
    //
    void Awake()
    {
        currentBearButton = null;
        barGroup = GetComponent<CanvasGroup>();
        barGroup.alpha = 0;
        barGroup.interactable = false;

        if (earlyButton != null) {
            OnNewBearSelected(earlyButton);
            earlyButton = null;
        }
    }

    /// <summary>
    /// After this, Refresh passes null, which hides the bar until a new button is chosen.
    /// </summary>
    void OnDisable()
    {
        ClearBearButton();
    }
    //
    // Internal
    //
    
    ModeType CalculateModeTypeFor(BearButton newButton)
    {
        var newBear = newButton.UnlockedBear;
        // Order decides ties. A sleeping bear always offers waking, even if it is selected, and a
        // restricted button that also isn't Clickable shows restrictedSelectionText rather than
        // fullText.
        if (newBear.IsSleeping()) {
            return ModeType.WakeWithCoins;
        } else if (newButton.Selected) {
            return ModeType.Unselect;
        } else if (controller.IsRestrictedSelection(newButton)) {
            return ModeType.Restricted_Other;
        } else if (newButton.Clickable) {
            return ModeType.Select;
        } else {
            return ModeType.Restricted_NoRoom;
        }
    }

    void DisplayForCurrentMode(UnlockedBear newBear)
    {
        // The suffix is hidden by default and shown only for a paid wake.
        suffixObject.SetActive(false);
        
        switch (currentMode) {

        case ModeType.Restricted_NoRoom:
            SetUnclickable(fullText);
            break;

        case ModeType.Restricted_Other:
            SetUnclickable(restrictedSelectionText);
            break;

        case ModeType.Select:
            icon.sprite = selectIcon;
            prefixLabel.text = selectText;
            break;

        case ModeType.Unselect:
            icon.sprite = unselectIcon;
            prefixLabel.text = unselectText;
            break;

        case ModeType.WakeWithCoins:
            icon.sprite = wakeIcon;

            var cost = newBear.GetWakeCost();
            // A cost of 0 shows wakeFreeText alone. A cost of 25 shows wakePrefix with "25" in the
            // suffix.
            if (cost == 0) {
                prefixLabel.text = wakeFreeText;
            } else {
                suffixObject.SetActive(true);
                prefixLabel.text = wakePrefix;
                suffixLabel.text = newBear.GetWakeCost().ToString();
            }
            break;
        }
    }
    
    void Update()
    {
        if (currentMode == ModeType.WakeWithCoins && currentBearButton != null) {
            var newMode = CalculateModeTypeFor(currentBearButton);
            // In this branch currentMode is already WakeWithCoins, so the condition always holds
            // and the bar redraws every frame. This keeps the cost current and switches modes once
            // the bear is awake.
            if (newMode != currentMode || currentMode == ModeType.WakeWithCoins) {
                currentMode = newMode;
                DisplayForCurrentMode(currentBearButton.UnlockedBear);
            }
        }
    }

    void SetUnclickable(string text)
    {
        icon.sprite = selectIcon;
        prefixLabel.text = text;
        // This overrides the interactable and alpha values set in OnNewBearSelected.
        barGroup.interactable = false;
        barGroup.alpha = 0.4f;
    }

    void ClearBearButton()
    {
        if (currentBearButton != null) {
            // Without unsubscribing, a previously chosen button's wake or sleep events would keep
            // redrawing the bar.
            currentBearButton.BearAwakes -= OnBearSleepStateChange;
            currentBearButton.BearSleeps -= OnBearSleepStateChange;
        }
        currentBearButton = null;
    }

    void OnBearSleepStateChange()
    {
        OnNewBearSelected(currentBearButton);
    }

    void AwakenCurrentBear()
    {
        MetaGameService service = MetaGameService.Instance;
        
        int cost = currentBearButton.UnlockedBear.GetWakeCost();
        var canSpendOrBuyCoins = AlphaGame.Instance.CanSpendOrBuyCoins();

        // Coin access is checked only for a paid wake. A free wake goes straight to the currency
        // check.
        if (cost > 0 && canSpendOrBuyCoins != AlphaGame.AccessAbility.Yes) {
            if (canSpendOrBuyCoins == AlphaGame.AccessAbility.NotOnline) {
                // Offline is handled by a reconnect dialog. Any other refusal shows a message
                // popup whose callback requests a retry.
                AlphaGame.Instance.antiTimeScumming.ForceReconnectDialog();
            } else {
                string message = AlphaGame.GetCantAccessMessage(canSpendOrBuyCoins, "wake bears");
                new PopUpDialogRequest("nointernet-nowakey", message, PopUpPriority.Info)
                    .WithYesLabel("OK", PopUpIcon.Check)
                   .WithCallback(AlphaGame.Instance.internet.RequestRetry)
                   .Commit();
            }
        } else if (service.Currency >= cost) {
            // The bear is woken only when currency covers the cost. Otherwise the store is opened
            // with the required amount.
            service.ManuallyWakeUpBear(currentBearButton.UnlockedBear, cost);
            SoundManager.Instance.PurchaseComplete.Play();
        } else {
            // Kick them to the store
            AlphaMenu.Instance.OpenStoreOnSuccess(true, "You need " + cost + " coins to wake up this bear.");
        }
    }
}
