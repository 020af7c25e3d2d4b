/*
 * Tracks when to ask for a newsletter signup and pays the signup gift. The Model moves through
 * FirstDialogNext, SecondDialogNext and Complete: MarkAutomaticShow steps it after each automatic
 * request, MarkEmailGiven jumps to Complete with a gift due, and both call forceSaver. The
 * constructor pays any due gift of 300 coins and clears the flag.
 */
using UnityEngine;
using System;
using LitJson;

public class NewsletterSignupRequestController
{
    public enum Stage
    {
        FirstDialogNext = 0,
        SecondDialogNext,

        Complete
    }

    public class Model
    {
        public Stage currentStage;
        public int lastUpdateGameCount;
        public bool isBribeDue;
    }

    Action forceSaver;
    Model modelInstance;

    public bool IsComplete { get { return modelInstance.currentStage == Stage.Complete; } }

    public NewsletterSignupRequestController(Model newModelInstance, Action forceSave)
    {
        forceSaver = forceSave;
        modelInstance = newModelInstance;
        if(modelInstance.isBribeDue)
        {
            // Cleared before paying, so the gift is paid once for each time the flag is set.
            modelInstance.isBribeDue = false;
            MetaGameService.Instance.PayForItem(MetaGameService.BoughtItem.NewsletterBribe, -300);

            var msg = string.Format("Thank you for signing up to our newsletter!\n\n"
                                           + "As promised, we've gifted you {0} coins.",
                300);

            new PopUpDialogRequest("newsletter-bribe-result", msg, PopUpPriority.Info)
                .WithYesLabel("OK", PopUpIcon.Check)
                .WithModifiers(PopUpDialog.Modifiers.ShowBear | PopUpDialog.Modifiers.ShowCurrencyLabel)
                .Commit();
        }
    }

    public int GetDueRequest()
    {
        if(modelInstance.currentStage == Stage.Complete)
        {
            return 0;
        }

        // Example: at FirstDialogNext with lastUpdateGameCount 0, 23 completed games make the
        // first request due; after it, 35 more games are needed for the second.
        int threshold = (modelInstance.currentStage == Stage.FirstDialogNext) ? 
            23 : 35;

        var currentGameCount = MetaGameService.Instance.GetLifetimeGamesCompleted();
        var gamesSinceLastRequest = currentGameCount - modelInstance.lastUpdateGameCount;
        var isDue = gamesSinceLastRequest >= threshold;

        // Returns 1 or 2 for the request number, or 0 when nothing is due.
        return isDue ? (int)modelInstance.currentStage + 1 : 0;
    }

    public void MarkAutomaticShow()
    {
        modelInstance.currentStage++;
        modelInstance.lastUpdateGameCount = MetaGameService.Instance.GetLifetimeGamesCompleted();
        forceSaver();
    }

    public void MarkEmailGiven()
    {
        modelInstance.lastUpdateGameCount = MetaGameService.Instance.GetLifetimeGamesCompleted();
        modelInstance.currentStage = Stage.Complete;
        modelInstance.isBribeDue = true;
        forceSaver();
    }

    public bool OnPostLoad()
    {
        // A model at SecondDialogNext with no recorded count starts counting from now instead of
        // from zero; true means the model changed.
        if(modelInstance.currentStage == Stage.SecondDialogNext && modelInstance.lastUpdateGameCount == 0)
        {
            modelInstance.lastUpdateGameCount = MetaGameService.Instance.GetLifetimeGamesCompleted();
            return true;
        }

        return false;
    }
}
