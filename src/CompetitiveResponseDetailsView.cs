/*
 * Shows one response to a competitive challenge beside the challenger's entry, with names, both
 * scores, both madlibs in speech bubbles, bear skins and win or lose poses. Set fills everything
 * from a challenge and a response index and caches them, so NextResponse and PrevResponse step
 * through the list by calling Set again. Share shows a polaroid with a caption built in Set and
 * blocks input under a cancellation token while it runs. Two seconds after the flash, it hands the
 * polaroid texture to the sharing dialog. Hiding the menu cancels the token and removes the
 * polaroid.
 */
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

class CompetitiveResponseDetailsView : MonoBehaviour
{
    [SerializeField] Text titleLabel;
    [SerializeField] Text challengerNameLabel;
    [SerializeField] Text responderNameLabel;

    [SerializeField] Text ourScoreLabel;
    [SerializeField] Text theirScoreLabel;

    [SerializeField] Transform challengerSpeechAnchor;
    [SerializeField] Transform responderSpeechAnchor;

    [SerializeField] Text challengerLocalMadlibLabel;
    [SerializeField] Text responderLocalMadlibLabel;

    [SerializeField] GameObject nextButtonRoot;
    [SerializeField] GameObject prevButtonRoot;

    [SerializeField] BearPoolSpawner challengerAnchor;
    [SerializeField] BearPoolSpawner responseAnchor;

    [SerializeField] PolaroidController polaroid;

    /// <summary>
    /// Authored title text with a {0} placeholder for the responder's nickname, captured in Awake.
    /// </summary>
    string titleFormat;

    AlphaClient.CompetitiveChallengeInstance cachedChallenge;
    int cachedResponseIndex;

    bool isChallengerWinner;

    string polaroidMsg;

    /// <summary>
    /// Holds input disabled during polaroid sharing. It is cancelled when the share dialog opens,
    /// when a new share starts, or when the menu hides.
    /// </summary>
    CancellationToken sharing = new CancellationToken();

    public AGenericMenu Menu { get; private set; }

    public void Set(AlphaClient.CompetitiveChallengeInstance challenge, int responseIndex)
    {
        var responses = challenge.ResponseList;
        var responseCount = responses.Length;
        // responseIndex must lie within the loaded responses. The next and prev buttons toggled
        // below keep navigation between 0 and Length-1.
        var response = responses.Responses[responseIndex];

        titleLabel.text = string.Format(titleFormat, response.RespondingPlayerNickname);

        ourScoreLabel.text = challenge.Score.ToString("n0");
        theirScoreLabel.text = response.Score.ToString("n0");

        var madlibsLevel = AlphaGame.Instance.madlibsCanvas;

        madlibsLevel.SetSpeechBubble(madlibsLevel.VerticalSpeechBubble);
        madlibsLevel.VerticalSpeechBubble.SetAnchoredTo(challengerSpeechAnchor);
        // The chained assignment puts the madlib in both the local label and the speech bubble.
        madlibsLevel.VerticalSpeechBubble.Content = challengerLocalMadlibLabel.text = challenge.ChallengerMadlib;

        madlibsLevel.EnsureSecondSpeechBubble().SetAnchoredTo(responderSpeechAnchor);
        madlibsLevel.EnsureSecondSpeechBubble().Content = responderLocalMadlibLabel.text = response.Madlib;

        // With 3 responses, index 0 shows only next, index 2 shows only prev, and index 1 shows
        // both.
        nextButtonRoot.SetActive(responseIndex < responseCount - 1);
        prevButtonRoot.SetActive(responseIndex > 0);

        cachedChallenge = challenge;
        cachedResponseIndex = responseIndex;

        challengerNameLabel.text = challenge.ChallengerNick;
        responderNameLabel.text = response.RespondingPlayerNickname;

        challengerAnchor.SetSkinFromName(challenge.ChallengerBearSkin);
        responseAnchor.SetSkinFromName(response.BearSkin);

        // A tie counts as the responder's win, matching the icon rule in the summary row.
        isChallengerWinner = challenge.Score > response.Score;

        // While inactive, the poses are applied later by OnAppear.
        if (gameObject.activeInHierarchy)
            AnimateBears();

        var ourID = AlphaGame.Instance.Info.UserID;

        // The caption is written from the local player's side when they are one of the two
        // players. Otherwise it is a neutral "X beat Y!".
        if (ourID == challenge.ChallengerID)
        {
            polaroidMsg = (isChallengerWinner ? "I beat " : "I lost to ") + response.RespondingPlayerNickname + "!";
        }
        else if (ourID == response.RespondingPlayerID)
        {
            polaroidMsg = (isChallengerWinner ? "I lost to " : "I beat ") + challenge.ChallengerNick + "!";
        }
        else
        {
            var winner = isChallengerWinner ? challenge.ChallengerNick : response.RespondingPlayerNickname;
            var loser = isChallengerWinner ? response.RespondingPlayerNickname : challenge.ChallengerNick;

            polaroidMsg = winner + " beat " + loser + "!";
        }
    }

    public void NextResponse()
    {
        HidePolaroid();
        Set(cachedChallenge, cachedResponseIndex + 1);
    }

    public void PrevResponse()
    {
        HidePolaroid();
        Set(cachedChallenge, cachedResponseIndex - 1);
    }

    public void Share()
    {
        // Cancelling any earlier share first releases its input block before the token is reset
        // for reuse.
        sharing.EnsureCancelled();
        sharing.Reset();

        InputManager.instance.DisallowInputUntil(sharing, "taking polaroid");

        polaroid.PrepForAppear(polaroidMsg);
        // The speech anchors are hidden while the polaroid shows and are restored by HidePolaroid.
        challengerSpeechAnchor.gameObject.SetActive(false);
        responderSpeechAnchor.gameObject.SetActive(false);

        polaroid.Appear(OnPolaroidFlash);
    }

    void Awake()
    {
        titleFormat = titleLabel.text;

        Menu = GetComponent<AGenericMenu>();

        Menu.Appeared += OnAppear;
        Menu.Hiding += OnHide;

        gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        Menu.Appeared -= OnAppear;
        Menu.Hiding -= OnHide;
    }

    void OnAppear()
    {
        challengerAnchor.Appear();
        responseAnchor.Appear();
        AnimateBears();
    }

    void OnPolaroidFlash()
    {
        StartCoroutine(WaitThenShare());
    }

    IEnumerator WaitThenShare()
    {
        // Waits two seconds after the flash, then ends the input block and opens the share dialog.
        yield return new WaitForSeconds(2);
        sharing.EnsureCancelled();
        AlphaGame.Instance.sharingDialog.AskForCompleteChallengeShare(challengerNameLabel.text, responderNameLabel.text, isChallengerWinner, polaroid.PolaroidTexture);
    }

    void HidePolaroid()
    {
        polaroid.Hide();
        challengerSpeechAnchor.gameObject.SetActive(true);
        responderSpeechAnchor.gameObject.SetActive(true);
    }

    void AnimateBears()
    {
        // Exactly one of the two bears gets the winning pose.
        challengerAnchor.AnimMediator.IsWinningChallenge = isChallengerWinner;
        responseAnchor.AnimMediator.IsWinningChallenge = !isChallengerWinner;
    }

    void OnHide()
    {
        // Hiding mid-share ends the input block so that input is not left disabled.
        sharing.EnsureCancelled();
        HidePolaroid();

        challengerAnchor.Hide();
        responseAnchor.Hide();
    }
}
