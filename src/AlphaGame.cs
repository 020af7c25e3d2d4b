using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's root object: holds the services the scene wires up, the menu mode, the match
/// lifecycle events and the curtain, handbrake and access rules that the menus ask about.
/// </summary>
public class AlphaGame : SingletonBehaviour<AlphaGame>
{
	public enum AccessAbility
	{
		OK,
		NotOnline,
		Available = OK,
		CanAccess = OK,
		Success = OK,
		Yes = OK
	}

	public enum QuitFlag
	{
		None,
		KeepSaveGame,
		FORCE_ALL_REFRESH,
		Default = None
	}

	public InternetConnectionMonitor internet;
	public Curtain curtain;
	public TimescaleController timescaler;
	public RefCountedGameObjectActivation pleaseWaitOverlay;
	public SocialController socialControl;
	public RemoteFileCacher remoteConfigFiles;
	public MatchEventsView events;
	public News news;
	public ABTestService Tests;
	public AntiTimeScumming antiTimeScumming;
	public BackgroundCanvasController menuBg;
	public BoardElementFactory boardElements;
	public LogWatcher Logger;
	public UpsellDialog upselling;
	public CompetitiveModeCache competModeCache;
	public CompetitiveModeBooter competModeBooter;
	public AlphaBearStoreAssets storeAssets;
	public AppStore appStore;
	public ResourcesMonitor resources;
	public ShareDialog sharingDialog;
	public CloudSaveController cloudSaveController;
	public SocialCloudSaveController socialCloudSaveController;
	public IdleDetector idleDetector;
	public BranchIOService branch;
	public DailyBonusController dailyBonus;
	public EnergyController energyController;
	public PersistenceService persistence;
	public MadlibsCanvas madlibsCanvas;
	public NicknameController nicknameInput;

	/// <summary>
	/// The analytics mediator lives in the menu scene.
	/// </summary>
	public AlphaPhantasmMediator Phantasm { get { return FindObjectOfType<AlphaPhantasmMediator>(); } }

	public InstanceInfo Info { get; private set; }
	public Raygunner Raygunner { get; private set; }
	public BearDatabase bearDB { get; private set; }
	public IAP_Manager IAP_Managing { get; private set; }
	public PlayfabMediator PlayfabMediation { get; private set; }
	public BreadcrumbsLog Breadcrumbs { get; private set; }

	static MenuMode s_currentMenuMode = MenuMode.None;
	public static MenuMode CurrentMenuMode { get { return s_currentMenuMode; } }
	public static event Action<MenuMode, MenuMode> CurrentMenuModeChanging;
	public static event Action<MenuMode, MenuMode> CurrentMenuModeChanged;

	public event Action<AlphaMatchDefinition> StartingMatch;
	public event Action<AlphaMatch> StartedMatch;
	public event Action<int, MatchRewardsCard.Reward, MatchRewardTier, AlphaMatchDefinition> MatchCompleted;
	public event Action ReturnToMenuRequested;
	public event Action ReturningToMenu;
	public event Action ReturnedToMenu;
	public event Action<int, string, int> ReachedTutorialStep;
	public event Action<string, int, int, MatchRewardsCard.Reward, MatchRewardTier> ClaimedChallengerReward;
	/// <summary>
	/// Raised once the config files can be read; a handler added later is called at once.
	/// </summary>
	public event Action DarkConfigPreloadComplete
	{
		add { darkConfigPreloadComplete += value; if (isDarkConfigLoaded) value(); }
		remove { darkConfigPreloadComplete -= value; }
	}
	public event Action BootingToMenu;
	public event Action ResolutionChanged;
	public event Action<bool> ApplicationPaused;
	public event Action<bool> ApplicationFocused;

	Action darkConfigPreloadComplete;
	bool isDarkConfigLoaded;
	RefCounter handbrake = new RefCounter();
	readonly List<IMenuController> postMatchMenus = new List<IMenuController>();
	AlphaMatch currentMatch;
	Achievements achievements;

