using VeldeNia.Common;
using System;
using System.Collections.Generic;
using UnityEngine;


internal static class MatchRewardTierUtils
{
	public static readonly MatchRewardTier[] s_values = (MatchRewardTier[])Enum.GetValues(typeof(MatchRewardTier));
}
//Represents the game's current, queryable interpretation of the current collection of match events.
public class MatchEventsView : MonoBehaviour
{
	private MatchEventsListingCard allEvents;
	public event System.Action<MatchEventsView> EventsUpdated
	{
		add { _eventsUpdated += value; value(this); }	//Automatically trigger new subscribers, when a subscription occurs.
		remove { _eventsUpdated -= value; }
	}
	private System.Action<MatchEventsView> _eventsUpdated;
	private MatchEventsView.State currentState = State.Unitialised;
	private string cacheFilePath;
	private List<MatchEventInstance> activeEvents = new List<MatchEventInstance>();
	private Dictionary<string, LootTableCard[]> lootTables = new Dictionary<string, LootTableCard[]>();
	public event System.Action<MatchEventInstance> EventUnlocked;
	public event System.Action<int,int> LeagueManuallyChanged;
	public event System.Action<int, LeagueCard> LeagueChanged
	{
		add { newLeagueCallbacks += value; value(ActiveLeagueIndex, ActiveLeague); } //Automatically trigger new subscribers, when a subscription occurs.
		remove { newLeagueCallbacks -= value; }
	}
	private System.Action<int, LeagueCard> newLeagueCallbacks;
	public bool debug_isAllEvents = false;
	private DateTime forcedTime = DateTime.MinValue;
	private DateTime nextEvent = DateTime.MinValue;
	private DateTime lastCompetGenerationTime = DateTime.MinValue;
	private IList<string> todaysCompetitiveTemplates = new List<string>();

	private Rarity[] s_dungeonCommonLock = new Rarity[] { Rarity.Rare, Rarity.Legendary, Rarity.Epic };

	public bool AreLeaguesEnabled()
	{
		return SingletonBehaviour<AlphaGame>.Instance.Tests.GetGroup("leagues") == "enabled";
	}
	public bool IsValid { get { return currentState != State.Unitialised; } }


	public enum State
	{
		Unitialised,
		UpToDate,
	}

	public int EventsInProgressCount
	{
		get
		{
			int i = 0;
			// Counting stops at the first invisible event, so visible events placed after a hidden
			// one are not counted. Index-based callers rely on the sorted order putting visible
			// events first.
			for( ; activeEvents.Count > i && activeEvents[i].IsVisible; i++ ) { }
			return i;
		}
	}

	public MatchEventInstance GetEventInProgress( int eventIndex )
	{
		return activeEvents[ eventIndex ];
	}

	public DateTime GetEventEndDate(int eventIndex)
	{
		return activeEvents[eventIndex].NextEnd;
	}

	public MatchEventInstance FindTutorialEvent()
	{
		for( int i = 0; i < activeEvents.Count; i++)
		{
			MatchEventInstance activeEvent = activeEvents[i];
			if( activeEvent.Event.Rules.IsTutorial ) { return activeEvent; }
		}
		return null;
	}

	public MatchEventCard FindEventByID( string ID )
	{
		//Query the all-events repository, not the active events, since active events are just the things that can be played right now.
		MatchEventCard definition = allEvents.FindEventWithID(ID);
		// This falls back to active instances for IDs that exist only on runtime copies, such as
		// the dungeon and namespaced competitive IDs assigned in this class.
		if(definition != null) { return definition; }
		MatchEventInstance instance = FindActiveEventByID( ID );
		if(instance != null)
		{
			return instance.Event;
		}
		return null;
	}

	public MatchEventInstance FindActiveEventByID(string ID)
	{
		for( int i = 0; i < activeEvents.Count; i++ )
		{
			MatchEventInstance instance = activeEvents[i];
			if( instance.Event.ID == ID )
			{
				return instance;
			}
		}
		return null;
	}

	public int GetLeagueIndexOfEventByName(string eventName)
	{
		for( int i = 0; i < allEvents.Leagues.Length; i++ )
		{
			LeagueCard league = allEvents.Leagues[ i ];
			bool wasFound = league.FindEventWithID( eventName ) != null;
			if( wasFound )
			{
				return i;
			}
		}
		return -1;
	}

	public void SetLeagueIndex( int newLeagueIndex )
	{
		int oldIndex = this.ActiveLeagueIndex;
		RefreshLeague(newLeagueIndex);
		RefreshEventOrder();
		if(LeagueManuallyChanged != null)
		{
			LeagueManuallyChanged(oldIndex, newLeagueIndex);
		}
	}

	public int MaxUnlockedLeagueIndex { get; private set; }

