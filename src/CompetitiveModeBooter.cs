using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Registered as a <see cref="SingletonBehaviour"/> to <see cref="AlphaGame"/>
/// upon game start. Essentially, this is a persistent script that looks out
/// for competitive challenges sent from external sources (namely, Branch
/// links.) If one is found, it eventually forwards the information about
/// the received challenge to an interested party (see <see cref="RecievedChallenge"/>).
/// </summary>
public class CompetitiveModeBooter : MonoBehaviour
{
    /// <summary>
    /// Invoked once a challenge is ready to show. isMatchInProgress reports whether a match object
    /// still existed when the listener was called, and isTimedCallenge comes from the rules of the
    /// challenge's root event.
    /// </summary>
    public delegate void ChallengeReceiver(
        bool isMatchInProgress, bool isTimedCallenge, AlphaClient.CompetitiveChallengeInstance newChallenge);

    /// <summary>
    /// Whether the pending boot has returned to the menu yet.
    /// </summary>
    private bool isReturnedToMenu;

    /// <summary>
    /// The challenge to load; this is stored as a way to move effectively
    /// executing the challenge load to wherever makes the most sense.
    /// </summary>
    private AlphaClient.CompetitiveChallengeInstance queuedChallenge;

    /// <summary>
    /// Whenever a link provides a challenge ID, we queue it to wait for
    /// its response and optional display when possible.
    /// </summary>
    private Queue<string> challengeDetailsQueue = new Queue<string>();

    /// <summary>
    /// IDs referencing challengeDetailsQueue entries that have already been downloaded,
    /// mapped back to each of their details objects.
    /// </summary>
    private IDictionary<string, AlphaClient.CompetitiveChallengeInstance> challenges =
          new Dictionary<string, AlphaClient.CompetitiveChallengeInstance>();

    private AlphaClient client = new AlphaClient();

    private CancellationToken whileFetching = new CancellationToken();

    private CancellationToken whileVerifying = new CancellationToken();

    /// <summary>
    /// A callback which other components can assign to in order to respond to incoming challenge links.
    /// </summary>
    public event ChallengeReceiver RecievedChallenge;

    /// <summary>
    /// PlayerPrefs key of the challenge that was stopped when the player was not able to take part.
    /// </summary>
    static readonly string s_queuedChallengeKey = "queued_challenge";

    /// <summary>
    /// The entry energy override. A negative value means the entry energy
    /// from the competitive configuration is used.
    /// </summary>
    private int energyOverride;

    /// <summary>
    /// The menu that was on display when the link request was made that we
    /// might need to get back to if the player chooses not to accept it.
    /// </summary>
    private MenuMode interruptedMode;

    /// <summary>
    /// Guarantees only one link at a time is handled.
    /// </summary>
    private bool isHandlingChallenge;

    /// <summary>
    /// Accepts or declines the queued challenge.
    /// </summary>
    public void OnChallengeDecision(bool isChosen)
    {
        // Exactly one answer is expected per presented challenge. Either branch clears
        // queuedChallenge, so a second call passes null to StartChallengeMatch.
        if (isChosen)
        {
            // isHandlingChallenge stays set until StartChallengeMatch finishes, so no other link
            // can start a load while the menu switches.
            StartCoroutine(StartChallengeMatch(queuedChallenge));
        }
        else
        {
            // return whence we came
            AlphaGame.RequestNewMenuMode(interruptedMode);
            // Declining ends the handling here, because no match coroutine will run to release the
            // flag.
            isHandlingChallenge = false;
        }
        queuedChallenge = null;
    }

    /// <summary>
    /// Whether a challenge was saved earlier because it could not be
    /// played at the time.
    /// </summary>
    public bool IsSavedChallengeToBoot {
        get {
            // PlayerPrefs.GetString returns an empty string for a missing key, so both an unset
            // key and a cleared one count as nothing saved.
            return ! string.IsNullOrEmpty(SavedChallenge);
        }
    }

    /// <summary>
    /// Loads the saved challenge.
    /// </summary>
    public void LoadSavedChallenge()
    {
        // The saved ID is cleared before the load begins. If the load refuses again, for example
        // because competitive mode is still locked, BeginChallengeLoad writes the ID back.
        string savedID = SavedChallenge;
        SavedChallenge = null;
        BeginChallengeLoad(savedID);
    }

