/*
 * Shows a dialog asking the player to get the full game on a phone and handles each route it
 * offers. These are store links, a link chosen by progress, an SMS sent through a page function
 * whose outcome SMSFinished reports, and an email sent by an AlphaClient coroutine that ends in
 * EmailMeDone. A blocking wait popup stays up between each send and its result. GetUpsellProgress
 * sums up the player's progress as one of four strings, which is passed to the events and the
 * senders. When the branch service reports a link click that carries a progress value,
 * ProcessUpsell applies that progress to the save. It completes events with Gold rewards, grants
 * bears up to set levels, returns to the menu and forces a save.
 */
using VeldeNia.Common;
using System;
using System.Net.Mail;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class UpsellDialog : GenericDialog
{
    /// <summary>
    /// These texts are copied into the labels on each Upsell call.
    /// </summary>
    const string textHeader = "Get Alphabear";
    const string textMessage = "You cannot make purchases or proceed past Chapter 1 in this version of Alphabear. If you've enjoyed the game, please download Alphabear on an iOS or Android device!";
    const string textPack = "You will receive a complimentary bear pack\nbased on your current progress.";

    public event System.Action <string>
        UpsellShown = null;

    public event System.Action
        UpsellCancelled = null;

    public event System.Action <string>
        UpsellSMSSentError = null,
        UpsellSMSSentOk = null;

    public event System.Action <string>
        UpsellEmailSentError = null,
        UpsellEmailSentOk = null;

    public event System.Action <string>
        UpsellClickedStore = null;

    public event System.Action <string>
        UpsellLinkClickedNew = null,
        UpsellLinkClicked = null;

    public event System.Action
        UpsellInstalled = null;

    [SerializeField] Text inputEmail;
    [SerializeField] Text inputPhone;
    [SerializeField] Text labelHeader;
    [SerializeField] Text labelMessage;
    [SerializeField] Text labelPack;
    [SerializeField] GameObject buttonFacebook;

    /// <summary>
    /// Blocking popup shown while an SMS or email is being sent. SMSFinished or EmailMeDone cancels
    /// it and clears the field.
    /// </summary>
    PopUpDialogRequest waitDialog;

	/// <summary>
	/// Completion action from Upsell. OnHidden runs it once when the dialog is fully hidden, then
	/// drops it.
	/// </summary>
	System.Action upsellCallback = null;

	public void Upsell(System.Action callback = null)
	{
		upsellCallback = callback;

        if (UpsellShown != null)
            UpsellShown(GetUpsellProgress());

        labelHeader.text = textHeader;
        labelMessage.text = textMessage;
        labelPack.text = textPack;

        Show();
    }

    public void GetIOs()
    {
        if (UpsellClickedStore != null)
            UpsellClickedStore("App Store");

        VeldeNiaOpenURL.OpenURL (AlphaGame.Instance.appStore.iOSAppStoreExternalURL);
    }

    public void GetAndroid()
    {
        if (UpsellClickedStore != null)
            UpsellClickedStore("Google Play");

        VeldeNiaOpenURL.OpenURL (AlphaGame.Instance.appStore.googlePlayStoreExternalURL);
    }

    public void PlayFacebook()
    {
        string progress = GetUpsellProgress();
        string url = null;

        // Each of the four progress strings selects its own link, and any other value leaves url
        // null.
        if (progress == "pre-tutorial")
            url = "https://links.example/upsell/link-a";
        else if (progress == "post-tutorial")
            url = "https://links.example/upsell/link-b";
        else if (progress == "pre-boss")
            url = "https://links.example/upsell/link-c";
        else if (progress == "post-boss")
            url = "https://links.example/upsell/link-d";

        VeldeNiaOpenURL.OpenURL (url);

        if (UpsellClickedStore != null)
            UpsellClickedStore("Facebook");
    }

    public void TextMe()
    {
        Regex phoneRegEx = new Regex(@"^\+?(\d[\d-. ]+)?(\([\d-. ]+\))?[\d-. ]+\d$");
        var match = phoneRegEx.Match(inputPhone.text);
        // The send needs both a pattern match and a length of at least 3 characters. Otherwise a
        // message box is shown and nothing is sent.
        if (!match.Success || inputPhone.text.Length < 3)
        {
            PopUpDialogRequest.MessageBox("mbSMSFormat", "This doesn't appear to be a valid phone number!");
            return;
        }

        Debug.Log(string.Format("Sending Upsell SMS to {0} with progress: {1}", inputPhone.text, GetUpsellProgress()));
        // The page's sendSMS function gets the number and progress. SMSFinished reports the
        // outcome, where 0 counts as failure and any other value as success.
        Application.ExternalCall("sendSMS", inputPhone.text, GetUpsellProgress());

        // The dialog closes after Close's short delay without waiting for the result, so the
        // outcome shows up later as a separate message box.
        Close(State.Continued);

        // In the editor a note replaces the wait popup, so no blocker is left open waiting for a
        // result.
        if (Application.isEditor)
        {
            PopUpDialogRequest.MessageBox("editorTextMe", "Note: Can't send SMS messages inside the editor");
        }
        else
        {
            waitDialog = new PopUpDialogRequest(
                "waitTextMe",
                "Sending SMS.\n\nPlease wait...",
                PopUpPriority.Blocker
            ).Commit();
        }
    }

    public void SMSFinished(int success)
    {
        string message;
        if (success != 0)
        {
            if (UpsellSMSSentOk != null)
                UpsellSMSSentOk(inputPhone.text);

            message = "SMS sent!\n\nPlease check your messages on your phone to complete downloading Alphabear.";
        }
        else
        {
            if (UpsellSMSSentError != null)
                UpsellSMSSentError(inputPhone.text);

            message = "Sorry, something went wrong while trying to send the SMS to " + inputPhone.text;
        }

        if (waitDialog != null)
        {
            waitDialog.Cancel();
            waitDialog = null;
        }

        PopUpDialogRequest.MessageBox ("mbTextFinished", message);
    }

    public void EmailMe()
    {
        string email = inputEmail.text;

        try
        {
            int tokenCount = email.Split(new char[] { '@' }).Length - 1;
            if (tokenCount != 1)
                throw new FormatException();

            var addr = new MailAddress(email);
            // MailAddress also accepts a display name with the address in angle brackets.
            // Requiring Address to equal the raw input rejects that form and any other normalised
            // form.
            if (addr.Address != email)
                throw new FormatException();
        }
        catch (FormatException)
        {
            PopUpDialogRequest.MessageBox ("mbEmailFormat", "This doesn't appear to be a valid email address!");
            return;
        }

        // The coroutine is created here but started only after the wait popup is committed. That
        // way EmailMeDone can find the popup even if the callback runs before the coroutine's
        // first yield.
        var enumerator = (new AlphaClient()).SendUpsellEmail(inputEmail.text, GetUpsellProgress(), EmailMeDone);

        waitDialog = new PopUpDialogRequest(
            "waitEmailMe",
            "Sending Email.\n\nPlease wait...",
            PopUpPriority.Blocker
        ).Commit();

        StartCoroutine(enumerator);
    }

    public void Cancelled()
    {
        if (UpsellCancelled != null)
            UpsellCancelled();

        Close(GenericDialog.State.Cancelled);
    }

    void EmailMeDone(bool ok)
    {
        string message;
        if (!ok)
        {
            if (UpsellEmailSentError != null)
                UpsellEmailSentError(inputEmail.text);

            message = "Sorry, something went wrong while trying to send the email to " + inputEmail.text;
        }
        else
        {
            if (UpsellEmailSentOk != null)
                UpsellEmailSentOk(inputEmail.text);

            message = "Email sent!\n\nPlease check " + inputEmail.text + " on your device to complete downloading Alphabear.";
            // Only a successful send closes the dialog. After a failure it stays open with the
            // entered address.
            Close(GenericDialog.State.Continued);
        }

        if (waitDialog != null)
        {
            waitDialog.Cancel();
            waitDialog = null;
        }

        PopUpDialogRequest.MessageBox ("mbEmailFinished", message);
    }

    void ProcessUpsell(string progress)
    {
        // Maps the progress string to a level from 0 to 3, and an unknown string stays at 0. Each
        // block below runs for its own level and every higher one. For example, "pre-boss" is
        // level 2 and applies blocks 0, 1 and 2.
        int progressByte = 0;
        if (progress == "pre-tutorial")
            progressByte = 0;
        else if (progress == "post-tutorial")
            progressByte = 1;
        else if (progress == "pre-boss")
            progressByte = 2;
        else if (progress == "post-boss")
            progressByte = 3;

        Debug.Log("Adding bear pack: " + progress);

        MetaGameService mgs = MetaGameService.Instance;
        LeagueCard league1 = AlphaGame.Instance.events.GetLeagueAtIndex(0);

        // 0: finished tutorial
        if (progressByte >= 0)
        {
            var tutorialEvent = AlphaGame.Instance.events.FindTutorialEvent();
            PseudoCompleteEvent(tutorialEvent.Event);
            mgs.MarkTutorialCompleted();
        }

        // 1: past first boss
        if (progressByte >= 1)
        {
            mgs.SetSelectedFirstBear();
            mgs.MarkMadlibRegen();

            PseudoCompleteEvent(league1.Events[0]);
            PseudoCompleteEvent(league1.Events[1]);

            mgs.EnsureLifetimeGamesCompleted(3);
        }

        // 2: past first league
        if (progressByte >= 2)
        {
            mgs.MarkTutorialShownBoss();
            mgs.EnsureLifetimeGamesCompleted(10);

            // Uses the same filter as GetUpsellProgress: league events that are not daily, not the
            // boss and have rewards.
            foreach(var ev in league1.Events) {
                if (ev.IsDailyEvent)
                    continue;
                if (ev == league1.GetBossEvent())
                    continue;
                if (ev.Rewards.Length == 0)
                    continue;

                PseudoCompleteEvent(ev);
            }

            // add all common and uncommon bears to collection
            foreach(var bearDef in AlphaGame.Instance.bearDB.AllBearDefs) {
                if (bearDef.GetLeagueIndex() != 0)
                    continue;

                if (bearDef.Rarity >= Rarity.Rare)
                    continue;

                // Common bears are raised to level 3, and other rarities below Rare to level 2.
                AddBear(bearDef, bearDef.Rarity == Rarity.Common ? 3 : 2);
            }
        }


        // 3: past 1st boss level
        if (progressByte >= 3)
        {
            PseudoCompleteEvent(league1.GetBossEvent());

            foreach(var bearDef in AlphaGame.Instance.bearDB.AllBearDefs) {
                if (bearDef.GetLeagueIndex() != 0)
                    continue;

                // Bears rarer than Rare end at level 1, Rare at level 3, and the rest at level 5.
                // For example, a Common bear raised to 3 by level 2 is raised again to 5 here.
                int bearLevel = bearDef.Rarity > Rarity.Rare ? 1 : (bearDef.Rarity == Rarity.Rare ? 3 : 5);
                AddBear(bearDef, bearLevel);
            }
        }

        if (AlphaGame.HasInstance)
        {
            AlphaGame.Instance.QuitToMenu(AlphaGame.QuitFlag.None);
        }

        mgs.ForceSave();

        // UpsellInstalled fires only after the menu quit and the forced save.
        if (UpsellInstalled != null)
            UpsellInstalled ();
    }

    /// <summary>
    /// Calls AddUnlockedBear again and again, re-reading the unlocked bear each time, until the
    /// bear exists at bearLevel or higher. A bear already at or above that level is left as it is.
    /// </summary>
    void AddBear(BearDefinition bearDef, int bearLevel = 1)
    {
        UnlockedBear ub = MetaGameService.Instance.FindExistingUnlockedBear(bearDef);

        while (ub == null || ub.Level < bearLevel)
        {
            Debug.Log("Adding level to bear: " + bearDef.DisplayName);
            MetaGameService.Instance.AddUnlockedBear(bearDef);
            ub = MetaGameService.Instance.FindExistingUnlockedBear(bearDef);
        }
    }

    /// <summary>
    /// Grants an event's Gold-tier reward and records a Gold-tier high score for it. Events that
    /// are already completed are skipped. So are events whose Gold tier has no single reward item,
    /// which are also logged as errors.
    /// </summary>
    void PseudoCompleteEvent(MatchEventCard eventCard)
    {
        if (eventCard.IsCompleted())
        {
            Debug.Log("Event already completed: " + eventCard.DisplayName);
            return;
        }

        Debug.Log("Auto completing event: " + eventCard.DisplayName);
        var rewardTier = MatchRewardTier.Gold;
        MatchRewardsCard results = MatchRewardsCard.GetRewardForTier(rewardTier, eventCard.Rewards);

        if (results.Only == null)
        {
            Debug.LogError("Non-unique reward: " + eventCard.DisplayName);
            return;
        }

        var item = results.Only;

        // Negative gold amounts are clamped to zero before being added.
        MetaGameService.Instance.AddCurrency(item.Gold > 0 ? item.Gold : 0);

        if (item.IsBearReward)
        {
            var bearReward = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(item.Bear);
            AddBear(bearReward);
        }

        // The recorded score is results.Above, the value given for the Gold tier's reward bracket.
        var entry = new LocalLeaderboards.Entry {
            Score = results.Above,
            SavedTier = MatchRewardTier.Gold,
        };

        MetaGameService.Instance.LocalLeaderboards.RecordHighScore(
            eventCard.ID,
            entry,
            LeaderboardRewardType.NA
            );
    }

    /// <summary>
    /// Checks progress in order: no first bear selected gives "pre-tutorial", a completed boss
    /// gives "post-boss", all filtered pre-boss events done gives "pre-boss", and anything else
    /// gives "post-tutorial".
    /// </summary>
    string GetUpsellProgress()
    {
        if (!MetaGameService.Instance.SelectedFistBear())
            return "pre-tutorial";

        LeagueCard league1 = AlphaGame.Instance.events.GetLeagueAtIndex(0);
        MatchEventCard bossEvent = league1.GetBossEvent();

        if (bossEvent.IsCompleted())
            return "post-boss";

        bool allPreBossComplete = true;
        foreach(var ev in league1.Events) {
            if (ev.IsDailyEvent)
                continue;
            if (ev == league1.GetBossEvent())
                continue;
            if (ev.Rewards.Length == 0)
                continue;

            if (!ev.IsCompleted())
                allPreBossComplete = false;
        }

        return allPreBossComplete ? "pre-boss" : "post-tutorial";
    }

    void OnBranchEvent(System.Collections.Generic.IDictionary<string, object> eventParams)
    {
        // Clicks without a "progress" parameter are ignored completely, including the click
        // events.
        if (!eventParams.ContainsKey("progress"))
            return;

        string phoneNumber = eventParams.GetValue("+phone_number", "phone_number not present") as string;
        // A missing first-session flag defaults to "False", so the click is reported through
        // UpsellLinkClicked.
        bool first = Convert.ToBoolean(eventParams.GetValue("+is_first_session", bool.FalseString));

        if (first)
        {
            if (UpsellLinkClickedNew != null)
                UpsellLinkClickedNew(phoneNumber);
        }
        else
        {
            if (UpsellLinkClicked != null)
                UpsellLinkClicked(phoneNumber);
        }


        // A non-string progress value becomes null here, which ProcessUpsell treats as level 0.
        ProcessUpsell(eventParams["progress"] as string);
    }

    void Start()
    {
        FullyHidden += OnHidden;
        AlphaGame.Instance.branch.ClickedWithParams += OnBranchEvent;
    }

    void OnDestroy()
    {
        // The branch handler is removed only while the game instance still exists.
        if (AlphaGame.HasInstance)
        {
            AlphaGame.Instance.branch.ClickedWithParams -= OnBranchEvent;
        }
    }

    /// <summary>
    /// Waits 0.2 seconds of unscaled time, then calls Cancel for the Cancelled state and Next for
    /// any other state.
    /// </summary>
    void Close(GenericDialog.State state)
	{
		StartCoroutine(__Close(state));
	}

	System.Collections.IEnumerator __Close(GenericDialog.State state)
	{
		var delayEnd = Time.unscaledTime + 0.2f;
		while(delayEnd > Time.unscaledTime)
		{
			yield return null;
		}

		if (state == GenericDialog.State.Cancelled)
		{
			Cancel();
		}
		else
		{
			Next();
		}
	}

    void OnHidden()
    {
        if (upsellCallback != null)
        {
            upsellCallback();
            upsellCallback = null;
        }
    }
}