	public int MaxLeagueCount
	{
		get
		{
			return allEvents.Leagues.Length;
		}
	}

	public int ActiveLeagueIndex { get; private set; }

	public LeagueCard ActiveLeague
	{
		get
		{
			// The league is null before any config has loaded and whenever the index is negative
			// (-1 for all complete, -2 before the first refresh).
			return allEvents != null && ActiveLeagueIndex >= 0
				? allEvents.Leagues[ActiveLeagueIndex]
				: null;
		}
	}

	public void ForceWinMaxUnlockedLeague()
	{
		//this hack involves modifying the leaderboards to make it look like you won
		//may have undefined behaviour if called with no leagues available or remaining
		//it's primarily used to show off the unlock rewards view
		if(MaxUnlockedLeagueIndex >= MaxLeagueCount - 1)
		{
			UnityEngine.Debug.Log("alexander cried, for there were no more leagues to conquer");
			return;
		}

		LeagueCard league = allEvents.Leagues[MaxUnlockedLeagueIndex];
		MatchEventCard boss = league.GetBossEvent();
		// This is the threshold of the last reward tier. A score one above it beats every tier. It
		// requires the boss to have at least one reward.
		int max = (boss.Rewards[boss.Rewards.Length-1].Above);
		UnityEngine.Debug.Log("skipping league " + league.Name + " with hs " + max + " on boss " + boss.ID);
		var entry = new LocalLeaderboards.Entry()
		{
			Score = max + 1,
			SavedTier = MatchRewardTier.Gold
		};
		// The boss's recorded score is what makes IsCompleted true for it. The forced refresh
		// below then moves MaxUnlockedLeagueIndex up by one.
		MetaGameService.Instance.LocalLeaderboards.RecordHighScore(boss.ID, entry, LeaderboardRewardType.NA);

		//needs to force refresh because it triggers
		//this is somewhat awful - eg it will not check if the new league is unlocked
		//notably, the demo will crash if you play a boss stage in the next league
		ForceRefreshLeague();
	}
	public LeagueCard PrevLeague
	{
		get { return ActiveLeagueIndex <= 0 ? null : allEvents.Leagues[ActiveLeagueIndex - 1]; }
	}

	public LeagueCard NextLeague
	{
		// The next league is null at the last league or with no active league.
		get { return ActiveLeagueIndex < 0 || ActiveLeagueIndex == allEvents.Leagues.Length - 1 ? null : allEvents.Leagues[ActiveLeagueIndex + 1]; }
	}

	public LeagueCard GetLeagueAtIndex(int leagueIndex)
	{
		return allEvents.Leagues[ leagueIndex ];
	}

	public bool IsCurrentBoss(MatchEventCard maybeBoss)
	{
		return maybeBoss != null && IsCurrentBoss(maybeBoss.ID);
	}

	public bool IsCurrentBoss(string maybeBossID)
	{
		return this.ActiveLeague != null && this.ActiveLeague.GetBossEvent().ID == maybeBossID;
	}

	public LootTableCard[] GetLootTableNamed(string tableName)
	{
		LootTableCard[] ret = null;
		// Unknown names give null instead of throwing. A null name still throws from the
		// dictionary lookup.
		return lootTables.TryGetValue(tableName, out ret) ? ret : null;
	}

	public Dictionary<string, string> GenericBoardLayouts { get { return allEvents.GenericBoardLayouts; } }

	public MatchEventInstance DuplicateCompetitiveEventInstance(string competEventID)
	{
		MatchEventCard template = FindCompetitiveRootEvent(competEventID);
		return CreateCompetEventInstanceFromTemplate(template, 0, DateTime.MinValue); //Sort index immaterial.
	}

	public MatchEventCard FindCompetitiveRootEvent(string competEventID)
	{
		string rootEventID = EventsListCard.SplitEventIDFromNamespace(competEventID);
		MatchEventCard result = FindEventByID(rootEventID);
		return result;
	}

	public SpecialEventsCard CurrentOrNextSpecial { get; private set;}
	public CompetitiveEventsCard CompetitiveConfig { get { return allEvents.Competitive; } }



	private DateTime CurrentTime
	{
		get { return forcedTime != DateTime.MinValue ? forcedTime : System.DateTime.Now; }
	}

	private void Awake()
	{
		MaxUnlockedLeagueIndex = -2;	//So that the first update edge-transition always yields a 'changed' hit, irrespective of zero-indexed rounding up to -1.

		var remoteManager = SingletonBehaviour<AlphaGame>.Instance.remoteConfigFiles;
		remoteManager.CandidateFilesAvailable += LoadCachedManifest;
		remoteManager.FileRefreshCompleted += OnCachedManifestFinalised;

		AlphaGame.CurrentMenuModeChanged += OnMenuModeChanged;
	}