    /// <summary>
    /// Loads the challenge with a certain ID as if it were received from a link.
    /// Only works when the game is in a state where that's appropriate.
    /// </summary>
    public void ForceLoadChallenge(string challengeID, int energyOverride)
    {
        // Goes through the same availability, connection and match checks as a link, so it can
        // still refuse or save the ID.
        BeginChallengeLoad(challengeID, energyOverride);
    }

    void Start()
    {
        // Link events are only subscribed here. Links that arrive before Start are not seen by
        // this component.
        SingletonBehaviour<AlphaGame>.Instance.branch.ClickedWithParams += OnBranchEvent;
        SingletonBehaviour<AlphaGame>.Instance.ReturnedToMenu += OnReturnedToMenu;
    }

    void OnEnable()
    {
        // The fetch loop lives only while the component is enabled; Unity stops its coroutines
        // when it is disabled. Each re-enable starts a new loop.
        StartCoroutine(FetchChallenges());
    }

    /// <summary>
    /// Implements the MonoBehaviour OnDestroy() event.
    /// </summary>
    void OnDestroy()
    {
        // During shutdown AlphaGame may already be gone, and touching Instance could recreate it
        // or throw, so unsubscribing is skipped.
        if (AlphaGame.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.branch.ClickedWithParams -= OnBranchEvent;
            SingletonBehaviour<AlphaGame>.Instance.ReturnedToMenu -= OnReturnedToMenu;
        }
    }

    /// <summary>
    /// The challenge to load from a previous session, if one exists.
    /// </summary>
    public string SavedChallenge {
        get {
            return PlayerPrefs.GetString(s_queuedChallengeKey);
        }
        set {
            // Assigning null stores the key through PlayerPrefs.SetString, which
            // IsSavedChallengeToBoot then reads back as empty.
            PlayerPrefs.SetString(s_queuedChallengeKey, value);
        }
    }

