/*
 * Drives the main-menu button for the special event. Each frame it updates the enabled state, the
 * countdown text and the title from the current or next special. It gets that special through the
 * events' EventsUpdated notification, which it subscribes to in OnEnable. The lock is decided in
 * OnEnable from the league progress and is read back from the lock icon's active state. A click
 * goes through TryEnterSpecialMenu, which either upsells, shows a refusal popup or opens the child
 * menu.
 */
using System;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;

class SpecialMainMenuView : MonoBehaviour
{
    public void TryEnterSpecialMenu()
    {
        bool isNewMetaEnabled = SingletonBehaviour<AlphaGame>.Instance.Tests.IsNewMetaEnabled();

        // The checks run in order. Demo builds always upsell. Under the old meta a missing or
        // inactive special is refused before the lock is checked. The new meta skips the event
        // check.
        if (PlatformSpecifics.IsDemo())
        {
            SingletonBehaviour<AlphaGame>.Instance.upselling.Upsell(null);
        }
        else if ((!isNewMetaEnabled) && (special == null || !special.IsActiveAt(DateTime.Now)))
        {
            this.DenyAccessPopUp("There's no special event being hosted now. Come back soon!", "no-event");
        }
        else if (IsLockedByProgress)
        {
            this.DenyAccessPopUp("You can play soon; just complete a little more of Chapters Mode first.", "locked");
        }
        else if(isNewMetaEnabled || (special != null && special.IsActiveAt(DateTime.Now)))
        {
            SingletonBehaviour<AlphaMenu>.Instance.modeMenu.TransitionToChildMenu("special");
        }
    }

    /// <summary>
    /// The lock state is not stored anywhere else. It is read from the icon that OnEnable shows or
    /// hides.
    /// </summary>
    bool IsLockedByProgress
    {
        get { return lockIcon.activeSelf; }
    }
    
    private void DenyAccessPopUp(string reason, string code)
    {
        const string BaseMessage = "For one week each month, we host a special event. The first time you beat a special event, you'll get a nice reward.";
        string message = BaseMessage + "\n\n" + reason;
        // The popup id is "no-special:" plus the code, so each refusal reason has its own id.
        new PopUpDialogRequest("no-special:" + code, message, PopUpPriority.Info)
            .WithNoLabel("CLOSE", PopUpIcon.Cross)
            .WithModifiers(PopUpDialog.Modifiers.ShowBear)
            .Commit();
    }

    #region Unity Methods

    void OnEnable()
    {
        AlphaGame game = SingletonBehaviour<AlphaGame>.Instance;
        game.events.EventsUpdated += OnEventsUpdated;

        // The button unlocks once any league beyond index 0 is unlocked.
        bool unlocked = game.events.MaxUnlockedLeagueIndex > 0;
        lockIcon.SetActive(!unlocked);

        bool isNewMetaEnabled = game.Tests.IsNewMetaEnabled();
        this.buttonHeaderLabel.text = isNewMetaEnabled ? "DAILY DUNGEON" : "SPECIAL";
    }

    void OnDisable()
    {
        // The guard avoids touching the singleton if it is already gone, for example during
        // shutdown.
        if(SingletonBehaviour<AlphaGame>.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.events.EventsUpdated -= OnEventsUpdated;
        }
    }

    void OnEventsUpdated(MatchEventsView events)
    {
        // The special stays null until the first update arrives. Until then the button is treated
        // as having no event.
        this.special = events.CurrentOrNextSpecial;
        if (this.special != null)
        {
            Sprite icon = this.special.LoadIcon();
            if (icon != null)
            {
                this.specialIcon.sprite = icon; // change icon dynamically
            }
            else
            {
                Debug.LogWarning("missing special icon " + special.Icon);
                this.specialIcon.sprite = null;
            }
        }
    }

    void Update()
    {
        bool isNewMetaEnabled = SingletonBehaviour<AlphaGame>.Instance.Tests.IsNewMetaEnabled();

        // A missing special is treated as Past, so under the old meta the button is disabled.
        SpecialEventsCard.ActiveType specialType = this.special == null ? SpecialEventsCard.ActiveType.Past : this.special.GetActiveTypeAt(DateTime.Now);
        this.buttonAnims.IsEnabled = (isNewMetaEnabled || specialType == SpecialEventsCard.ActiveType.Present) && !IsLockedByProgress;

        string timeRemainingLabel = GetTimeLabelContent(specialType);
        this.timeLabel.text = string.IsNullOrEmpty(timeRemainingLabel) ? "Week-long event, once a month. Check back soon!" : timeRemainingLabel;

        // The title and icon show only when there is countdown text and the button is unlocked.
        bool displayProminent = !string.IsNullOrEmpty(timeRemainingLabel) && !IsLockedByProgress;
        titleLabel.gameObject.SetActive(displayProminent);
        this.specialIcon.enabled = displayProminent;

        if (special != null)
        {
            this.titleLabel.text = special.DisplayName.ToUpper();
        }
    }

    string GetTimeLabelContent(SpecialEventsCard.ActiveType specialType)
    {
        if (this.special == null || specialType == SpecialEventsCard.ActiveType.Past || IsLockedByProgress)
        {
            return null;
        }

        if (specialType == SpecialEventsCard.ActiveType.Present)
        {
            TimeSpan tillPast = this.special.GetTimeUntilPast(DateTime.Now);
            string remainingTime = ((long)tillPast.TotalSeconds).SecondsToTimeString();
            return "Ends in " + remainingTime;
        }
        else
        {
            TimeSpan tillPresent = this.special.GetTimeUntilPresent(DateTime.Now);
            // An event starting more than 3 days ahead gets no countdown, so the fallback text is
            // shown. For example, an event 4 days out shows the fallback.
            if (tillPresent.TotalDays > 3)
            {
                return null;
            }

            string remainingTime = ((long)tillPresent.TotalSeconds).SecondsToTimeString();
            return "Starts in " + remainingTime;
        }
    }

    #endregion

    [SerializeField] Button button;
    [SerializeField] Text timeLabel;
    [SerializeField] Text titleLabel;
    [SerializeField] Text buttonHeaderLabel;
    [SerializeField] Image specialIcon;
    [SerializeField] MenuModeButtonAnimMediator buttonAnims;
    [SerializeField] GameObject lockIcon;

    SpecialEventsCard special;
}