	private void Start()
	{
		SingletonBehaviour<AlphaGame>.Instance.MatchCompleted += OnMatchResult;
		SingletonBehaviour<AlphaGame>.Instance.ReturnToMenuRequested += UpdateSpecial;
		SingletonBehaviour<AlphaGame>.Instance.competModeCache.ActiveChallengeUpdated += OnNewChallenge;
		SingletonBehaviour<AlphaGame>.Instance.upselling.UpsellInstalled += FullRefresh;
	}

	private void Update()
	{
		if(!IsValid)
		{
			return;
		}

		if(forcedTime != DateTime.MinValue)
		{
			// Time.deltaTime is in seconds and a TimeSpan tick is 100 ns, so 0.016 s becomes
			// 160000 ticks. This keeps forced time advancing at real speed.
			long timeDelta = (long)(Time.deltaTime * 1e+7f);
			forcedTime += new TimeSpan(timeDelta);
		} 
		// nextEvent starts at MinValue, so the first valid Update always refreshes. When no event
		// has a future start or end, CalculateSoonestOcassion gives MaxValue and Update never
		// refreshes by itself.
		if (CurrentTime > nextEvent)
		{
			ForceRefreshLeague();
			RefreshEventOrder();
		}
	}

	void OnDestroy()
	{
		AlphaGame.CurrentMenuModeChanged -= OnMenuModeChanged;

		if( SingletonBehaviour<AlphaGame>.HasInstance )
		{
			SingletonBehaviour<AlphaGame>.Instance.MatchCompleted -= OnMatchResult;
			SingletonBehaviour<AlphaGame>.Instance.ReturnToMenuRequested -= UpdateSpecial;
			SingletonBehaviour<AlphaGame>.Instance.competModeCache.ActiveChallengeUpdated -= OnNewChallenge;
			SingletonBehaviour<AlphaGame>.Instance.upselling.UpsellInstalled -= FullRefresh;

			var remoteManager = SingletonBehaviour<AlphaGame>.Instance.remoteConfigFiles;
			remoteManager.CandidateFilesAvailable -= LoadCachedManifest;
			remoteManager.FileRefreshCompleted -= OnCachedManifestFinalised;
		}
	}

	private void OnMenuModeChanged(MenuMode oldMode, MenuMode newMode)
	{
		ForceRefreshLeague();
		RefreshEventOrder();
	}

	private void OnNewChallenge(AlphaClient.CompetitiveModeData challengeData)
	{
		if(challengeData != null && challengeData.IsActive && AlphaGame.CurrentMenuMode == MenuMode.Competitive)
		{
			RefreshEventOrder();
		}
	}

	private void LoadCachedManifest(RemoteFileCacher cache)
	{
		cache.TryGetContents("events", LoadEvents);
	}
	private void OnCachedManifestFinalised(int finalVersion)
	{
		RefreshEventOrder();
	}

	private void UpdateSpecial()
	{
		CurrentOrNextSpecial = FindCurrentOrNextSpecialEvent();
	}

	private void FullRefresh()
	{
		RefreshLeague();
		RefreshEventOrder();
	}

	private void OnMatchResult(int score, MatchRewardsCard.Reward reward, MatchRewardTier rewardTier, AlphaMatchDefinition matchDef)
	{
		FullRefresh();
	}

	private void SendEventsUpdatedCallback()
	{
		if( _eventsUpdated != null )
		{
			_eventsUpdated(this);
		}
	}

	private void LoadEvents(string eventsFileContents, int version)
	{
		var doc = DarkConfig.ConfigFileManager.LoadDocFromString(eventsFileContents, "events v" + version);
		lootTables.Clear();
		if(doc.ContainsKey("LootTables"))
		{
			lootTables = doc["LootTables"].As<Dictionary<string, LootTableCard[]>>();
		}
		allEvents = doc.As<MatchEventsListingCard>();
		lastCompetGenerationTime = DateTime.MinValue;
		PostProcessEvents();
	}

	private int CalculateMaxLeagueIndex()
	{
		//Search from the top for the last league that's complete.
		for( int i = allEvents.Leagues.Length - 1; i >= 0; i-- )
		{
			LeagueCard league = allEvents.Leagues[i];
			bool isComplete = league.GetBossEvent().IsCompleted();
			if(isComplete)
			{
				bool are_all_leagues_complete = i == allEvents.Leagues.Length - 1;
				if(are_all_leagues_complete)
				{
					// With every league complete the last one stays active.
					return i; //Implicitly, the last one N.
				}
				return i + 1;
			}
		}
		//No leagues are complete: may as well return the first league, so long as at least one exists
		bool are_any_leagues_present = allEvents.Leagues.Length > 0;
		return are_any_leagues_present
			? 0
			: -1;
	}

