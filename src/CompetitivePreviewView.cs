/*
 * Shows an incoming competitive challenge and relays the player's accept-or-decline choice. When
 * the booter raises a challenge, the labels are filled from format strings captured at wake-up. If
 * the menu is not already showing, a coroutine waits for the competitive menu mode before the
 * parent submenu transitions to it. The challenger bear appears and hides with the menu, and
 * completing the menu reports the decision back to the booter.
 */
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(AGenericMenu))]
class CompetitivePreviewView : MonoBehaviour
{
    [SerializeField] GameObject currentMatchWarningObject;

    [SerializeField] Text madlibLabel;
    [SerializeField] Text descriptionLabel;
    [SerializeField] Text titleLabel;

    [SerializeField] CompetitiveModeSubmenuController parent;
    [SerializeField] BearPoolSpawner challengerAnchor;

    AGenericMenu menu;

    string titleFormat;
    string descriptionFormat;

    AlphaClient.CompetitiveChallengeInstance queuedChallenge = null;

    void Awake()
    {
        AlphaGame.Instance.competModeBooter.RecievedChallenge += OnChallenge;

        menu = GetComponent<AGenericMenu>();
        menu.Completing += OnCompleting;

        menu.Appeared += OnAppear;
        menu.Hiding += OnHide;

        // The labels' authored text is kept as format strings. PopulateMenu overwrites those
        // labels, so the placeholders must be read here, before any challenge is shown.
        titleFormat = titleLabel.text;
        descriptionFormat = descriptionLabel.text;

        gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        if (AlphaGame.HasInstance)
            AlphaGame.Instance.competModeBooter.RecievedChallenge -= OnChallenge;

        menu.Completing -= OnCompleting;

        menu.Appeared -= OnAppear;
        menu.Hiding -= OnHide;
    }

    void OnChallenge(bool wasInMatch, bool isTimedChallenge, AlphaClient.CompetitiveChallengeInstance newChallenge)
    {
        PopulateMenu(wasInMatch, isTimedChallenge, newChallenge);

        // A challenge that arrives while the menu is visible only repopulates it in place. The
        // object is inactive after Awake, so the game instance hosts the coroutine.
        if (!menu.IsVisible)
            AlphaGame.Instance.StartCoroutine(PresentMenu());
    }

    void OnAppear() { challengerAnchor.Appear(); }
    void OnHide() { challengerAnchor.Hide(); }

    IEnumerator PresentMenu()
    {
        AlphaGame.RequestNewMenuMode(MenuMode.Competitive);
        // Polls once per frame until the mode switch has taken effect, so the transition happens
        // in the competitive menu mode.
        while (AlphaGame.CurrentMenuMode != MenuMode.Competitive)
            yield return null;

        parent.TransitionTo(menu);
    }

    void PopulateMenu(bool isMatchInProgress, bool isTimedChallenge, AlphaClient.CompetitiveChallengeInstance newChallenge)
    {
        titleLabel.text = string.Format(titleFormat, newChallenge.ChallengerNick);
        
        // The description format takes the challenge score as {0} and this phrase as {1}.
        var timedFormat = isTimedChallenge ? "a Timed" : "an Untimed";
        descriptionLabel.text = string.Format(descriptionFormat, newChallenge.Score, timedFormat);

        madlibLabel.text = newChallenge.ChallengerMadlib;

        currentMatchWarningObject.SetActive(isMatchInProgress);

        challengerAnchor.SetSkinFromName(newChallenge.ChallengerBearSkin);
    }

    void OnCompleting()
    {
        // A canceled menu counts as a decline and anything else counts as accepting. Only a
        // decline makes this view navigate back.
        var isAccepting = !menu.IsCanceled();

        AlphaGame.Instance.competModeBooter.OnChallengeDecision(isAccepting);

        if (isAccepting)
        {
        }
        else
        {
            parent.TransitionBack();
        }
    }
}