	/// <summary>
	/// Identifies the match being played, for analytics and shared links.
	/// </summary>
	public string CurrentMatchID { get; private set; }
	int lastScreenWidth, lastScreenHeight;

	/// <summary>
	/// True from a mode change request until every listener of the change has run.
	/// </summary>
	public bool IsModeChangeRequested { get; private set; }

	public static void RequestNewMenuMode(MenuMode newMode)
	{
		MenuMode oldMode = s_currentMenuMode;
		bool hasInstance = HasInstance;
		if (hasInstance) Instance.IsModeChangeRequested = true;
		if (CurrentMenuModeChanging != null) CurrentMenuModeChanging(oldMode, newMode);
		s_currentMenuMode = newMode;
		if (CurrentMenuModeChanged != null) CurrentMenuModeChanged(oldMode, newMode);
		if (hasInstance && HasInstance) Instance.IsModeChangeRequested = false;
	}

	protected override void Awake()
	{
		base.Awake();
		achievements = new Achievements();
		DontDestroyOnLoad(gameObject);
		Info = new InstanceInfo();
		Raygunner = new Raygunner();
		Breadcrumbs = new BreadcrumbsLog();
		bearDB = new BearDatabase();
		bearDB.Init();
		MetaGameService.Load();
		PlayfabMediation = new PlayfabMediator();
		IAP_Managing = new IAP_Manager();
		lastScreenWidth = Screen.width;
		lastScreenHeight = Screen.height;
	}

	void Start()
	{
		IAP_Managing.Init();
		// The config files are read from Resources as they are applied: they are loaded from the start.
		isDarkConfigLoaded = true;
		if (darkConfigPreloadComplete != null) darkConfigPreloadComplete();
	}

	/// <summary>
	/// The menu scene (1) has loaded: the game boots to the menu.
	/// </summary>
	void OnLevelWasLoaded(int level)
	{
		if (level != 1) return;
		// A match left by quitting is resumed: its definition comes from the save.
		if (persistence.IsSaveGameAvailableForCurrentMatch)
		{
			BeginMatch(null);
		}
		// A first start plays the tutorial match first.
		else if (!MetaGameService.Instance.IsTutorialCompleted && events.FindTutorialEvent() != null)
		{
			StartNewMatch(CreateMatchDefinition(events.FindTutorialEvent().Event));
		}
		// Else the boot goes to the menu; a match goes there by its return to the menu.
		else if (BootingToMenu != null)
		{
			BootingToMenu();
		}
	}

	/// <summary>
	/// The definition of an event's match, as its menu button and the pre-match menu fill it.
	/// </summary>
	static AlphaMatchDefinition CreateMatchDefinition(MatchEventCard ev)
	{
		return new AlphaMatchDefinition
		{
			Rules = ev.Rules,
			EventRarity = ev.Rarity,
			ID = ev.ID,
			CoverStarName = ev.BearCoverStar,
			Rewards = ev.Rewards,
			BaseScore = ev.BaseScore,
			EventName = ev.DisplayName,
			EventDesc = ev.Description
		};
	}

	protected override void OnDestroy()
	{
		achievements.Dispose();
		IAP_Managing.Shutdown();
		bearDB.Shutdown();
		MetaGameService.Unload();
		base.OnDestroy();
	}