	private void PostProcessEvents()
	{
		EventPostProcessor events = new EventPostProcessor();

		//Include everything in all leagues.
		events.AddEvents(allEvents.NoLeague);
		for (int leagueIndex = 0; leagueIndex < allEvents.Leagues.Length; leagueIndex++)
		{
			events.AddEvents(allEvents.Leagues[leagueIndex].Events);
		}

		events.PostProcess();

		MaxUnlockedLeagueIndex = -2;
		// -2 is never returned by CalculateMaxLeagueIndex, so both indices always differ from the
		// new result and RefreshLeague rebuilds the active list and fires the league callbacks
		// after every load.
		ActiveLeagueIndex = -2;
		RefreshLeague();
		if (SingletonBehaviour<AlphaGame>.HasInstance) { SingletonBehaviour<AlphaGame>.Instance.decideOfflineModeAvailability(); }
	}

	private void ForceRefreshLeague()
	{
		//Eg, boss has just been completed, league has thus expanded.
		this.MaxUnlockedLeagueIndex = -2;
		this.ActiveLeagueIndex = -2;
		RefreshLeague();
	}

	private void RefreshLeague()
	{
		UpdateSpecial();
		int maxLeagueIndex = CalculateMaxLeagueIndex();
		if(maxLeagueIndex != this.MaxUnlockedLeagueIndex)
		{
			this.MaxUnlockedLeagueIndex = maxLeagueIndex;
			RefreshLeague(maxLeagueIndex);
		}
	}

	private void RefreshLeague( int newLeagueIndex )
	{
		//HACK: Very bad for a 'set' to have side-effects, obviously, and even if this didn't at least have to resolve to the same value, it's doing actual IO, isn't static, etc - nasty nasty nasty
		if(PlatformSpecifics.IsDemo())
		{
			bool is_boss_active = false;
			if(SingletonBehaviour<AlphaMatch>.HasInstance)
			{
				is_boss_active = SingletonBehaviour<AlphaGame>.Instance.events.IsCurrentBoss(SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.ID);
			}
			// In the demo, only league 0 is offered, unless a match is running against the current
			// boss. The check goes through the AlphaGame singleton's events view rather than this
			// instance.
			if(newLeagueIndex > 0 && !is_boss_active)
			{
				newLeagueIndex = 0;
			}
		}

		// Returning here skips the rebuild and the LeagueChanged callbacks, so listeners only hear
		// about real index changes.
		if(this.ActiveLeagueIndex == newLeagueIndex)
		{
			return;
		}

		this.ActiveLeagueIndex = newLeagueIndex;
		LeagueCard newLeague = this.ActiveLeague;

		// Each mode branch refills activeEvents from scratch. Competitive, Special and Treasure
		// lists never include the league's own events.
		activeEvents.Clear();

		var currentMenuMode = AlphaGame.CurrentMenuMode;
		AddEventsFromList(allEvents.NoLeague, currentMenuMode);
		if (currentMenuMode == MenuMode.Chapter)
		{
			if (newLeague != null)
			{
				AddEventsFromList(newLeague.Events, currentMenuMode);
			}
		} 
		else if (currentMenuMode == MenuMode.Competitive)
		{
			RefreshCompetitiveEvents();
		}
		else if (currentMenuMode == MenuMode.Special)
		{
			RefreshSpecialEvents(currentMenuMode);
		}
		else if (currentMenuMode == MenuMode.Treasure)
		{
			RefreshTreasureEvents();
		}

		if(newLeagueCallbacks != null) { newLeagueCallbacks(newLeagueIndex, newLeague); }
	}

	SpecialEventsCard FindCurrentOrNextSpecialEvent()
	{
		SpecialEventsCard event_ = null;
		SpecialEventsCard.ActiveType timeStatus = SpecialEventsCard.ActiveType.Past;
		TimeSpan timeBeforeStart = TimeSpan.MaxValue;
		var now = DateTime.Now;

		for( int eventIndex = 0; eventIndex < allEvents.Specials.Length; eventIndex++ )
		{
			SpecialEventsCard option = allEvents.Specials[eventIndex];
			// DateTime.Now is used here rather than CurrentTime, so a forced time does not affect
			// which special is chosen.
			SpecialEventsCard.ActiveType status = option.GetActiveTypeAt(now);

			if( status == SpecialEventsCard.ActiveType.Past ) { continue; }
			
			//If an event's in the future, pick the soonest one available, with priority over previous events.
			if( status == SpecialEventsCard.ActiveType.Future && timeStatus <= status )
			{
				TimeSpan thisTimeBeforeStart = option.GetTimeUntilPresent(now);
				if( thisTimeBeforeStart < timeBeforeStart )
				{
					timeBeforeStart = thisTimeBeforeStart;
					event_ = option;
					timeStatus = SpecialEventsCard.ActiveType.Future;
				}
			}
			else if( timeStatus < status )
			{
				timeStatus = status;
				event_ = option;
			}
		}

		return event_;
	}
	void RefreshSpecialEvents(MenuMode currentMode)
	{
		// Uses the cached CurrentOrNextSpecial. RefreshLeague updates it first, so it matches the
		// current time when this runs.
		bool inSpecialModeAndEventsActive = CurrentOrNextSpecial != null && CurrentOrNextSpecial.IsActiveAt(System.DateTime.Now);
		if (inSpecialModeAndEventsActive)
		{
			AddEventsFromList(CurrentOrNextSpecial.Events, currentMode);
		}

		if (SingletonBehaviour<AlphaGame>.Instance.Tests.IsNewMetaEnabled())
		{
			RefreshDailyDungeons();
		}
	}

