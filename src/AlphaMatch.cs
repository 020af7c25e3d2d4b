/*
 * Runs one word-building match: it tracks the letters the player selects, checks them against a
 * loaded word set, scores accepted words and keeps the board playable. Board events feed selection
 * changes into OnSelectedLettersChangedHandler, which recomputes the score and whether the word is
 * acceptable; OnAcceptButtonHandler then commits the word and marks the words-left count stale.
 * Update runs the timer, recounts remaining words and starts FinishMatch once the definition
 * reports the match complete. FinishMatch animates bear scoring, adds post-match extras and hands
 * off to a coroutine that waits for a tap, then grants rewards. PersistMatchData both saves and
 * loads the match state through one bidirectional store.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Holoville.HOTween;
using CodeStage.AntiCheat.ObscuredTypes;
using Thinksquirrel.WordGameBuilder;


public class AlphaMatch : SingletonBehaviour<AlphaMatch>
{
	/// <summary>
	/// Lifecycle: Unitialised until the board is first populated, Playing while words can be
	/// submitted, Finishing during end-of-match animations, and Finished once rewards are granted.
	/// </summary>
	public enum State
	{
		Unitialised,
		Playing,
		Finishing,
		Finished
	}

	public LanguageConfig languageConfig;
	public AlphaBoard alphaBoard;
	public AlphaBoardLayout alphaBoardLayout;
	public GameObject scrollArea;
	public Tutorial tutorial;
	public TutorialFirstRock tutorialFirstRock;
	public Text scoreText;
	public Text scoreTextNew;
	public Transform scoreTextTarget;
	public GameObject inputBar;
	public Text inputText;
	public AButton acceptButton;
	public AButton cancelButton;
	public AButton homeButton;
	public float secondsLeft = 0;
	public bool hintsNeedToBeUpdated = true;
	public CanvasGroup menu;
	public GameObject BearDetailsMenu;
	public ScoreUI scoreScreen;
	public NotificationBear notificationBear;
	public NotificationBear notificationBearHigh;
	public int amountOfRerolls;
	public int minWordLength = -1;
	[HideInInspector]
	public WordGameLanguage wordGameLanguage;
	public bool debugAcceptAny;
	public bool debugFinishNow;
	public bool debugFinishNowGold;
	public event Action<int> PreBonusScoreChanged;
	public event Action<string, int> OnSelectedLettersChanged;
	public event Action<IList<AlphaLetter>, IDictionary<string,int>> OnWordAccepting;
	public event Action<string, int> OnWordAccepted;
	public event Action<GameObject> OnPreFinishMatch;
	public event Action QuittingMatch;
	public event Action StartedPlaying;
	public event Action MadlibRegenerated;
	public event Action MadlibTutorialShown;
	private Action<AlphaMatchDefinition> matchDefChangedCallback;
	/// <summary>
	/// Custom accessors so a late subscriber is immediately called with the current definition, if
	/// one is set, instead of waiting for the next change.
	/// </summary>
	public event Action<AlphaMatchDefinition> MatchDefinitionChanged
	{
		add
		{
			matchDefChangedCallback += value;
			if (MatchDefinition != null)
				value(MatchDefinition);
		}
		remove
		{
			matchDefChangedCallback -= value;
		}
	}

	public event Action<string> CompetitiveChallengeIDUpdated;

	ObscuredInt postMatchExtrasScore = 0;

	/// <summary>
	/// Scans submitted words in order; on equal lengths the first one submitted wins, and it
	/// returns null when no word has been submitted.
	/// </summary>
	public string LongestWord
	{
	    get
	    {
	        var longestLength = 0;
	        string longestWord = null;
	        for (int i = 0; i < allSubmittedWords.Count; ++i)
	        {
	            if (allSubmittedWords[i].Length > longestLength)
	            {
	                longestLength = allSubmittedWords[i].Length;
	                longestWord = allSubmittedWords[i];
	            }
	        }

	        return longestWord;
	    }
	}

	public int TotalBears
	{
	    get
	    {
	        return alphaBoard.AllAlphaBears.Count;
	    }
	}
	
	/// <summary>
	/// Ratio of covered tile area to board area; for example, an 8x6 board (48 cells) with tiles
	/// covering 30 cells gives 0.625.
	/// </summary>
	public float PropTilesExplored
	{
		get
		{
			int totalTiles = MatchDefinition.BoardSize.x * MatchDefinition.BoardSize.y;
			int totalTilesExplored = QuantityTilesExplored;
			float propTilesExplored = (float) totalTilesExplored / (float) totalTiles;
			return propTilesExplored;
		}
	}

		/// <summary>
		/// Sums width times height of every letter, bear and rock, so multi-cell tiles count by the
		/// area they occupy rather than as one.
		/// </summary>
		public int QuantityTilesExplored
		{
			get
			{
				List<GameObject> tilesRemoved = new List<GameObject>();
				for (int i = 0; i < alphaBoard.AllAlphaLetters.Count; i++)
				{
					tilesRemoved.Add(alphaBoard.AllAlphaLetters[i].gameObject);
				}
				for (int j = 0; j < alphaBoard.AllAlphaBears.Count; j++)
				{
					tilesRemoved.Add(alphaBoard.AllAlphaBears[j].gameObject);
				}
				for (int k = 0; k < alphaBoard.AllAlphaRocks.Count; k++)
				{
					tilesRemoved.Add(alphaBoard.AllAlphaRocks[k].gameObject);
				}

				int totalTileArea = 0;
				foreach (GameObject tileRemoved in tilesRemoved)
				{
					totalTileArea += (tileRemoved.GetComponent<AlphaTile>().width * tileRemoved.GetComponent<AlphaTile>().height);
				}

				return totalTileArea;
			}
		}

	public int TotalLogs
	{
		get
		{
			return alphaBoard.AllAlphaRocks.Count;
		}
	}

	public void TriggerRegeneratedMadlib()
	{
		if (MadlibRegenerated != null)
			MadlibRegenerated();
	}

	public void TriggerMadlibTutorialShown()
	{
		if (MadlibTutorialShown != null)
			MadlibTutorialShown();
	}

	/// <summary>
	/// Save and load both route to PersistMatchData because each store.Convert call either writes
	/// or reads the value depending on the store type.
	/// </summary>
	protected override void Awake() {
		base.Awake();
		matchMode = AlphaGame.CurrentMenuMode;
		PersistenceService.Instance.SaveGame += PersistMatchData;
		PersistenceService.Instance.LoadGame += PersistMatchData;
		PersistenceService.Instance.LoadCompleted += PunishAltTabbing;
		CurrentState = State.Unitialised;
		alphaBoard.OnBoardPopulated += OnBoardPopulated;
		NewCompetitiveChallengeID = null;
	}

	/// <summary>
	/// Unhooks everything registered in Awake and Start, and cancels matchEnding so the input lock
	/// taken in FinishMatch is released even if the match is destroyed mid-ending.
	/// </summary>
	protected override void OnDestroy()
	{
		InputManager.instance.RemoveCancelAction(ClearWordsOrHome);
		// Only touches the persistence service when an instance still exists.
		if (PersistenceService.HasInstance)
		{
			PersistenceService.Instance.SaveGame -= PersistMatchData;
			PersistenceService.Instance.LoadGame -= PersistMatchData;
			PersistenceService.Instance.LoadCompleted -= PunishAltTabbing;
		}
		if (alphaBoard != null)
			alphaBoard.OnBoardPopulated -= OnBoardPopulated;
		this.matchEnding.EnsureCancelled();
		base.OnDestroy();
	}

	public void QuitMatch()
	{
		AlphaGame.Instance.QuitToMenu();
	}

	public void RequestShutdown() {
		if (QuittingMatch != null)
			QuittingMatch();
		Destroy(gameObject);
	}

	public State CurrentState
	{
		get;
		private set;
	}

	AlphaMatchDefinition currentMatchDef;
	/// <summary>
	/// Assigning the same definition still refreshes the layout but skips the callbacks and
	/// tutorial setup below.
	/// </summary>
	public AlphaMatchDefinition MatchDefinition
	{
		get
		{
			return currentMatchDef;
		}
		set
		{
			if (value == currentMatchDef) {
				AlphaMatch.Instance.alphaBoardLayout.RefreshLayout();
				return;
			}

			currentMatchDef = value;
			AlphaMatch.Instance.alphaBoardLayout.RefreshLayout();

			// High-level matches drop the "pts" suffix from the score text (see
			// GetPreBonusScoreString).
			isHighLevelMatch = currentMatchDef.cachedFinalScoreMultiplier > 5f;
			if (matchDefChangedCallback != null)
				matchDefChangedCallback(currentMatchDef);
			// The tutorial flags only switch objects on; a later non-tutorial definition does not
			// switch them off.
			if (MatchDefinition.IsTutorial)
			{
				alphaBoard.isTutorial = true;
				tutorial.gameObject.SetActive(true);
			}
			if(MatchDefinition.IsTutorialFirstRock){
				tutorialFirstRock.gameObject.SetActive(true);
			}
			BearDetailsMenu.GetComponent<BearDetailsMenu>().SetMatchDefinition(currentMatchDef);
		}
	}

	public void InitMatch(AlphaMatchDefinition newDefinition)
	{
		MatchDefinition = newDefinition;
		if (MatchDefinition != null) {
			MatchDefinition.StartMatch(this);
		}
	}

	/// <summary>
	/// Sum of accepted-word points and post-match extras; ScoreOffset is not included here and only
	/// affects the displayed text.
	/// </summary>
	public int CurrentPreBonusScore
    {
		get
		{
            return (int)wordScore + (int)postMatchExtrasScore; // match performance += per-word; post-match += extras
        }
    }

	public int CurrentScore
	{
		get
		{
			return CurrentPreBonusScore;
		}
	}

	ObscuredInt scoreOffset = 0;
	public int ScoreOffset
	{
		get
		{
			return scoreOffset;
		}
		set
		{
			if (scoreOffset != value)
			{
				scoreOffset = value;
				PreBonusScoreChanged(CurrentPreBonusScore);
			}
		}
	}

	/// <summary>
	/// Removes from the end so the list shrinks each pass, then fires the selection handler once
	/// rather than per letter.
	/// </summary>
	public void DeselectAll() {
		while (selectedLetters.Count > 0) {
			DeselectLetter(selectedLetters[selectedLetters.Count - 1]);
		}

		OnSelectedLettersChangedHandler(this);
	}

	/// <summary>
	/// Also true while the count is -1 (stale and not yet recounted), so it only returns false
	/// after a recount found no word.
	/// </summary>
	public bool IsAWordLeft()
	{
		return wordsLeft != 0;
	}

    List<AlphaLetter> selectedLetters = new List<AlphaLetter>();
    IDictionary<string, int> contributingBears = new Dictionary<string, int>();
    Dictionary<string, int> totalContributingBears = new Dictionary<string, int>();
    /// <summary>
    /// -1 means stale; after CheckIfTheresWordsLeft it is 0 or 1 because the count stops at the
    /// first word found.
    /// </summary>
    int wordsLeft = -1;
    ObscuredInt selectedLettersScore = 0;
    ObscuredBool isAcceptableWord = false;
    List<string> allSubmittedWords = new List<string>();
	/// <summary>
	/// Pause and don't-end requests are held through cancellation tokens; the timer and auto-finish
	/// check IsRequested each frame.
	/// </summary>
	RefCounter timerPaused = new RefCounter();
	RefCounter dontEnd = new RefCounter();

	/// <summary>
	/// Reset in FinishMatch to lock input and cancelled in CompleteMatchPostBearScores once the
	/// player taps to continue.
	/// </summary>
	CancellationToken matchEnding = new CancellationToken();

	public bool CanAccept
    {
        get
        {
            return isAcceptableWord;
        }
    }

    /// <summary>
    /// Counts characters in the displayed text, not tiles, so a tile carrying several characters
    /// adds more than one.
    /// </summary>
    public int SelectedWordLength
    {
        get
        {
            return inputText.text.Length;
        }
    }

    public IList<string> AllSubmittedWords
    {
        get
        {
            return allSubmittedWords;
        }
    }

	public void RequestTimerPause(CancellationToken pauser)
	{
		timerPaused.RequestService(pauser);
	}

	public void RequestDontEnd(CancellationToken token) {
		dontEnd.RequestService(token);
	}

    /// <summary>
    /// The returned list is this shared static instance, cleared on every call, so a caller must
    /// finish using it before calling again.
    /// </summary>
    static List<string> cachedTileList = new List<string>();
    public static IList<string> AlphaLettersToTileStrings(IList<AlphaLetter> tiles)
    {
        cachedTileList.Clear();
        for (int i = 0; i < tiles.Count; ++i)
        {
            if (!tiles[i].IsSpellable)
                continue;
            cachedTileList.Add(tiles[i].Characters);
        }
        return cachedTileList;
    }

		StringBuilder subwordBuilder = new StringBuilder();
		/// <summary>
		/// Lazy: each candidate string from GetInputCombinations is looked up, and the HashSet
		/// makes each dictionary word yield only once even if several subsets or lookups produce
		/// it, which lets callers stop after the first result.
		/// </summary>
		public IEnumerable<string> GetAllWords(IList<string> tiles, int minLength = 0, int maxLength = int.MaxValue)
		{
			HashSet<string> theWords = new HashSet<string>();
			foreach (string subword in GetInputCombinations(tiles, minLength, maxLength))
			{
				var wordResult = wordGameLanguage.wordSet.FindWord(subword);
				if (!wordResult.isValid)
					continue;
				foreach (var wordResultWord in wordResult.allWords)
				{
					bool added = theWords.Add(wordResultWord);
					if (added)
					{
						yield return wordResultWord;
					}
				}
			}
		}

	public float GameTimeSinceMatchStart
	{
		get
		{
			return gameTimeSinceMatchStart;
		}
	}
	public bool IsMatchFinished()
	{
		return MatchDefinition.IsMatchComplete(this);
	}
	/// <summary>
	/// The reroll counter is raised before the purchase call and is later passed to RecieveReward;
	/// without enough currency the store is opened instead.
	/// </summary>
	public void RerollReward() {
		int rerollPrice = 385;
		if(MetaGameService.Instance.Currency >= rerollPrice){
			amountOfRerolls++;
			MetaGameService.Instance.RerollReward(rerollPrice, MatchDefinition);
			SoundManager.Instance.PurchaseComplete.Play();
			StartCoroutine(RerollRewardCoroutine());
		}else{
			SingletonBehaviour<AlphaMenu>.Instance.OpenStoreOnSuccess(true, "You need " + rerollPrice + " coins to adopt one more bear.");
		}
	}
	IEnumerator RerollRewardCoroutine(){
		CancellationToken curtainDown = new CancellationToken();
		// The curtain hides the swap; the old reward screen is destroyed and one frame is yielded
		// so Unity's deferred Destroy completes before a new screen is instantiated.
		yield return StartCoroutine(SingletonBehaviour<AlphaGame>.Instance.LowerCurtain(Curtain.Drop.Fade, curtainDown, true));
		curtainDown.Cancel();
		Destroy(scoreScreen.rewardScreenRoot);
		yield return null;
		scoreScreen.InstantiateRewardScreen();
		MatchRewardsCard.Reward finalReward = null;
		var rewardTier = CalculateAndReceiveRewards(ref finalReward);
		scoreScreen.rewardScreenController.gameObject.SetActive(true);
		scoreScreen.rewardScreenController.InitPresentation(rewardTier.Tier, finalReward);
		scoreScreen.rewardScreenController.StartPresentation();
	}
	/// <summary>
	/// finalReward is returned through ref; repeated tutorials and offline-only rules get
	/// TieredRewards.Invalid, which then yields no received reward.
	/// </summary>
	public MatchRewardsCard.TieredRewards CalculateAndReceiveRewards(ref MatchRewardsCard.Reward finalReward)
	{
		bool shouldReward = true;
		// Disable rewards for tutorial matches that have been played before
		if (MatchDefinition.IsTutorial && MetaGameService.Instance.IsTutorialCompleted)
			shouldReward = false;
		if(MatchDefinition.Rules.OfflineModeOnly)
			shouldReward = false;

		MatchRewardsCard.TieredRewards tieredRewards = shouldReward ? MatchDefinition.GetRewardsForScore(CurrentScore) : MatchRewardsCard.TieredRewards.Invalid;

		var lootTable = new LootTableSelector(tieredRewards.Tier, MatchDefinition.ID, MatchDefinition.CoverStarName);

		finalReward = RewardCollectionMethods.GetConcreteReward(tieredRewards, lootTable, MatchDefinition.CoverStarName);

		// A tier reached with no concrete reward becomes AllTiersIncomplete and nothing is received;
		// below the first tier it stays None.
		tieredRewards.Tier = finalReward == null && tieredRewards.IsValid ? MatchRewardTier.AllTiersIncomplete : tieredRewards.Tier;

		if(finalReward != null)
			MetaGameService.Instance.RecieveReward(finalReward, tieredRewards.Tier, amountOfRerolls);

		return tieredRewards;
	}

	MenuMode matchMode;
	public MenuMode CurrentMatchMode
	{
		get
		{
			return matchMode;
		}
	}

	public bool IsPostMatchSequencePauseRequested
	{
		get;
		set;
	}

	public string NewCompetitiveChallengeID
	{
		get;
		private set;
	}

	float gameTimeSinceMatchStart;
	bool isStartEventSent;
	/// <summary>
	/// The word set is decompressed before any selection can trigger IsWordAcceptable or
	/// GetAllWords lookups.
	/// </summary>
	void Start()
	{
		WordGameLanguage.LoadLanguage(languageConfig.languageID);
		wordGameLanguage = WordGameLanguage.FindByIdentifier(languageConfig.languageID);
		wordGameLanguage.wordSet.Decompress();
		inputText.text = string.Empty;
		MatchScoreTexts();
		SetButtonAlphas();
		alphaBoard.OnAlphaLetterSelected += OnAlphaLetterSelected;
		alphaBoard.OnAlphaLetterDeselected += OnAlphaLetterDeselected;
		alphaBoard.OnAlphaLettersChanged += OnAlphaLettersChanged;
		alphaBoard.OnAlphaBearsChanged += OnAlphaBearsChanged;
		alphaBoard.OnAlphaBearClicked += OnAlphaBearClicked;
		// Word score convenience events
		PreBonusScoreChanged += _ => SetScoreTextDirty();
		acceptButton.onClick.AddListener(OnAcceptButtonHandler);
		cancelButton.onClick.AddListener(OnCancelButtonHandler);
		homeButton.onClick.AddListener(OnHomeButtonHandler);

		InputManager.instance.PushCancelAction(ClearWordsOrHome);
	}

	void UpdatePreBonusScore()
	{
		if (PreBonusScoreChanged != null)
			PreBonusScoreChanged(CurrentScore);
	}

	void OnAlphaLetterSelected(AlphaLetter l)
 	{
 		selectedLetters.Add(l);
 		// A selection arriving after the match finished is added and immediately undone, so the
 		// handler still runs and the list stays consistent.
 		if (CurrentState == State.Finished)
 		{
 			DeselectLetter(l);
 		}
		OnSelectedLettersChangedHandler(this);
	}

	void OnAlphaLetterDeselected(AlphaLetter l)
	{
		DeselectLetter(l);
		OnSelectedLettersChangedHandler(this);
	}

	void OnAlphaLettersChanged(int x, int y)
	{
	}

	void OnAlphaBearClicked(AlphaBear obj)
	{
		if(CurrentState == State.Playing)
		{
			BearDetailsMenu.GetComponent<GenericDialog>().Show();
			SoundManager.Instance.TapABearForInfo.Play();
		}
	}

	/// <summary>
	/// Recounts only when the count is stale and the board exists, so repeated calls within a frame
	/// cost nothing.
	/// </summary>
	void EnsureWordsLeftCountIsValid()
	{
		if(wordsLeft < 0 && alphaBoard.boardGenerated)
			CheckIfTheresWordsLeft();
	}

/******** START OF PERFORMANCE SENSITIVE CODE ********/
	void CheckIfTheresWordsLeft()
	{
		// Marking spark tiles and flagging hints happens on every recount, tied to each board
		// change.
		MatchDefinition.MarkTilesThatShouldSpark();
		hintsNeedToBeUpdated = true;
		wordsLeft = 0;
		// Words are capped at 7 characters, and the loop stops at the first hit because only
		// whether any word exists matters.
		var allPossibleWords = GetAllWords(AlphaLettersToTileStrings(alphaBoard.AllAlphaLetters), 0, 7);
		var iter = allPossibleWords.GetEnumerator();
		while( iter.MoveNext() ) // don't use `foreach` ... @see http://stackoverflow.com/a/17651673/2241199
		{
			wordsLeft++;
			if (wordsLeft >= 1)
				break;
		}
	}
