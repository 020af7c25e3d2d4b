/*
 * Starts a search for a random competitive challenge and shows its energy cost. A
 * CancellationToken blocks input and keeps the please-wait overlay up from the click until the
 * AlphaClient coroutine reports back. The callback then either shows a popup or loads the
 * challenge.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

class FindRandomCompetitiveChallengeButton : MonoBehaviour
{
    [SerializeField]
    Text costLabel;

    [SerializeField]
    GameObject costRoot;

    CancellationToken findingChallenge = new CancellationToken();

    public void FindRandomChallenge()
    {
        // Any earlier search's token is cancelled first, then reset so the same token can gate
        // this new search.
        findingChallenge.EnsureCancelled();
        findingChallenge.Reset();

        InputManager.instance.DisallowInputUntil(findingChallenge, "finding challenge");
        SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(findingChallenge);

        Animator anim = GetComponent<Animator>();
        anim.SetTrigger("is-clicked");

        IEnumerator z = new AlphaClient().FindRandomCompetitiveChallenge(OnRandomChallengeFound);
        StartCoroutine(z);
    }

    int EventCost { get { return SingletonBehaviour<AlphaGame>.Instance.events.CompetitiveConfig.RandomChallengeEnergyCost; } }

    void OnEnable()
    {
        costLabel.text = EventCost.ToString();
        // With ads removed, the cost display is hidden.
        costRoot.SetActive(!MetaGameService.Instance.GetIAPRemovedAds());
    }

    void OnRandomChallengeFound(string challengeID)
    {
        // Cancelling first releases input and the overlay for both the failure and success paths.
        findingChallenge.Cancel();
        if (string.IsNullOrEmpty(challengeID))
        {
            string msg = "Sorry, random challenges aren't available right now. Please try again later.";
            new PopUpDialogRequest("no random challenge", msg, PopUpPriority.Info)
                .WithYesLabel("OK", PopUpIcon.Check)
                .WithModifiers(PopUpDialog.Modifiers.ShowUserID)
                .Commit();
        }
        else
        {
            // The same cost shown on the button is passed to the booter that loads the challenge.
            SingletonBehaviour<AlphaGame>.Instance.competModeBooter.ForceLoadChallenge(challengeID, EventCost);
        }
    }
}