	//Adds copies of event templates from the static list, to the per-session active event list.
	void AddEventsFromList(IList<MatchEventCard> source, MenuMode mode)
	{
		int initialCount = activeEvents.Count;
		for(int eventDex = 0; eventDex < source.Count; eventDex++)
		{
			MatchEventCard card = source[eventDex];
			if( card.IsAvailable(mode) )
			{
				// The sort index is offset by the events already in the list, so a second call
				// continues numbering after the first batch instead of colliding with it.
				activeEvents.Add( new MatchEventInstance(card, eventDex + initialCount) );
			}
		}
	}

	void RefreshDailyDungeons()
	{
		DateTime today = System.DateTime.Now.Date;
		// Seeding from the date's ticks (truncated to int) gives the same seed for every call on
		// the same day. The seven dungeons and their cover stars therefore stay identical through
		// the day and change at midnight.
		var rng = new System.Random((int)today.Ticks);
		BearDatabase bears = SingletonBehaviour<AlphaGame>.Instance.bearDB;

		int commonBearCount = bears.GetBearCount(MenuMode.Chapter, IsDailyDunegonSuitableRarity);
		LocalLeaderboards leaderboards = MetaGameService.Instance.LocalLeaderboards;
		DailyDungeonsCard dungeonConfigs = allEvents.DailyDungeons;

		string previousDungeonID = null;
		// Each dungeon is unlocked by the one before it. The first has no previous ID, so it keeps
		// the template's UnlockedBy.
		for(int dungeonIndex = 0; dungeonIndex < 7; dungeonIndex++)
		{
			string dungeonID = "Dungeon" + dungeonIndex;
			// Scores from an earlier day are dropped, because the dungeon IDs are reused every
			// day.
			leaderboards.DeleteScoreIfOld(dungeonID, today);

			MatchEventCard templateEventDef = FindRandomDungeonTemplate(rng);
			int coverIndex = rng.Next(commonBearCount);
			BearDefinition coverStar = bears.GetBearByIndex(MenuMode.Chapter, IsDailyDunegonSuitableRarity, coverIndex);
			MatchEventInstance instance = CreateDungeonEventFrom(templateEventDef, coverStar
				, dungeonConfigs.DungeonGoldReward, dungeonConfigs.CoverStarVisibilityConditions
				, dungeonID, previousDungeonID, dungeonIndex);
			activeEvents.Add(instance);
			previousDungeonID = dungeonID;
		}
	}

	static bool IsDailyDunegonSuitableRarity(Rarity r)
	{
		// This relies on the Rarity enum ordering, so it means Rare and every rarity declared
		// after it.
		return r >= Rarity.Rare;
	}

	MatchEventCard FindRandomDungeonTemplate(System.Random rng)
	{
		//To save dev effort, we currently reuse the per-league match event definitions as dungeon templates.
		//We need to pick the right rules, but they shouldn't be used as is - various properties will be modified for the dungeon event.
		LeagueCard templateLeague = RandomPlus.Choose(allEvents.Leagues, rng);
		// The chosen league must contain at least one Common event, otherwise this loop never
		// returns.
		while (true)
		{
			MatchEventCard templateEvent = RandomPlus.Choose(templateLeague.Events, rng);
			bool isSuitable = templateEvent.Rarity == Rarity.Common;
			if (isSuitable)
			{
				return templateEvent;
			}
		}
	}