    /// <summary>
    /// Coroutine that services all possible competitive CHALLENGE data from the server.
    /// </summary>
    private IEnumerator FetchChallenges()
    {
        // This loop runs for the component's whole enabled life. It handles one queued ID at a
        // time and waits each frame while the queue is empty.
        while (true)
        {
            if (challengeDetailsQueue.Count > 0)
            {
                // The token is reused for every fetch. It must be reset before it is handed to the
                // input lock and the overlay, or a token left cancelled by the last fetch would
                // release them at once.
                whileFetching.Reset();
                InputManager.instance.DisallowInputUntil(whileFetching, "fetching challenge");
                SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(whileFetching);

                string nextChallengeID = challengeDetailsQueue.Dequeue();
                IEnumerator challengeGetter = client.RequestCompetitiveChallengeDetails(
                    nextChallengeID, OnChallengeDetails);
                yield return StartCoroutine(challengeGetter);

                // Cancelling lifts the input block and the wait overlay whether the fetch
                // succeeded or not.
                whileFetching.Cancel();
            }
            else
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Callback for when competitive challenge details are received for a
    /// challenge ID that was received from a link.
    /// </summary>
    /// <param name="newChallengeDetails">The details of the competitive
    /// challenge instance, or null if they could not be loaded.</param>
    private void OnChallengeDetails(AlphaClient.CompetitiveChallengeInstance newChallengeDetails)
    {
        // A null result means the details could not be fetched. The ID is not cached and not
        // re-queued, so the user has to follow the link again.
        if (newChallengeDetails == null)
        {
            string msg = "This challenge could not be loaded. Please try again later.";
            new PopUpDialogRequest("rx challenge error", msg, PopUpPriority.Info)
                .WithYesLabel("OK", PopUpIcon.Check)
                .WithModifiers(PopUpDialog.Modifiers.ShowUserID)
                .Commit();
        }
        else
        {
            // Details are cached by ID, so the same link clicked later skips the download. Entries
            // are never removed.
            challenges[newChallengeDetails.ID] = newChallengeDetails;
            RequestChallengePresent(newChallengeDetails);
        }
    }

    /// <summary>
    /// Callback for when the app receives any Branch.IO event, including a
    /// user's attempt to load a competitive challenge link.
    /// </summary>
    /// <param name="eventParams">The event details.</param>
    private void OnBranchEvent(IDictionary<string, object> eventParams)
    {
        // Equals is called on the stored object, so the value only matches when it is the string
        // "competitive". A null value under "mode" would throw here.
        bool isCompetitive = eventParams.ContainsKey("mode") &&
            eventParams["mode"].Equals("competitive");
        if (! isCompetitive)
        {
            return;
        }

        if (! eventParams.ContainsKey("challenge_id"))
        {
            Debug.LogError("competitive branch link had no challenge_id");
            return;
        }

        // This cast throws if the link sends challenge_id as anything other than a string.
        string challengeID = (string)eventParams["challenge_id"];
        BeginChallengeLoad(challengeID);
    }

    /// <summary>
    /// Okay, go ahead and start loading a challenge specified by its
    /// ID alone and, optionally, the session entry energy.
    /// </summary>
    private void BeginChallengeLoad(string challengeID, int energyOverride = -1) {
        Debug.Log("BOOT got challenge " + challengeID);

        // While one challenge is being verified, presented or started, new links are dropped and
        // not queued.
        if (isHandlingChallenge)
        {
            Debug.Log ("BOOT ignored beginload");
            return; // too late and too soon!
        }

        // Stored on the instance before any check, so a refused load still overwrites it. A value
        // of -1 means the configured entry cost is used.
        this.energyOverride = energyOverride;

        if (! SingletonBehaviour<AlphaGame>.Instance.IsCompetitiveModeAvailable())
        {
            string mesg = "You tried to load a Verses challenge, but you need to play just a little bit of the Chapter campaign first.\n\nThis challenge has been saved, and will be available later.";
            new PopUpDialogRequest("challenge-but-locked", mesg, PopUpPriority.Info)
                .WithYesLabel("CLOSE", PopUpIcon.Check)
                .WithModifiers(PopUpDialog.Modifiers.ShowBear)
                .Commit();
            // Only the most recent locked challenge is kept; a newer one replaces it.
            SavedChallenge = challengeID;
            return;
        }
        else if (! SingletonBehaviour<AlphaGame>.Instance.internet.IsConnected ||
                 AlphaGame.CurrentMenuMode == MenuMode.Offline)
        {
            // The two messages are chosen by connection state: when connected, the only way to get
            // here is offline menu mode.
            string isConnectedText = SingletonBehaviour<AlphaGame>.Instance.internet.IsConnected ?
                "you are in offline mode. Re-enter online mode and try again." :
                    "you don't seem to be online. Please try again later.";
            string offlineMesg = "You tried to load a Verses challenge, but " +
                isConnectedText +
                    "\n\nNetwork Error: " +
                    (int)SingletonBehaviour<AlphaGame>.Instance.internet.CurrentConnectionStatus;
            new PopUpDialogRequest(
                "respond-no-internet", offlineMesg, PopUpPriority.Info)
                .WithYesLabel("CLOSE", PopUpIcon.Check)
                .Commit();
            return;
        }

        // Only a Verses match blocks the load. Any other kind of match is quit later, in
        // PresentChallenge.
        if (SingletonBehaviour<AlphaMatch>.HasInstance &&
                SingletonBehaviour<AlphaMatch>.Instance.CurrentMatchMode == MenuMode.Competitive)
        {
            string mesg = "You tried to load a challenge, but you're already in a Verses match. Complete this match and try again later.";
            new PopUpDialogRequest("challenge-but-verses-match", mesg, PopUpPriority.Info)
                .WithYesLabel("CLOSE", PopUpIcon.Check)
                .Commit();
            return;
        }

        // all good, okay to load a match
        if (challenges.ContainsKey(challengeID))
        {
            // When the details are already cached there is no fetch, and the challenge goes
            // straight to verification.
            RequestChallengePresent(challenges[challengeID]);
        }
        else if (! challengeDetailsQueue.Contains(challengeID))
        {
            // Duplicate IDs are not queued twice while one is waiting. One that is being fetched
            // right now has already been dequeued, so it can be queued again.
            challengeDetailsQueue.Enqueue(challengeID);
        }
    }

    private void RequestChallengePresent(AlphaClient.CompetitiveChallengeInstance challengeToLoad)
    {
        if (isHandlingChallenge)
        {
            // tooo late bro
            Debug.Log ("BOOT ignored presentation");
            return;
        }

        // The flag is set before the server check, which keeps a second presentation out until
        // OnChallengeVerify or a later step clears it.
        isHandlingChallenge = true;
        whileVerifying.Reset();
        InputManager.instance.DisallowInputUntil(whileVerifying, "verifying challenge");
        SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(whileVerifying);
        StartCoroutine(client.CanPlayChallenge(challengeToLoad, OnChallengeVerify));
    }

    /// <summary>
    /// Callback for the server response that determines whether a
    /// competitive challenge is loadable by the current user.
    /// </summary>
    /// <param name="challengeToLoad">Challenge to potentially load.</param>
    /// <param name="isLoadable">Whether or not the challenge is loadable.</param>
    /// <param name="reasonWhyNotLoadable">A fairly internal message about why the challenge is locked.</param>
    private void OnChallengeVerify(AlphaClient.CompetitiveChallengeInstance challengeToLoad, bool isLoadable,
                                   string reasonWhyNotLoadable)
    {
        // The input block is lifted before the result is acted on, so the failure dialog can be
        // answered.
        whileVerifying.Cancel();
        if (isLoadable)
        {
            StartCoroutine(PresentChallenge(challengeToLoad));
        }
        else
        {
            string msg = "Whoops! Looks like you can't play this challenge, because " +
                reasonWhyNotLoadable + ".";
            new PopUpDialogRequest("challenge-boot-fail", msg, PopUpPriority.Info)
                .WithYesLabel("CLOSE", PopUpIcon.Check)
                .WithModifiers(PopUpDialog.Modifiers.ShowUserID)
                .Commit();
            isHandlingChallenge = false;
        }
    }

    /// <summary>
    /// Coroutine that transitions out of the current state (quitting any
    /// match in progress) and hands the challenge to the listener.
    /// </summary>
    /// <param name="challengeToLoad">Challenge to present.</param>
    private IEnumerator PresentChallenge(AlphaClient.CompetitiveChallengeInstance challengeToLoad)
    {
        // A player's own challenge is refused only at this point, after the server has already
        // said it can be played.
        bool isOwnChallenge = challengeToLoad.ChallengerID ==
            SingletonBehaviour<AlphaGame>.Instance.Info.UserID;
        if (isOwnChallenge)
        {
            string msg = "You tried to load your own challenge! Get other people to play it to earn rewards.";
            new PopUpDialogRequest("clicked-own-chall", msg, PopUpPriority.Info)
                .WithYesLabel("CLOSE", PopUpIcon.Check)
                .Commit();
            isHandlingChallenge = false;
            yield break;
        }

        // Remembered so that declining can return the player to the screen the link interrupted.
        interruptedMode = AlphaGame.CurrentMenuMode;
        queuedChallenge = challengeToLoad;

        // Looked up before any match is quit. The result is dereferenced in the listener call
        // below without a null check.
        MatchEventCard rootEvent = SingletonBehaviour<AlphaGame>.Instance.events
            .FindCompetitiveRootEvent(queuedChallenge.EventID);

        if (SingletonBehaviour<AlphaMatch>.HasInstance)
        {
            Debug.Log ("BOOT quitting match");
            SingletonBehaviour<AlphaMatch>.Instance.IsPostMatchSequencePauseRequested = true;
            // Reset before quitting, so only a ReturnedToMenu that comes after this quit ends the
            // wait.
            isReturnedToMenu = false;
            SingletonBehaviour<AlphaGame>.Instance.QuitToMenu(AlphaGame.QuitFlag.KeepSaveGame);
            while (! isReturnedToMenu)
            {
                yield return null;
            }

            // One more frame after the return lets the menu settle before its idle state is
            // checked.
            yield return null;
            Debug.Log ("BOOT quitted match");
        }

        if (! SingletonBehaviour<AlphaMenu>.Instance.IsIdleInMenu)
        {
            // first, prepare the menu
            Debug.Log ("BOOT not idle; backing out to None");
            AlphaGame.RequestNewMenuMode(MenuMode.None);
            // Waits for the menu switch to finish. A switch that never reaches None would keep
            // this coroutine running forever.
            while (AlphaGame.CurrentMenuMode != MenuMode.None)
            {
                yield return null;
            }
            Debug.Log ("BOOT backed out");
        }

        // If nothing is listening, isHandlingChallenge stays set and every later link is ignored.
        if (RecievedChallenge != null)
        {
            // HasInstance is read again here, after any quit, so the listener is told whether a
            // match still exists.
            RecievedChallenge(SingletonBehaviour<AlphaMatch>.HasInstance, rootEvent.Rules.IsTimed, challengeToLoad);
        }
    }

    private void OnReturnedToMenu()
    {
        isReturnedToMenu = true;
    }

    private IEnumerator StartChallengeMatch(AlphaClient.CompetitiveChallengeInstance challengeParams)
    {
        AlphaGame.RequestNewMenuMode(MenuMode.Competitive);
        Debug.Log ("BOOT switching to compet");
        // The match must not start until the competitive menu is actually showing.
        while (AlphaGame.CurrentMenuMode != MenuMode.Competitive)
        {
            // wait for tween in progress to complete
            yield return null;
        }
        Debug.Log ("BOOT switched to compet");

        try
        {
            MatchEventsView events = SingletonBehaviour<AlphaGame>.Instance.events;
            // The event instance is a duplicate, so the energy cost and rewards changed below do
            // not alter the shared event definition.
            MatchEventInstance competEventInstance = events.DuplicateCompetitiveEventInstance(
                challengeParams.EventID);
            CompetitiveEventsCard competConfig = events.CompetitiveConfig;
            if (energyOverride >= 0) {
                competEventInstance.Event.EntryEnergyCost = energyOverride;
            } else {
                int entryCost = competEventInstance.Event.Rules.IsTimed ?
                    competConfig.RespondTimedChallengeEnergyCost :
                        competConfig.RespondBasicChallengeEnergyCost;
                competEventInstance.Event.EntryEnergyCost = entryCost;
            }

            // Silver goes above half of the challenger's score and gold above the full score. With
            // a score of 1001, silver needs above 500 (integer division) and gold above 1001.
            int scoreToBeat = challengeParams.Score;

            competEventInstance.Event.Rewards = new MatchRewardsCard[]
            {
                competConfig.ResponseSilver.CreateShallowCopyWithAbove(scoreToBeat / 2),
                competConfig.ResponseGold.CreateShallowCopyWithAbove(scoreToBeat),
            };

            CompetitiveParameters competParams = new CompetitiveParameters
            {
                ChallengeID         = challengeParams.ID,
                Seed                = challengeParams.Seed,
                MadlibClass         = challengeParams.MadlibClass,
                ChallengerMadlib    = challengeParams.ChallengerMadlib,
                ChallengerSkinName  = challengeParams.ChallengerBearSkin,
                ChallengerNickname  = challengeParams.ChallengerNick
            };

            AlphaMatchDefinition matchDef = new AlphaMatchDefinition
            {
                Rules = competEventInstance.Event.Rules,
                ID = competEventInstance.Event.ID,
                CompetitiveParams = competParams
            };

            SingletonBehaviour<AlphaMenu>.Instance.StartNewMatch(matchDef, competEventInstance, null, null);
        }
        catch (System.Exception e)
        {
            SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError("could not parse challenge params", e.ToString());
            new PopUpDialogRequest("challenge-parse-error", "Sorry, but your challenge couldn't be loaded.", PopUpPriority.Info)
                .WithYesLabel("RETURN TO MENU", PopUpIcon.Check)
                .WithModifiers(PopUpDialog.Modifiers.ShowUserID)
                .WithCallback((System.Action)delegate{ OnChallengeDecision(false); })
                .Commit();
        }

        // Released after both success and failure, so new links are accepted again once the match
        // has been started.
        isHandlingChallenge = false;
    }

    /// <summary>Helper method that attempts to silently parse
    /// integers from a potentially-ambiguous dictionary field.</summary>
    /// 
    /// <returns>The field value, if it's able to be parsed, or
    /// zero if the field is of an unsupported type.</returns>
    /// <param name="container">Dictionary to query.</param>
    /// <param name="fieldName">Name of the stored field.</param>
    private static int GetIntFromField(IDictionary<string, object> container,
                                       string fieldName)
    {
        // Throws KeyNotFoundException when the field is missing. A string value that is not a
        // number makes int.Parse throw.
        object fieldValue = container[fieldName];
        if (fieldValue is string)
        {
            return int.Parse((string)fieldValue);
        }
        else if (fieldValue is long)
        {
            // Casting long to int in an unchecked context keeps only the low 32 bits, so values
            // outside the int range wrap.
            return (int)(long)fieldValue;
        }
        else if (fieldValue is int)
        {
            return (int)fieldValue;
        }
        else
        {
            return 0; // best guess
        }
    }
}

/// <summary>
/// Parameters attached to a competitive challenge match.
/// </summary>
[System.Serializable]
public class CompetitiveParameters
{
    public CompetitiveParameters()
    {

    }

    public string ChallengeID;
    public int Seed;
    public string MadlibClass;
    public string ChallengerMadlib;
    public string ChallengerSkinName;
    public string ChallengerNickname;
}