	void Update()
	{
		if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight)
		{
			lastScreenWidth = Screen.width;
			lastScreenHeight = Screen.height;
			if (ResolutionChanged != null) ResolutionChanged();
		}
	}

	void OnApplicationPause(bool paused)
	{
		if (ApplicationPaused != null) ApplicationPaused(paused);
	}

	void OnApplicationFocus(bool focused)
	{
		if (ApplicationFocused != null) ApplicationFocused(focused);
	}

	/// <summary>
	/// Drops the curtain and returns once it is fully down; it rises when cancelToken is
	/// cancelled. Destructive use resets the token first, dropping whatever it still held.
	/// </summary>
	public IEnumerator LowerCurtain(Curtain.Drop drop, CancellationToken cancelToken, bool destructive)
	{
		if (destructive)
		{
			cancelToken.Reset();
		}
		curtain.RequestCurtainDownUntil(cancelToken, drop);
		while (!curtain.IsCurtainFullyDown && !cancelToken.IsCancelled)
		{
			yield return null;
		}
	}

	/// <summary>
	/// Stops play (time and input) until the token is cancelled.
	/// </summary>
	public void ApplyHandbrakeWhile(CancellationToken releaser, string reason)
	{
		Debug.LogWarning("handbrake applied: " + reason);
		handbrake.RequestService(releaser);
		timescaler.MakeRequest(TimescaleRequestPriority.Pause, 0, releaser);
		InputManager.instance.DisallowInputUntil(releaser, "handbrake: " + reason);
	}

	public bool IsHandbrakeEnabled
	{
		get { return handbrake.IsRequested; }
	}

	public static string GetCantAccessMessage(AccessAbility ability, string verbPhrase)
	{
		switch (ability)
		{
			case AccessAbility.NotOnline:
				return "You need to be online to " + verbPhrase + ".";
			default:
				return string.Empty;
		}
	}

	/// <summary>
	/// Coins are spent and bought only online, where the server can vouch for the clock.
	/// </summary>
	public AccessAbility CanSpendOrBuyCoins()
	{
		return internet.IsConnected ? AccessAbility.OK : AccessAbility.NotOnline;
	}

	/// <summary>
	/// Events start online, or offline once offline mode is on.
	/// </summary>
	public AccessAbility CanStartEvent()
	{
		return internet.IsConnected || CurrentMenuMode == MenuMode.Offline ? AccessAbility.OK : AccessAbility.NotOnline;
	}

	public bool IsCompetitiveModeAvailable()
	{
		return !IsHandbrakeEnabled && MetaGameService.Instance.IsTutorialCompleted;
	}

	/// <summary>
	/// Offline play is allowed once the player has finished a match online (the flag the match
	/// sets); without it the loader insists on a connection.
	/// </summary>
	public void decideOfflineModeAvailability()
	{
		if (MetaGameService.Instance.GetLifetimeGamesCompleted() > 0)
		{
			internet.IsOfflineModeAllowed = true;
		}
	}

	public void RegisterPostMatchMenu(IMenuController menu)
	{
		if (!postMatchMenus.Contains(menu)) postMatchMenus.Add(menu);
	}

	public void UnregisterPostMatchMenu(IMenuController menu)
	{
		postMatchMenus.Remove(menu);
	}

	/// <summary>
	/// Starts a fresh match of the definition, dropping any saved one.
	/// </summary>
	public void StartNewMatch(AlphaMatchDefinition def)
	{
		persistence.ClearAllSaveGames();
		BeginMatch(def);
	}

	/// <summary>
	/// A null definition resumes the saved match.
	/// </summary>
	void BeginMatch(AlphaMatchDefinition def)
	{
		if (StartingMatch != null) StartingMatch(def);
		CurrentMatchID = Guid.NewGuid().ToString("N");
		currentMatch = Instantiate(Resources.Load<AlphaMatch>("AlphaMatch"));
		currentMatch.name = "AlphaMatch";
		currentMatch.InitMatch(def);
		if (def != null)
		{
			// The entry cost held in escrow is spent once the match is on, and the start counted.
			MetaGameService.Instance.CommitPreMatchEscrow();
			MetaGameService.Instance.RecordMatchStarted(StatsModeOf(CurrentMenuMode));
			if (StartedMatch != null) StartedMatch(currentMatch);
			return;
		}
		// A resumed match has started once its save is loaded: its definition comes from there.
		Action started = null;
		started = () =>
		{
			persistence.LoadCompleted -= started;
			if (StartedMatch != null) StartedMatch(currentMatch);
		};
		persistence.LoadCompleted += started;
	}

	public void TriggerMatchCompleted(int score, MatchRewardsCard.Reward reward, MatchRewardTier tier, AlphaMatchDefinition def)
	{
		persistence.ClearAllSaveGames();
		// Recorded before the listeners run, so the events view reads the new score and unlocks.
		var meta = MetaGameService.Instance;
		bool coverStar = reward != null && reward.IsBearReward && reward.Bear == def.CoverStarName;
		meta.LocalLeaderboards.RecordHighScore(def.ID, new LocalLeaderboards.Entry { Score = score, SavedTier = tier }, coverStar ? LeaderboardRewardType.CoverStar : LeaderboardRewardType.NA);
		meta.RecordMatchCompleted(def.ID, StatsModeOf(CurrentMenuMode), score);
		if (MatchCompleted != null) MatchCompleted(score, reward, tier, def);
	}

	static MetaGameService.StatsMode StatsModeOf(MenuMode mode)
	{
		switch (mode)
		{
			case MenuMode.Competitive: return MetaGameService.StatsMode.Competitive;
			case MenuMode.Special: return MetaGameService.StatsMode.Special;
			case MenuMode.Treasure: return MetaGameService.StatsMode.Treasure;
			default: return MetaGameService.StatsMode.Chapter;
		}
	}

	public void TriggerReachedTutorialStep(int step, string stepName, int lastStep)
	{
		if (ReachedTutorialStep != null) ReachedTutorialStep(step, stepName, lastStep);
	}

	/// <summary>
	/// Leaves the match for the menu, then runs the menus registered to follow a match.
	/// </summary>
	public void QuitToMenu(QuitFlag flag = QuitFlag.None)
	{
		if (ReturnToMenuRequested != null) ReturnToMenuRequested();
		if (flag != QuitFlag.KeepSaveGame)
		{
			persistence.ClearAllSaveGames();
		}
		StartCoroutine(ReturnToMenu(flag));
	}

	IEnumerator ReturnToMenu(QuitFlag flag)
	{
		var curtainDown = new CancellationToken();
		yield return StartCoroutine(LowerCurtain(Curtain.Drop.Fade, curtainDown, true));
		if (ReturningToMenu != null) ReturningToMenu();
		if (currentMatch != null)
		{
			currentMatch.RequestShutdown();
			currentMatch = null;
		}
		if (flag == QuitFlag.FORCE_ALL_REFRESH)
		{
			remoteConfigFiles.TryRefresh();
		}
		curtainDown.Cancel();
		// The match's progress goes to the signed-in player's cloud save.
		socialCloudSaveController.SaveToCloud();
		foreach (var menu in postMatchMenus.ToArray())
		{
			yield return StartCoroutine(menu.Execute());
			menu.Hide();
		}
		if (ReturnedToMenu != null) ReturnedToMenu();
	}

	/// <summary>
	/// Restarts from the loader scene, as after adopting a cloud save.
	/// </summary>
	public void RebootEntireGame()
	{
		UnityVersionHelpers.LoadLevel(0);
		Destroy(gameObject);
	}

	public void ChangeOfflineModeAndRestart()
	{
		RequestNewMenuMode(CurrentMenuMode == MenuMode.Offline ? MenuMode.None : MenuMode.Offline);
		RebootEntireGame();
	}

	/// <summary>
	/// Grants a versus challenger's reward once the footer's claim has succeeded at the server: the
	/// tier the competitive config gives the result.
	/// </summary>
	public void ClaimChallengerReward(string challengeID, int beatenResponders, int totalResponders, bool isInTopOfGlobalLeaderboard)
	{
		var config = events.CompetitiveConfig;
		MatchRewardTier tier = config.CalculateChallengerRewards(beatenResponders, isInTopOfGlobalLeaderboard).Tier;
		var tiered = new MatchRewardsCard.TieredRewards(config.GetChallengerRewardAtTier(tier), tier);
		var reward = tiered.GetConcreteReward(new LootTableSelector(tier, challengeID, null));
		if (reward == null) return;
		MetaGameService.Instance.RecieveReward(reward, tier, 0);
		if (ClaimedChallengerReward != null) ClaimedChallengerReward(challengeID, beatenResponders, totalResponders, reward, tier);
	}
}