	MatchEventInstance CreateDungeonEventFrom(MatchEventCard templateEvent, BearDefinition bearCoverStar
		, MatchRewardsCard goldRewardTemplate, BearVisibility[] bearVisibilityConditions
		, string eventID, string unlockedBy, int dungeonIndex)
	{
		// Create a shallow copy of the event into one with overrides that make it an
		// event which is available for the specified time frame. ie forced unlocked,
		// specified bear, etc...
		MatchEventCard newEvent = templateEvent.CreateShallowCopy();

		newEvent.ID = eventID;
		newEvent.Name = "Dungeon " + (dungeonIndex + 1);
		newEvent.StartDate = DateTime.Now.Date;
		newEvent.Duration = new TimeSpan(24, 0, 0);
		newEvent.Description = bearCoverStar.Rarity.ToString() + " Bear";

		newEvent.IsHiddenOnComplete = false;
		newEvent.IsForcedVisibleIfPossible = true;
		newEvent.ForceUnlock();
		if(!string.IsNullOrEmpty(unlockedBy))
		{
			newEvent.UnlockedBy = unlockedBy;
		}

		newEvent.Rarity = Rarity.Common; //Not MatchEventType.Boss!
		newEvent.BearCoverStar = bearCoverStar.Name;
		newEvent.CoverStarVisibiltyConditions = bearVisibilityConditions;

		if (dungeonIndex == 0)
		{
			// Add static test for common only
			newEvent.Rules = newEvent.Rules.CreateShallowCopy();
			newEvent.Description += "\nCommon Bears Only!";
			newEvent.Rules.SelectionRestrictedRarities = s_dungeonCommonLock;
		}

		// Final dungeon level grants gold to equal the sum of leagues if done automatically
		int autoCompleteRewardGold = templateEvent.Rewards[templateEvent.Rewards.Length - 1].Above;
		
		MatchRewardsCard newReward = goldRewardTemplate.CreateShallowCopyWithAbove(autoCompleteRewardGold);
		newEvent.Rewards = new MatchRewardsCard[] { newReward };

		return new MatchEventInstance(newEvent, dungeonIndex);
	}

	void RefreshTreasureEvents()
	{
		TreasureEventsCard treasureConfig = allEvents.Treasure;
		DateTime today = System.DateTime.Now.Date;
		var rng = new System.Random((int)today.Ticks);
		var bears = SingletonBehaviour<AlphaGame>.Instance.bearDB;

		//Cover stars
		BearDefinition rareCoverStar = bears.GetRandomBear(MenuMode.Chapter, Rarity.Rare, rng);	//Almost always NOT banned bears!
		BearDefinition legendaryCoverStar = bears.GetRandomBear(MenuMode.Chapter, Rarity.Legendary, rng);	//Almost always NOT banned bears!

		//Randomly select levels
		int easyModePoolIndex = rng.Next(treasureConfig.Events.Length);
		int hardModePoolIndex = rng.Next(treasureConfig.Events.Length);
		//Ensure the same level doesn't come up (boring and technically unsatisfiable with the 2 treasure levels we have!)
		if (hardModePoolIndex == easyModePoolIndex) { hardModePoolIndex = (hardModePoolIndex + 1) % treasureConfig.Events.Length; }

		//Create the events in it.
		activeEvents.Add(CreateTreasureInstanceFrom(treasureConfig.Events[easyModePoolIndex]
			, treasureConfig.EasyCoinEntryCost, treasureConfig.EasyTreasureGold, rareCoverStar.Name
			, 0));
		activeEvents.Add(CreateTreasureInstanceFrom(treasureConfig.Events[hardModePoolIndex]
			, treasureConfig.HardCoinEntryCost, treasureConfig.HardTreasureGold, legendaryCoverStar.Name
			, 1));
	}

	MatchEventInstance CreateTreasureInstanceFrom(MatchEventCard templateEvent
		, int coinCost, MatchRewardsCard goldRewards, string coverStar
		, int orderingIndex)
	{
		MatchEventCard newEvent = templateEvent.CreateShallowCopy();

		newEvent.ID = templateEvent.ID;
		newEvent.StartDate = System.DateTime.Now.Date;
		newEvent.Duration = new System.TimeSpan(24 * 1, 0, 0);
		newEvent.Description = "TODO: Description";
		newEvent.ForceUnlock();
		newEvent.EntryCurrencyCost = coinCost;

		newEvent.Rarity = Rarity.Treasure;
		newEvent.BearCoverStar = coverStar;
		newEvent.EnsureCoverStarAlwaysVisible();

		//NB: we scure the 'above' value from the template as a matter of policy, because star thresholds aren't relevant for this event type and would be misleading if they differ per tier.
		goldRewards.Above = templateEvent.Rewards[0].Above;
		newEvent.Rewards = new MatchRewardsCard[] { goldRewards };

		return new MatchEventInstance(newEvent, orderingIndex);
	}

