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
	public AlphaPhantasmMediator Phantasm;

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

	public event Action BootingToMenu;
	public event Action ResolutionChanged;
	public event Action<bool> ApplicationPaused;
	public event Action<bool> ApplicationFocused;

	RefCounter handbrake = new RefCounter();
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
		DontDestroyOnLoad(gameObject);
		Info = new InstanceInfo();
		Raygunner = new Raygunner();
		MetaGameService.Load();
		Breadcrumbs = new BreadcrumbsLog();
		bearDB = new BearDatabase();
		bearDB.Init();
		PlayfabMediation = new PlayfabMediator();
		IAP_Managing = new IAP_Manager();
		lastScreenWidth = Screen.width;
		lastScreenHeight = Screen.height;
	}

	void Start()
	{
		IAP_Managing.Init();
	}

	/// <summary>
	/// The menu scene (1) has loaded: the game boots to the menu.
	/// </summary>
	void OnLevelWasLoaded(int level)
	{
		if (level == 1 && BootingToMenu != null) BootingToMenu();
	}

	protected override void OnDestroy()
	{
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
}