/********* END OF PERFORMANCE SENSITIVE CODE *********/

	void RequestWordsLeftRecalculation()
	{
		wordsLeft = -1;
	}

	void Update()
	{
		UpdateInput();
		if (scoreTextDirty)
			UpdateScoreText();

		// The StartedPlaying event is sent once, on the first Playing frame; total match time
		// keeps growing while the countdown can be paused.
		if (CurrentState == State.Playing)
		{
			if (!isStartEventSent)
			{
				if (StartedPlaying != null)
					StartedPlaying();
				isStartEventSent = true;
			}
			gameTimeSinceMatchStart += Time.deltaTime;
			if(!timerPaused.IsRequested)
			{
				secondsLeft = Mathf.Max(0, secondsLeft - Time.deltaTime);
				// The final-seconds sound starts once, when a timed match drops to 5 seconds or
				// less.
				if (MatchDefinition.IsTimed && secondsLeft <= 5 && playingHearbeat == false)
				{
					playingHearbeat = true;
					SoundManager.Instance.TimerCountingDownAtTheEndOfTheMatch.Play();
				}
			}
		}

		EnsureWordsLeftCountIsValid();
		// The finish check is skipped while a don't-end request is active or the menu is open.
		if (CurrentState == State.Playing && IsMatchFinished() && !dontEnd.IsRequested && !menu.gameObject.activeSelf)
		{
			// A valid selected word is submitted instead of finishing, unless the board is still
			// animating; the next frame checks again and finishes once nothing acceptable is
			// selected.
			if (!alphaBoard.IsAnimatingStateChange && CanAccept) {
				OnAcceptButtonHandler();
			} else {
				FinishMatch();
			}
		}

		// total playtime
		if (CurrentState == State.Playing && Time.deltaTime > 0)
		{
			if (!AlphaGame.Instance.idleDetector.IsIdle)
			{
				double previousTotalPlaytime = MetaGameService.Instance.GetTotalPlaytime();
				double newTotalPlaytime = previousTotalPlaytime + Time.deltaTime;
				MetaGameService.Instance.SetTotalPlaytime(newTotalPlaytime);
			}
		}
	}

	void UpdateInput()
	{
		if (Input.GetKeyDown(KeyCode.Backspace))
		{
			// Backspace toggles the last selected letter's AToggle rather than editing
			// selectedLetters directly.
			if(selectedLetters.Count > 0)
				selectedLetters[selectedLetters.Count - 1].GetComponent<AToggle>().Toggle();
		}
		else if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return))
			OnAcceptButtonHandler();
	}
	/// <summary>
	/// Locks input, slides the input bar down and the home button up by 170 units (relative
	/// tweens), then scores bears once any board animation is done.
	/// </summary>
	void FinishMatch()
	{
		if(!MatchDefinition.IsTutorial)
			AlphaGame.Instance.internet.IsOfflineModeAllowed = true;
		matchEnding.Reset(); // Don't allow retries or additional taps while the match is ending
		InputManager.instance.DisallowInputUntil(matchEnding, "ending match");

		if (OnPreFinishMatch != null)
			OnPreFinishMatch(gameObject);
		DeselectAll();

		CurrentState = State.Finishing;

		HOTween.To(inputBar.transform, 0.5f, new TweenParms().Prop("localPosition", new Vector3(0, -170, 0), true).Ease(EaseType.EaseOutSine));
		HOTween.To(homeButton.transform, 0.5f, new TweenParms().Prop("localPosition", new Vector3(0, 170, 0), true).Ease(EaseType.EaseOutSine));

		// Each bear's score is added, then the definition's bonus for how many bears are on the
		// map, before the post-score coroutine starts.
		Action next = delegate()
		{
			alphaBoard.AnimateScoreBears(delegate() {
				foreach (var bear in alphaBoard.AllAlphaBears)
				{
					int postMatchBearExtras = bear.GetScore();
					AddPostMatchExtras(postMatchBearExtras);
				}

				var stuff = MatchDefinition.GetPointsForNumberOfBearsOnMap(TotalBears);
				AddPostMatchExtras(stuff);
				StartCoroutine(CompleteMatchPostBearScores());
			});
		};

		if (alphaBoard.IsAnimatingStateChange)
		{
			// The handler removes itself on first call, so next runs exactly once after the
			// current board animation ends.
			Action handleFinishedAnimatingStateChange = null;
			handleFinishedAnimatingStateChange = delegate() {
				alphaBoard.FinishedAnimatingStateChange -= handleFinishedAnimatingStateChange;
				next();
			};
			alphaBoard.FinishedAnimatingStateChange += handleFinishedAnimatingStateChange;
		}
		else
		{
			next();
		}

		SoundManager.Instance.BoardComplete.Play();
	}

	bool playingHearbeat = false;
	IEnumerator CompleteMatchPostBearScores()
	{
		notificationBear.ShowBear(false);
		// The "Time's up" text appears only for timed matches whose countdown reached exactly 0.
		if (MatchDefinition.IsTimed && secondsLeft == 0)
			notificationBear.ShowText("Time's up!\nTap anywhere to continue");
		else
			notificationBear.ShowText("Tap anywhere to continue");

		SoundManager.Instance.CelebrationAtTheEndOfTheGame.Play();

		// The half-second wait keeps an earlier tap from immediately dismissing the notification.
		yield return new WaitForSeconds(0.5f);

		while (IsPostMatchSequencePauseRequested || !PlatformSpecifics.GetInputDown())
			yield return null;

		if (CurrentMatchMode == MenuMode.Competitive)
		{
			MakeCompetitiveEndOfMatchServerRequest();
		}
		
		notificationBear.HideText();
		matchEnding.Cancel(); // allow further taps

		// Rewards are computed before the tutorial is marked complete, so the first tutorial play
		// still passes the IsTutorialCompleted check in CalculateAndReceiveRewards.
		CurrentState = State.Finished;
		MatchRewardsCard.Reward finalReward = null;
		var rewardsTier = CalculateAndReceiveRewards(ref finalReward);
		SoundManager.Instance.KillSounds();
		StartCoroutine(scoreScreen.RefreshText(finalReward, wordScore, postMatchExtrasScore, totalContributingBears, rewardsTier.Tier));
		AlphaGame.Instance.TriggerMatchCompleted(CurrentScore, finalReward, rewardsTier.Tier, MatchDefinition);
		if (MatchDefinition.IsTutorial)
		{
			// Tutorial should be marked complete when the player reaches the first reward
			MetaGameService.Instance.MarkTutorialCompleted();
		}
	}

	void MakeCompetitiveEndOfMatchServerRequest()
	{
		var competModeCache = AlphaGame.Instance.competModeCache;
		// A response match reports its score against the existing challenge; otherwise a new
		// challenge is registered with the board seed and its ID arrives via
		// OnCompetitiveChallengeRecorded.
		if (MatchDefinition.IsCompetitiveResponseMatch)
		{
			var challengeID = MatchDefinition.CompetitiveParams.ChallengeID;
			competModeCache.RegisterChallengeResponse(challengeID, CurrentScore);
		}
		else
		{
			competModeCache.RegisterNewChallenge(CurrentScore, MatchDefinition.ID, alphaBoard.Seed, OnCompetitiveChallengeRecorded);
		}
	}

	/// <summary>
	/// A null ID signals that recording failed; subscribers are still notified with null before the
	/// error popup is shown.
	/// </summary>
	void OnCompetitiveChallengeRecorded(string newChallengeID)
	{
		Debug.Log("got challenge ID " + newChallengeID);
		NewCompetitiveChallengeID = newChallengeID;
		if (CompetitiveChallengeIDUpdated != null)
			CompetitiveChallengeIDUpdated(newChallengeID);
		if (newChallengeID == null)
		{
			var message = "Unfortunately, the server is unreachable.\n\nPlease attempt another challenge later.";
			var req = new PopUpDialogRequest("challenge-submit-error", message, PopUpPriority.Info);
			req.WithYesLabel("OK", PopUpIcon.Check).Commit();
		}
	}

	void OnAlphaBearsChanged(int x, int y)
	{
		UpdatePreBonusScore();
	}

	string GetInputString()
	{
		return AlphaLettersToString(selectedLetters);
	}

	string AlphaLettersToString(IList<AlphaLetter> alphaLetters)
	{
		string stringRef = string.Empty;
		foreach (var l in alphaLetters)
		{
			stringRef += l.Characters;
		}
		return stringRef;
	}

	/// <summary>
	/// Enumerates subsets of the first up to 30 tiles by bitmask, where bit j picks tile j; 30
	/// keeps 1 &lt;&lt; tileCount within int range.
	/// </summary>
	IEnumerable<string> GetInputCombinations(IList<string> tiles, int minLength = 0, int maxLength = int.MaxValue)
	{
		int tileCount = Mathf.Min(30, tiles.Count);
		// For tiles A, B, C, mask 5 (binary 101) builds "AC"; masks run in numeric order, so
		// subsets are not sorted by length.
		for (int i = 0; i < 1 << tileCount; ++i)
		{
			subwordBuilder.Length = 0;
			for (int j = 0; j < tileCount; ++j)
			{
				if ((i & (1 << j)) != 0)
				{
					subwordBuilder.Append(tiles[j]);
					// Appending stops once the length reaches maxLength, so a longer subset yields
					// its first letters only; tiles with several characters can push it past the
					// limit.
					if (subwordBuilder.Length >= maxLength)
						break;
				}
			}

			if (subwordBuilder.Length >= minLength)
			{
				string subword = subwordBuilder.ToString();
				yield return subword;
			}
		}
	}

	/// <summary>
	/// Recomputes the word score and contributing bears (written through ref), acceptability, the
	/// input text and button states, in that order, before notifying listeners.
	/// </summary>
	void OnSelectedLettersChangedHandler(AlphaMatch self)
	{
		string inputString = GetInputString();
		selectedLettersScore = MatchDefinition.GetWordScore(selectedLetters, inputString, ref contributingBears);
		isAcceptableWord = IsWordAcceptable(inputString);
		inputText.text = inputString;
		SetButtonAlphas();
		if (OnSelectedLettersChanged != null)
			OnSelectedLettersChanged(inputString, selectedLettersScore);
	}

	void SetButtonAlphas()
	{
		acceptButton.SetInteractable(CanAccept);
		cancelButton.SetInteractable(selectedLetters.Count > 0);
	}

	bool scoreTextDirty = true;
	void SetScoreTextDirty()
	{
		scoreTextDirty = true;
	}

	/// <summary>
	/// An empty new-score text just copies the score into both labels; otherwise a changed value
	/// updates the new label and fires the "countdown" animation trigger.
	/// </summary>
	void UpdateScoreText()
	{
		if (scoreTextNew.text == string.Empty) {
			MatchScoreTexts ();
		} else if (scoreTextNew.text != GetPreBonusScoreString())
		{
			scoreTextNew.text = GetPreBonusScoreString();
			GetComponent<Animator>().SetTrigger("countdown");
		}
	}

	void MatchScoreTexts(){
		scoreText.text = GetPreBonusScoreString();
		scoreTextNew.text = scoreText.text;
	}

	/// <summary>
	/// Displayed value includes ScoreOffset; for example, 120 word points with an offset of -20
	/// shows "100pts".
	/// </summary>
	string GetPreBonusScoreString()
	{
		var ptsSuffix = isHighLevelMatch ? string.Empty : "pts";
		return CurrentPreBonusScore + ScoreOffset + ptsSuffix;
	}

	void DebugBoardLetters(string title)
	{
		string output = string.Empty;
		foreach(var tile in AlphaLettersToTileStrings(alphaBoard.AllAlphaLetters))
			output += tile;
		Debug.Log(title + " " + output);
	}

	void OnAcceptButtonHandler()
	{
		if (CanAccept)
		{
			if (OnWordAccepting != null)
				OnWordAccepting(selectedLetters, contributingBears);

			// OnWordAccepting fires first so listeners see the selection before the board changes
			// and DeselectAll clears it.
			alphaBoard.StartStateChange();

			string inputString = inputText.text;
			allSubmittedWords.Add(inputString);

			int postMatchWordExtras = selectedLettersScore;
			// Per-word bear contributions accumulate into match totals, which the score screen
			// receives at the end.
			foreach (var bearContribution in contributingBears)
			{
				if (!totalContributingBears.ContainsKey(bearContribution.Key))
					totalContributingBears.Add(bearContribution.Key, bearContribution.Value);
				else
					totalContributingBears[bearContribution.Key] += bearContribution.Value;
			}
			// Word score rises and the offset falls by the same amount, so the displayed score
			// stays unchanged at this moment: with 100 points and a 20-point word, wordScore
			// becomes 120 and the offset -20, still showing 100.
			WordScore = WordScore + postMatchWordExtras;
			ScoreOffset = ScoreOffset - postMatchWordExtras;
			
			alphaBoard.ExpandWord();
			alphaBoard.age();
			alphaBoard.AnimateStateChange();
			DeselectAll();
			
			// The count is only marked stale here; the next Update recounts it.
			RequestWordsLeftRecalculation();

			if (OnWordAccepted != null)
				OnWordAccepted(inputString, postMatchWordExtras);
			
			SoundManager.Instance.SubmitAWord.Play();
		}
	}

	/// <summary>
	/// Registered as the input manager's cancel action: it clears a selection if there is one,
	/// otherwise opens the menu.
	/// </summary>
	void ClearWordsOrHome()
	{
		if (selectedLetters.Count > 0)
			OnCancelButtonHandler();
		else
			OnHomeButtonHandler();
	}

	void OnCancelButtonHandler()
	{
		DeselectAll();
		SoundManager.Instance.ClearAWord.Play();
	}

	/// <summary>
	/// The menu only opens while Playing; an open menu also blocks the auto-finish in Update.
	/// </summary>
	void OnHomeButtonHandler()
	{
		if(CurrentState == State.Playing)
		{
			menu.interactable = true;
			menu.blocksRaycasts = true;
			menu.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Each Convert either writes the field or overwrites it from the store, so the same order of
	/// keys serves both saving and loading.
	/// </summary>
	void PersistMatchData(IPersistentStore store)
	{
		#pragma warning disable 612, 618 // Type or member is obsolete
		int score = WordScore; // wordScore used just for save back compat
		store.Convert("game-score", ref score);
		WordScore = score;
		store.Convert("game-timer", ref secondsLeft);
		store.Convert("game-duration", ref gameTimeSinceMatchStart);
		var def = MatchDefinition;
		store.Convert("game-def", ref def);
		#pragma warning restore 612, 618 // Type or member is obsolete
		store.Convert("game-words-submitted", ref allSubmittedWords);
		store.Convert("game-contributing-bears-scores", ref totalContributingBears);
		// Saving always records the current version; on load, ver holds the saved value used by
		// the migrations below.
		int ver = CURRENT_MATCH_VERSION;
		store.Convert("game-save-version", ref ver);
		int mod = (int)matchMode;
		store.Convert("game-mode", ref mod);
		matchMode = (MenuMode)mod;

		// after loading the definition|game-def, if the result is null, then we'll fit to something else
		if (def == null || def.Rules == null)
		{
			// Fallback definition is a timed match whose limit is twice the remaining time,
			// floored: 45.5 seconds left gives 91.
			def = new AlphaMatchDefinition() { Rules = new AlphaMatchRulesDefinition { IsTimed = true, TimeLimit = Mathf.FloorToInt(secondsLeft * 2) } };
		}

		// Migrations run only when reading; each applies to saves older than its version number.
		if (store is ReadStore) {
			if(ver < 4){
				Debug.Log("upgrading rarity. current " + def.EventRarity);
				// Older saves store rarity values above 3 one lower than the current numbering, so
				// they are shifted up by one.
				if((int)def.EventRarity > 3){
					def.EventRarity++;
				}
				// Loot tables for rewards that name one are looked up again by name.
				for(int i = 0; i < def.Rewards.Length; i++){
					var r = def.Rewards[i];
					var loaded = !string.IsNullOrEmpty(r.Loot);
					if(loaded){
						r.CachedLootTables = AlphaGame.Instance.events.GetLootTableNamed(r.Loot);
					}
				}
			}
			if(ver < 3){
				matchMode = AlphaGame.CurrentMenuMode;
			}
			// ---- migrations below this line are unusual (they don't simply add a missing key dependency).
			// new challenges don't give bears before, but some older ones do.
			// old saves don't contain score information.
			// so discard and repopulate from the defs
			if (!((ReadStore)store).HasKey("game-save-version"))
			{
				var rwds = AlphaGame.Instance.events.FindEventByID(def.ID);
				if (rwds.Rewards == null || rwds.Rewards.Length == 0)
				{
					def.Rewards = new[]{ new MatchRewardsCard {
							Above = 1000,
							Only = new MatchRewardsCard.Reward() { Gold = -1, Bear = "Funky Bear" }
						} };
					Debug.LogError("using fallback reward");
				}
				else
				{
					def.Rewards = rwds.Rewards;
				}
				Debug.LogWarning("updating old save to new rewards");
			}
			if (def.ID.StartsWith("Extra/$")) // migrate from first Europe beta to v2
			{
				if (!((ReadStore)store).HasKey("game-save-version") || ver < 2)
				{
					var rwds = AlphaGame.Instance.events.FindEventByID(def.ID);
					def.Rewards = rwds.Rewards;
					Debug.LogWarning("replacing ch10 rewards");
				}
			}
		}
		// Assigning through the property fires definition callbacks and tutorial setup for the
		// loaded match.
		MatchDefinition = def;
	}

	void OnApplicationPause(bool isPaused)
	{
		if(!isPaused) PunishAltTabbing();
	}
	/// <summary>
	/// Resuming the app or finishing a load costs 5 seconds of match time, floored at 0; 3 seconds
	/// left becomes 0.
	/// </summary>
	void PunishAltTabbing()
	{
		secondsLeft = Mathf.Max(0, secondsLeft - 5);
	}

	/// <summary>
	/// Only the first population (TurnZero) is checked for playability; any population sets the
	/// state to Playing.
	/// </summary>
	void OnBoardPopulated(AlphaBoard.PopulationSource popSource)
	{
		if (popSource == AlphaBoard.PopulationSource.TurnZero)
		{
			EnsurePlayableBoard();
		}
		
		CurrentState = State.Playing;
	}

	/// <summary>
	/// Regenerates all letters up to 5 times while no word can be formed; if still none, it only
	/// logs an error.
	/// </summary>
	void EnsurePlayableBoard()
	{
		EnsureWordsLeftCountIsValid();
		int maxRegens = 5; // magic
		while (wordsLeft == 0 && maxRegens > 0)
		{
			maxRegens -= 1;
			alphaBoard.RegenerateAllLetters();
			CheckIfTheresWordsLeft();
		}

		if (wordsLeft == 0)
			Debug.LogError("could not generate valid state board");
	}

	/// <summary>
	/// Removing a letter that is not in the list does nothing, but its toggle is still switched
	/// off.
	/// </summary>
	void DeselectLetter(AlphaLetter letter)
	{
		selectedLetters.Remove(letter);
		letter.GetComponent<AToggle>().isOn = false;
	}

	/// <summary>
	/// Written to every save and compared against on load for migrations.
	/// </summary>
	const int CURRENT_MATCH_VERSION = 5;

	ObscuredInt wordScore = 0;
	
	/// <summary>
	/// Listeners are notified only when the value actually changes.
	/// </summary>
	int WordScore
	{
		get
		{
			return wordScore;
		}
		set
		{
			if (this.wordScore != value)
			{
				this.wordScore = value;
				UpdatePreBonusScore();
			}
		}
	}

	/// <summary>
	/// A zero delta skips the notification.
	/// </summary>
	void AddPostMatchExtras(int delta)
	{
		if (delta == 0)
			return;
		this.postMatchExtrasScore = postMatchExtrasScore + delta; 
		UpdatePreBonusScore();
	}

	/// <summary>
	/// minWordLength defaults to -1, so any length passes unless it is set higher.
	/// </summary>
	bool IsWordAcceptable(string inputString)
	{
		return inputString.Length >= minWordLength && wordGameLanguage.wordSet.Contains(inputString);
	}
	bool isHighLevelMatch = false;
}