	void RefreshCompetitiveEvents()
	{
		//Competitive events come after the always-available unlockables, such as the tutorial.
		int initialIndex = allEvents.NoLeague.Length;
		DateTime today = System.DateTime.Now.Date;

		//static chances to change on a daily basis
		if(lastCompetGenerationTime < today)
		{
			RefreshCompetitivePoolForDay(today);
		}

		var bears = SingletonBehaviour<AlphaGame>.Instance.bearDB;
		for (int i = 0; i < todaysCompetitiveTemplates.Count; i++)
		{
			MatchEventCard pickForToday = FindEventByID(todaysCompetitiveTemplates[i]);
			MatchEventInstance instance = CreateCompetEventInstanceFromTemplate(pickForToday, i + initialIndex, today);
			// Each slot gets its own seed (the day's ticks plus the slot number), so slot 0 and
			// slot 1 differ but repeat all day.
			int seed = (int)today.Ticks + i;

			// The copied event shares its rules with the chapter event, which keeps its random boards.
			instance.Event.Rules = instance.Event.Rules.CreateShallowCopy();
			instance.Event.Rules.SeedOverride = seed;
			int seedAbs = System.Math.Abs(seed);
			instance.Event.BearCoverStar = bears.GetRandomCompetitiveCoverStar(seedAbs).Name;

			activeEvents.Add(instance);
		}
	}

	void RefreshCompetitivePoolForDay(DateTime day)
	{
		lastCompetGenerationTime = day;
		int seed = (int)day.Ticks;
		System.Random rng = new System.Random(seed);

		CompetitiveEventsCard rules = allEvents.Competitive;
		List<string> chosenTemplates = new List<string>(rules.DailyPoolCountPerMode);
		AddTemplatesFrom(rules.BasicTemplates, rng, ref chosenTemplates);

		//Alternate between blitz and basic by day.
		//Offer 1 basic per player and 1 blitz per player, in either order every day.
		todaysCompetitiveTemplates.Clear();

		// This second generator depends on the user ID, not the day. The daily pool is shared, but
		// which entry each player gets varies by player.
		System.Random playerSeededRng = new System.Random(SingletonBehaviour<AlphaGame>.Instance.Info.UserID.GetHashCode());
		int selectedIndex = playerSeededRng.Next() % chosenTemplates.Count;
		// The basic pick must be taken before the next AddTemplatesFrom call, because that call
		// clears and refills the same list with timed templates.
		todaysCompetitiveTemplates.Add(chosenTemplates[selectedIndex]);
		AddTemplatesFrom(rules.TimedTemplates, rng, ref chosenTemplates);
		selectedIndex = playerSeededRng.Next() % chosenTemplates.Count;
		todaysCompetitiveTemplates.Add(chosenTemplates[selectedIndex]);
	}

	void AddTemplatesFrom(IList<string> templates, System.Random rng, ref List<string> chosenTemplates)
	{
		chosenTemplates.Clear();

		int randomNumber = rng.Next();
		int targetCount = allEvents.Competitive.DailyPoolCountPerMode;
		// This never ends unless the template list holds at least DailyPoolCountPerMode distinct
		// IDs. Duplicates are skipped, not counted.
		while (chosenTemplates.Count < targetCount)
		{
			string selected = templates[System.Math.Abs(randomNumber) % templates.Count];
			if (!chosenTemplates.Contains(selected))
			{
				chosenTemplates.Add(selected);
			}
			// The offset accumulates, so each pass draws a fresh index. The result is folded
			// through Abs and a modulo to stay inside the list.
			randomNumber += rng.Next();
		}
	}

	MatchEventInstance CreateCompetEventInstanceFromTemplate(MatchEventCard templateEvent, int sortIndex, DateTime today)
	{
		//NB: unlike in-league events, this is NOT deterministic against the current time of day.
		MatchEventCard newEvent = templateEvent.CreateShallowCopy();
		newEvent.StartDate = System.DateTime.Now.Date;
		newEvent.Duration = new TimeSpan(-1, 0, 0);//Infinity.
		newEvent.ID = EventsListCard.GetNamespacedID("Competitive", newEvent.ID);
		newEvent.ForceUnlock();	//As the title implies.
		newEvent.EntryEnergyCost = newEvent.Rules.IsTimed ? CompetitiveConfig.StartTimedChallengeEnergyCost : CompetitiveConfig.StartBasicChallengeEnergyCost;
		string type = newEvent.Rules.IsTimed ? "Blitz" : "Basic";
		// DateTime.MinValue, as passed by DuplicateCompetitiveEventInstance, drops the weekday
		// from the display name.
		var dayOverrideFormat = today != DateTime.MinValue ? "{0} {1} Verse" : "{1} Verse";
		newEvent.DisplayNameOverride = string.Format(dayOverrideFormat, System.DateTime.Now.DayOfWeek, type);

		//No cap on the rewards available for first completion - just grant them every time.
		newEvent.Rewards = new MatchRewardsCard[0];
		return new MatchEventInstance(newEvent, sortIndex);
	}

	void RefreshEventOrder()
	{
		DateTime now = CurrentTime;
		for( int eventDex = 0; eventDex < activeEvents.Count; eventDex++)
		{
			MatchEventInstance instance = activeEvents[eventDex];
			// The debug flag makes every event start now, so all of them show as available.
			instance.NextStart = debug_isAllEvents ? now : instance.Event.CalculateStartTimeAfter(now);

			// UpdateIsUnlocked reports only a transition, so EventUnlocked fires once per unlock
			// rather than on every refresh.
			bool isUnlockedOnThisRefresh = instance.UpdateIsUnlocked(now);

			if(isUnlockedOnThisRefresh)
			{
				//NB: this is MONKEY - we should listen for achievement unlocks for the generic case, not hack around that way
				if(EventUnlocked != null) { EventUnlocked(instance); }
			}
		}
		// The shuffle below assumes the sort has grouped each visibility state into one contiguous
		// run. It only permutes within a run.
		activeEvents.Sort( new MatchEventInstanceComparer() );
		// Randomising happens on every refresh, so the offline order can change each time events
		// are refreshed.
		bool shouldRandomiseEventOrder = AlphaGame.CurrentMenuMode == MenuMode.Offline && allEvents.IsOfflineMenuRandomised;
		if(shouldRandomiseEventOrder)
		{
			RandomiseActiveEvents();
		}
		nextEvent = CalculateSoonestOcassion();
		currentState = State.UpToDate;
		SendEventsUpdatedCallback();
	}

	void RandomiseActiveEvents()
	{
		//HACK: This should really be a setting in the DB for offline, so that the other modes don't need special casing, but this will do for now.
		RandomiseActiveEventsInGroup(MatchEventInstance.VisibilityState.Playable);
		RandomiseActiveEventsInGroup(MatchEventInstance.VisibilityState.Future);
	}
	void RandomiseActiveEventsInGroup(MatchEventInstance.VisibilityState eventGroup)
	{
		//Find the set of events - must be contiguous, because these client events are sorted in a specific order.
		int firstVisibleOfType = -1;
		int countVisibleOfType = 0;
		for(int dex = 0; dex < activeEvents.Count; dex++)
		{
			if(activeEvents[dex].Visibility == eventGroup)
			{
				if(firstVisibleOfType < 0) { firstVisibleOfType = dex; }
				countVisibleOfType++;
			}
			else if(firstVisibleOfType >= 0)
			{
				break;
			}
		}
		//Fisher-Yates shuffle - this is now a good one, we've checked, at least so far as it being unbiased is concerned.
		int endOfVisibleSublist = firstVisibleOfType + countVisibleOfType - 1;
		// If no event of the group exists, first is -1 and count is 0. The end index is then -2
		// and the loop does not run.
		for(int dex = endOfVisibleSublist; dex >= firstVisibleOfType + 1; dex--)
		{
			// Unity's Random.Range with ints excludes the upper bound, so dex + 1 lets an element
			// stay in place. This keeps the shuffle unbiased.
			int otherDex = UnityEngine.Random.Range(firstVisibleOfType, dex + 1);
			//Inlined swap, couldn't think of somewhere better to put it.
			MatchEventInstance held = activeEvents[otherDex];
			activeEvents[otherDex] = activeEvents[dex];
			activeEvents[dex] = held;
		}
	}

	DateTime CalculateSoonestOcassion()
	{
		DateTime endDate = CalculateNextEventEnd();
		// "None found" comes back as MinValue. It is mapped to MaxValue so Sooner prefers
		// whichever real time exists. If neither exists, the result is MaxValue.
		endDate = endDate == DateTime.MinValue ? DateTime.MaxValue : endDate;
		DateTime startDate = CalculateNextEventStart();
		startDate = startDate == DateTime.MinValue ? DateTime.MaxValue : startDate;
		return TimeExtensions.Sooner( endDate, startDate );
	}
	DateTime CalculateNextEventEnd()
	{
		DateTime now = CurrentTime;
		DateTime next = DateTime.MaxValue;
		for( int i = 0; i < activeEvents.Count; i++ )
		{
			DateTime eventEnd = activeEvents[i].NextEnd;
			// Only ends strictly after now count, so events that have already ended cannot
			// schedule an immediate repeat refresh.
			if( now < eventEnd && eventEnd < next ) { next = eventEnd; }
		}
		return next == DateTime.MaxValue ? DateTime.MinValue : next;
	}
	DateTime CalculateNextEventStart()
	{
		DateTime now = CurrentTime;
		DateTime next = DateTime.MaxValue;
		for( int eventDex = 0; eventDex < activeEvents.Count; eventDex++ )
		{
			DateTime eventStart = activeEvents[eventDex].NextStart;
			if(now < eventStart && eventStart < next) { next = eventStart; }
		}
		return next == DateTime.MaxValue ? DateTime.MinValue : next;
	}
}
