/*
 * Keeps the player's progress outside matches in one Model, which LitJson reads from and writes to
 * metagame.json in the persistent data folder. Load builds the single Instance, which validates
 * the file or writes fresh starting progress, and then Adopt builds bear wrappers and sub-services
 * on parts of that model. Most setters change the model, call ForceSave and then raise their
 * event. ForceSave first copies the live bears back into the model. Spendable coins and honey are
 * the raw balance minus a pre-match escrow. Load must run before Instance is used, and Unload must
 * come after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LitJson;
using UnityEngine;

/// <summary>
/// The player's progress outside a match: coins, honey, bears, tutorial flags, stats and the
/// sub-services' models, kept as one JSON document in the data folder and saved on each change.
/// </summary>
public class MetaGameService
{
	public enum BoughtItem
	{
		TutorialFee,
		NewsReward,
		NewsletterBribe,
		EnergyExchange,
		VideoReward,
		RerollReward,
		WakeBear,
		Gift,
		IAP,
		Upsell
	}

	/// <summary>
	/// Each value's int indexes model.modeStats, so keep one StatsModeNames entry per value in the
	/// same order.
	/// </summary>
	public enum StatsMode
	{
		Chapter,
		Competitive,
		Special,
		Treasure
	}

	/// <summary>
	/// Its length sets how many ModeStats entries Adopt guarantees; a StatsMode without a name here
	/// would index past the list.
	/// </summary>
	public static readonly string[] StatsModeNames = { "chapter", "competitive", "special", "treasure" };

	public class ModeStats
	{
		public int Started;
		public int Completed;
		public long LifetimeScore;
	}

	public class Purchase
	{
		public BoughtItem Item;
		public int Cost;
		/// <summary>
		/// A negative cost grants coins instead: ClaimTutorialEventFee(50) records Cost -50, so
		/// IsRefund is true.
		/// </summary>
		public bool IsRefund { get { return Cost < 0; } }
	}

	public class Gifts
	{
		public int Coins;
		/// <summary>
		/// Each definition maps to the number of copies passed to AddUnlockedBear.
		/// </summary>
		public Dictionary<BearDefinition, int> Bears;
		/// <summary>
		/// ReceiveGifts forces league wins until the highest unlocked league reaches this index,
		/// capped at the last league.
		/// </summary>
		public int MinLeagueIndex;
	}

	public class UnopenedEgg
	{
		public MatchRewardTier Tier;
		public string Bear;
		public int Level = 1;
	}

	/// <summary>
	/// The whole saved document. LitJson maps public fields by name, so renaming a field changes
	/// its key and drops that value from older saves.
	/// </summary>
	public class Model
	{
		/// <summary>
		/// An empty saveID makes IsValidFileContents reject the document.
		/// </summary>
		public string saveID = "";
		public int currency;
		public int energy;
		/// <summary>
		/// Amounts held for a pending match; they stay in currency and energy until
		/// CommitPreMatchEscrow or RefundPreMatchEscrow.
		/// </summary>
		public int currencyEscrow;
		public int energyEscrow;
		/// <summary>
		/// Stale between saves: GetFileContents refreshes it from the live unlockedBears list.
		/// </summary>
		public List<UnlockedBear.Model> bears = new List<UnlockedBear.Model>();
		public List<string> flags = new List<string>();
		public List<int> newsRewardsGiven = new List<int>();
		/// <summary>
		/// -1 means not set yet, as IsFirstNewsIDSet checks.
		/// </summary>
		public int firstNewsID = -1;
		public int latestNewsIDSeen = -1;
		public int highestRewardID = -1;
		public string lastCompletedEventID = "";
		public int lifetimeGamesCompleted;
		public long lifetimeScore;
		public List<ModeStats> modeStats = new List<ModeStats>();
		public double totalPlaytime;
		/// <summary>
		/// SetTotalPlaytime only ever raises this value.
		/// </summary>
		public double cloudTotalPlaytime;
		public string socialID = "";
		public string nickname = "";
		public string minCVersion = "";
		public int adFreePlayCredits;
		public int highestCurrencyReward;
		/// <summary>
		/// A round-trip ("o") UTC time; empty means a timed free play is due now.
		/// </summary>
		public string lastFreePlayTime = "";
		public int coinAdsWatchedToday;
		/// <summary>
		/// The local yyyy-MM-dd date that coinAdsWatchedToday belongs to.
		/// </summary>
		public string coinAdsDay = "";
		public string manifestExpiry = "";
		public string cachedManifest = "";
		/// <summary>
		/// Adopt hands each of these sub-models to its sub-service, together with ForceSave.
		/// </summary>
		public LocalLeaderboards.Model leaderboards = new LocalLeaderboards.Model();
		public RewardCacheService.Model rewardCache = new RewardCacheService.Model();
		public OpenLootBuckets.Model lootBuckets = new OpenLootBuckets.Model();
		public NewsletterSignupRequestController.Model newsletter = new NewsletterSignupRequestController.Model();
		public PleaseRater.Model rater = new PleaseRater.Model();
	}

	public const int StartingCurrency = 300;
	public const int StartingEnergy = 10;
	static readonly string s_fileName = "metagame.json";
	/// <summary>
	/// One timed free play comes due this long after the last one was used.
	/// </summary>
	static readonly TimeSpan s_freePlayInterval = TimeSpan.FromHours(4);

	public static MetaGameService Instance { get; private set; }
	public static bool HasInstance { get { return Instance != null; } }

	/// <summary>
	/// Loads the saved progress, or creates the starting progress on a first start.
	/// </summary>
	public static void Load()
	{
		// The constructor assigns Instance itself. The BearsUpdated handler then grants default
		// bears whenever the bear database changes, so AlphaGame.Instance.bearDB must exist first.
		new MetaGameService();
		AlphaGame.Instance.bearDB.BearsUpdated += Instance.UnlockDefaultBears;
	}

	public static void Unload()
	{
		// Reads Instance before clearing it, so Unload needs a Load before it.
		AlphaGame.Instance.bearDB.BearsUpdated -= Instance.UnlockDefaultBears;
		Instance = null;
	}

	/// <summary>
	/// Every player owns the bears the config unlocks by default.
	/// </summary>
	void UnlockDefaultBears()
	{
		// Saves once after the loop rather than once per granted bear.
		bool added = false;
		foreach (var def in AlphaGame.Instance.bearDB.AllBearDefs)
		{
			if (def.IsUnlockedByDefault && FindExistingUnlockedBear(def) == null)
			{
				unlockedBears.Add(new UnlockedBear(def, 1));
				added = true;
			}
		}
		if (added) ForceSave();
	}

	public event Action MetaChanged;
	public event Action<int> CurrencyUpdated;
	public event Action<int> EnergyUpdated;
	public event Action<UnlockedBear> NewBearUnlocked;
	public event Action<BearDefinition, int> BearManuallyAwoken;
	public event Action<bool> NotificationsChanged;
	public event Action<int, AlphaMatchDefinition> RerollRewardPurchased;
	public event Action<MatchRewardsCard.Reward, int> ReceivedReward;
	public event Action<Purchase> ItemBought;
	public event Action<Purchase> ItemBoughtWithEnergy;
	public event Action<string, Gifts> GiftsReceived;

	Model model;
	List<UnlockedBear> unlockedBears = new List<UnlockedBear>();
	/// <summary>
	/// Only coin payments made through PayForItem this run; it is never saved.
	/// </summary>
	readonly List<Purchase> sessionPurchases = new List<Purchase>();

	public LocalLeaderboards LocalLeaderboards { get; private set; }
	public RewardCacheService CachedRewards { get; private set; }
	public OpenLootBuckets OpenLootBuckets { get; private set; }
	public NewsletterSignupRequestController NewsletterController { get; private set; }
	public PleaseRater PleaseRater { get; private set; }
	/// <summary>
	/// The character length of the file read at start, or 0 when there was none.
	/// </summary>
	public int MetaSizeAtBoot { get; private set; }
	public IList<Purchase> SessionPurchaseHistory { get { return sessionPurchases; } }

	static string FilePath { get { return Path.Combine(Application.persistentDataPath, s_fileName); } }

	MetaGameService()
	{
		// The sub-services use Instance as they are made (the newsletter bribe pays at load).
		Instance = this;
		string contents = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
		MetaSizeAtBoot = contents == null ? 0 : contents.Length;
		// An unreadable or ID-less file is replaced by starting progress and written over at once.
		if (contents == null || !IsValidFileContents(contents))
		{
			Adopt(CreateStartingModel());
			ForceSave();
		}
		else
		{
			// The contents are parsed a second time here, after validation.
			Adopt(JsonMapper.ToObject<Model>(contents));
		}
	}

	static Model CreateStartingModel()
	{
		var m = new Model();
		// "N" formats the GUID as 32 hex digits without hyphens.
		m.saveID = Guid.NewGuid().ToString("N");
		m.currency = StartingCurrency;
		m.energy = StartingEnergy;
		return m;
	}

	/// <summary>
	/// Padding modeStats lets saves with fewer entries work: a save with 2 entries gains 2 empty
	/// ones to reach 4. The sub-services are rebuilt on every call, so after SetFileContents the
	/// properties return new objects built on the new model.
	/// </summary>
	void Adopt(Model newModel)
	{
		model = newModel;
		while (model.modeStats.Count < StatsModeNames.Length) model.modeStats.Add(new ModeStats());
		unlockedBears = model.bears.Select(b => new UnlockedBear(b)).ToList();
		LocalLeaderboards = new LocalLeaderboards(model.leaderboards, ForceSave);
		CachedRewards = new RewardCacheService(model.rewardCache, ForceSave);
		OpenLootBuckets = new OpenLootBuckets(model.lootBuckets, ForceSave);
		NewsletterController = new NewsletterSignupRequestController(model.newsletter, ForceSave);
		PleaseRater = new PleaseRater(model.rater, ForceSave);
	}

	public string SaveID { get { return model.saveID; } }

	public string RequestNewSaveID()
	{
		model.saveID = Guid.NewGuid().ToString("N");
		ForceSave();
		return model.saveID;
	}

	public string GetFileContents()
	{
		// Writes the live bears back into the model before serialising, so the document always
		// shows the current bears.
		model.bears = unlockedBears.Select(b => b.Data).ToList();
		return JsonMapper.ToJson(model);
	}

	/// <summary>
	/// True when the text is a progress document this service can load.
	/// </summary>
	public bool PrevalidateFileContents(string contents)
	{
		return IsValidFileContents(contents);
	}

	/// <summary>
	/// Any parse exception is logged and treated as invalid; a document without a saveID is invalid
	/// too.
	/// </summary>
	static bool IsValidFileContents(string contents)
	{
		try
		{
			var m = JsonMapper.ToObject<Model>(contents);
			return m != null && !string.IsNullOrEmpty(m.saveID);
		}
		catch (Exception e)
		{
			Debug.LogError("META cannot read the progress: " + e);
			return false;
		}
	}

	/// <summary>
	/// Invalid contents return false and leave the current progress untouched. On success the
	/// balances may have changed, so both update events are raised.
	/// </summary>
	public bool SetFileContents(string contents)
	{
		if (!PrevalidateFileContents(contents))
		{
			return false;
		}
		Adopt(JsonMapper.ToObject<Model>(contents));
		ForceSave();
		if (CurrencyUpdated != null) CurrencyUpdated(Currency);
		if (EnergyUpdated != null) EnergyUpdated(Energy);
		return true;
	}

	public void ForceSave()
	{
		// Writes the whole document synchronously on every call, then tells MetaChanged listeners.
		File.WriteAllText(FilePath, GetFileContents());
		if (MetaChanged != null) MetaChanged();
	}

	public void EnsureSavedNoCloud()
	{
		// Writes the same document as ForceSave but raises no MetaChanged.
		File.WriteAllText(FilePath, GetFileContents());
	}

	public static double GetCloudPlaytimeFromSave(string contents)
	{
		// Invalid contents count as 0.0 playtime.
		return IsValidFileContents(contents) ? JsonMapper.ToObject<Model>(contents).cloudTotalPlaytime : 0.0;
	}

	// ---- currency and honey ----

	public int Currency { get { return model.currency - model.currencyEscrow; } }
	/// <summary>
	/// Currency is the spendable amount: with 300 coins and 50 in escrow it is 250, while this
	/// property returns 300.
	/// </summary>
	public int UnescrowedCurrency { get { return model.currency; } }
	public int Energy { get { return model.energy - model.energyEscrow; } }
	public int UnescrowedEnergy { get { return model.energy; } }

	/// <summary>
	/// No bounds are checked here; callers decide whether the player can afford a cost.
	/// </summary>
	void ChangeCurrency(int delta)
	{
		model.currency += delta;
		ForceSave();
		if (CurrencyUpdated != null) CurrencyUpdated(Currency);
	}

	void ChangeEnergy(int delta)
	{
		model.energy += delta;
		ForceSave();
		if (EnergyUpdated != null) EnergyUpdated(Energy);
	}

	public void AddCurrency(int amount)
	{
		ChangeCurrency(amount);
	}

	public void AddEnergy(int amount)
	{
		ChangeEnergy(amount);
	}

	/// <summary>
	/// Pays cost coins for the item; a negative cost grants coins.
	/// </summary>
	public void PayForItem(BoughtItem item, int cost)
	{
		// Recorded in the session history before the balance changes; ItemBought fires after the
		// save and CurrencyUpdated.
		var purchase = new Purchase { Item = item, Cost = cost };
		sessionPurchases.Add(purchase);
		ChangeCurrency(-cost);
		if (ItemBought != null) ItemBought(purchase);
	}

	/// <summary>
	/// Pays cost honey for the item; a negative cost grants honey.
	/// </summary>
	public void PayEnergyForItem(BoughtItem item, int cost)
	{
		// Unlike PayForItem, honey purchases are not added to sessionPurchases.
		var purchase = new Purchase { Item = item, Cost = cost };
		ChangeEnergy(-cost);
		if (ItemBoughtWithEnergy != null) ItemBoughtWithEnergy(purchase);
	}

	public void AddPreMatchEnergyEscrow(int amount)
	{
		// Only the escrow grows, so EnergyUpdated reports the smaller spendable honey while the
		// raw balance stays the same.
		model.energyEscrow += amount;
		ForceSave();
		if (EnergyUpdated != null) EnergyUpdated(Energy);
	}

	public void AddPreMatchCurrencyEscrow(int amount)
	{
		model.currencyEscrow += amount;
		ForceSave();
		if (CurrencyUpdated != null) CurrencyUpdated(Currency);
	}

	public void RefundPreMatchEscrow()
	{
		// Zeroing the escrow alone returns the reserved amounts to the spendable balance.
		model.currencyEscrow = 0;
		model.energyEscrow = 0;
		ForceSave();
		if (CurrencyUpdated != null) CurrencyUpdated(Currency);
		if (EnergyUpdated != null) EnergyUpdated(Energy);
	}

	/// <summary>
	/// The escrowed entry cost is spent when the match starts.
	/// </summary>
	public void CommitPreMatchEscrow()
	{
		// Spendable amounts do not change here: 300 with 50 escrowed becomes 250 with none, so
		// Currency stays 250 and no update event is raised.
		model.currency -= model.currencyEscrow;
		model.energy -= model.energyEscrow;
		model.currencyEscrow = 0;
		model.energyEscrow = 0;
		ForceSave();
	}

	/// <summary>
	/// The coins that a mode introduction hands out for a first try of its event.
	/// </summary>
	public void ClaimTutorialEventFee(int fee)
	{
		// A negative cost, so the fee is granted as coins.
		PayForItem(BoughtItem.TutorialFee, -fee);
	}

	// ---- free plays and ads ----

	public void AddAdFreePlayCredit()
	{
		model.adFreePlayCredits++;
		ForceSave();
	}

	public bool GetIAPRemovedAds()
	{
		return HasFlag("iap-removed-ads");
	}

	public bool IsPlayerEverBoughtIAP
	{
		get { return HasFlag("iap-bought"); }
	}

	/// <summary>
	/// A verified store purchase: the coins of a pack, or ads removed.
	/// </summary>
	public void RecordPurchase(bool removesAds, int coins)
	{
		// Each SetFlag saves only if the flag changed; the coins then go through PayForItem as a
		// negative cost.
		SetFlag("iap-bought", true);
		if (removesAds) SetFlag("iap-removed-ads", true);
		if (coins > 0) PayForItem(BoughtItem.IAP, -coins);
	}

	public DateTime GetNextFreePlayTime()
	{
		DateTime last;
		// An empty or unreadable time counts as due now.
		if (!DateTime.TryParse(model.lastFreePlayTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out last))
		{
			return DateTime.Now;
		}
		// The stored UTC time is turned to local time and 4 hours added: a play used at 10:00
		// local is due again at 14:00.
		return last.ToLocalTime() + s_freePlayInterval;
	}

	public int GetTotalFreePlaysRemaining()
	{
		// Ad credits plus one timed play when due: 2 credits and a due play give 3.
		return model.adFreePlayCredits + (GetNextFreePlayTime() <= DateTime.Now ? 1 : 0);
	}

	public bool IsFreeEntryAvailable()
	{
		return GetTotalFreePlaysRemaining() > 0;
	}

	public void ConsumeFreePlay()
	{
		// Ad credits are spent first; only without credits is the timed play used, which restarts
		// its 4-hour clock.
		if (model.adFreePlayCredits > 0)
		{
			model.adFreePlayCredits--;
		}
		else
		{
			model.lastFreePlayTime = DateTime.UtcNow.ToString("o");
		}
		ForceSave();
	}

	public int CoinAdsWatchedToday
	{
		// A stored count from an earlier local day reads as 0, so the count resets daily without a
		// write.
		get { return model.coinAdsDay == DateTime.Now.ToString("yyyy-MM-dd") ? model.coinAdsWatchedToday : 0; }
	}

	public void TrackNewCoinAdWatched()
	{
		string today = DateTime.Now.ToString("yyyy-MM-dd");
		// Goes through the getter, so the first ad on a new day stores 1.
		model.coinAdsWatchedToday = CoinAdsWatchedToday + 1;
		model.coinAdsDay = today;
		ForceSave();
	}

	// ---- bears ----

	public IList<UnlockedBear> UnlockedBears { get { return unlockedBears; } }

	public UnlockedBear FindExistingUnlockedBear(BearDefinition def)
	{
		if (def == null) return null;
		// Owned bears are matched by definition name, not by reference.
		return unlockedBears.FirstOrDefault(b => b.Data.name == def.Name);
	}

	public int GetBearLevel(BearDefinition def)
	{
		var bear = FindExistingUnlockedBear(def);
		// An unowned bear reports level 1.
		return bear == null ? 1 : bear.Level;
	}

	/// <summary>
	/// Unlocks the bear, or adds a copy to one already owned (levelling it). The copies come one at
	/// a time, each raising NewBearUnlocked: its listeners tell a new bear by its first copy.
	/// </summary>
	public UnlockedBear AddUnlockedBear(BearDefinition def, int count = 1)
	{
		var bear = FindExistingUnlockedBear(def);
		// With count 3 and no owned bear, the first pass creates the bear and the next two add
		// copies: three saves and three events. With count 0 nothing is saved and the owned bear
		// or null is returned.
		for (int i = 0; i < count; i++)
		{
			if (bear == null)
			{
				bear = new UnlockedBear(def, 1);
				unlockedBears.Add(bear);
			}
			else
			{
				bear.AddCopies(1);
			}
			ForceSave();
			if (NewBearUnlocked != null) NewBearUnlocked(bear);
		}
		return bear;
	}

	public void PutBearToSleep(BearDefinition def)
	{
		var bear = FindExistingUnlockedBear(def);
		// Unowned bears are ignored.
		if (bear == null) return;
		bear.Sleep();
		ForceSave();
	}

	public void ManuallyWakeUpBear(UnlockedBear bear, int cost)
	{
		// A cost of 0 wakes the bear for free with no purchase record; a paid wake is charged
		// before it wakes.
		if (cost > 0)
		{
			PayForItem(BoughtItem.WakeBear, cost);
		}
		bear.Wake();
		ForceSave();
		if (BearManuallyAwoken != null) BearManuallyAwoken(bear.Definition, cost);
	}

	// ---- rewards ----

	public void RecieveReward(MatchRewardsCard.Reward reward, MatchRewardTier tier, int rerolls)
	{
		// Null or empty rewards raise no ReceivedReward.
		if (reward == null || reward.IsEmpty) return;
		if (reward.IsGoldReward && reward.Gold > 0)
		{
			model.highestCurrencyReward = Math.Max(model.highestCurrencyReward, reward.Gold);
			AddCurrency(reward.Gold);
		}
		if (reward.IsBearReward)
		{
			// An unknown bear name grants nothing, yet ReceivedReward is still raised; Level sets
			// the number of copies, at least 1.
			var def = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(reward.Bear);
			if (def != null)
			{
				AddUnlockedBear(def, Math.Max(1, reward.Level));
			}
		}
		if (ReceivedReward != null) ReceivedReward(reward, rerolls);
	}

	public void RerollReward(int price, AlphaMatchDefinition def)
	{
		PayForItem(BoughtItem.RerollReward, price);
		if (RerollRewardPurchased != null) RerollRewardPurchased(price, def);
	}

	public void ReceiveGifts(string code, Gifts gifts)
	{
		if (gifts.Coins > 0)
		{
			PayForItem(BoughtItem.Gift, -gifts.Coins);
		}
		if (gifts.Bears != null)
		{
			foreach (var kv in gifts.Bears)
			{
				AddUnlockedBear(kv.Key, kv.Value);
			}
		}
		// A chapter gift unlocks the chapters before it, as beating their bosses does.
		var events = AlphaGame.Instance.events;
		// With league 1 unlocked, MinLeagueIndex 3 and 10 leagues, the loop forces two wins. It
		// skips when no league is unlocked, and it ends only as each forced win raises
		// MaxUnlockedLeagueIndex.
		while (events.MaxUnlockedLeagueIndex >= 0 && events.MaxUnlockedLeagueIndex < Math.Min(gifts.MinLeagueIndex, events.MaxLeagueCount - 1))
		{
			events.ForceWinMaxUnlockedLeague();
		}
		if (GiftsReceived != null) GiftsReceived(code, gifts);
	}

	public int GetHighestCurrencyReward()
	{
		return model.highestCurrencyReward;
	}

	// ---- stats ----

	public int GetLifetimeGamesCompleted() { return model.lifetimeGamesCompleted; }

	/// <summary>
	/// Raises the count of completed games to at least count (a deep link's progress grant).
	/// </summary>
	public void EnsureLifetimeGamesCompleted(int count)
	{
		model.lifetimeGamesCompleted = Math.Max(model.lifetimeGamesCompleted, count);
		ForceSave();
	}
	public long GetLifetimeScore() { return model.lifetimeScore; }
	public string GetLastCompletedEventID() { return model.lastCompletedEventID; }
	/// <summary>
	/// Valid because Adopt padded modeStats to one entry per StatsModeNames name.
	/// </summary>
	public ModeStats GetModeStats(StatsMode mode) { return model.modeStats[(int)mode]; }

	public void RecordMatchCompleted(string eventID, StatsMode mode, int score)
	{
		model.lifetimeGamesCompleted++;
		model.lifetimeScore += score;
		// A null event ID is stored as "".
		model.lastCompletedEventID = eventID ?? "";
		var stats = GetModeStats(mode);
		stats.Completed++;
		stats.LifetimeScore += score;
		ForceSave();
	}

	public void RecordMatchStarted(StatsMode mode)
	{
		GetModeStats(mode).Started++;
		ForceSave();
	}

	public double GetTotalPlaytime() { return model.totalPlaytime; }
	/// <summary>
	/// Saves nothing by itself. The cloud total only rises: cloud 500 and a new 300 keep 500.
	/// </summary>
	public void SetTotalPlaytime(double seconds) { model.totalPlaytime = seconds; model.cloudTotalPlaytime = Math.Max(model.cloudTotalPlaytime, seconds); }
	public double GetCloudTotalPlaytime() { return model.cloudTotalPlaytime; }

	// ---- flags ----

	bool HasFlag(string name) { return model.flags.Contains(name); }
	void SetFlag(string name, bool value)
	{
		// An unchanged flag is a no-op with no save; flags exist as plain list membership.
		if (value == HasFlag(name)) return;
		if (value) model.flags.Add(name); else model.flags.Remove(name);
		ForceSave();
	}

	public bool IsTutorialCompleted { get { return HasFlag("tutorial"); } }
	public void MarkTutorialCompleted() { SetFlag("tutorial", true); }
	public bool IsTutorialShownBoss { get { return HasFlag("tutorial-boss"); } }
	public void MarkTutorialShownBoss() { SetFlag("tutorial-boss", true); }
	public bool IsTutorialShownChallenge { get { return HasFlag("tutorial-challenge"); } }
	public void MarkTutorialShownChallenge() { SetFlag("tutorial-challenge", true); }
	public bool IsTutorialShownTreasure { get { return HasFlag("tutorial-treasure"); } }
	public void MarkTutorialShownTreasure() { SetFlag("tutorial-treasure", true); }
	public bool IsTutorialShownCompetitive { get { return HasFlag("tutorial-competitive"); } }
	public void MarkIsTutorialShownCompetitive() { SetFlag("tutorial-competitive", true); }
	public bool IsTutorialShownCompetitiveBearSelect { get { return HasFlag("tutorial-competitive-bears"); } }
	public void MarkIsTutorialShownCompetitiveBearSelect() { SetFlag("tutorial-competitive-bears", true); }
	public bool IsMadlibEverRegened { get { return HasFlag("madlib-regen"); } }
	public void MarkMadlibRegen() { SetFlag("madlib-regen", true); }
	public bool SelectedFistBear() { return HasFlag("first-bear"); }
	public void SetSelectedFirstBear() { SetFlag("first-bear", true); }
	public bool GetAutoSignedInBefore() { return HasFlag("auto-signed-in"); }
	public void SetAutoSignedInBefore() { SetFlag("auto-signed-in", true); }
	public bool GetMuted() { return HasFlag("muted"); }
	public void SetMuted(bool muted) { SetFlag("muted", muted); }
	public bool GetNotificationsEnabled() { return HasFlag("notifications"); }
	public void SetNotificationsEnabled(bool enabled)
	{
		SetFlag("notifications", enabled);
		// NotificationsChanged fires even when the flag was already set that way.
		if (NotificationsChanged != null) NotificationsChanged(enabled);
	}

	// ---- identity ----

	public string GetSocialID() { return model.socialID; }
	public void SetSocialID(string id) { model.socialID = id ?? ""; ForceSave(); }
	public bool HasNickname { get { return !string.IsNullOrEmpty(model.nickname); } }
	public string Nickname { get { return model.nickname; } set { model.nickname = value ?? ""; ForceSave(); } }
	public string GetMinCVersion() { return model.minCVersion; }
	public void SetMinCVersion(string version) { model.minCVersion = version ?? ""; ForceSave(); }

	// ---- A/B manifest cache ----

	public string ManifestExpiry { get { return model.manifestExpiry; } set { model.manifestExpiry = value ?? ""; ForceSave(); } }
	public bool HasManifestExpiry { get { return !string.IsNullOrEmpty(model.manifestExpiry); } }
	public string CachedManifest { get { return model.cachedManifest; } set { model.cachedManifest = value ?? ""; ForceSave(); } }
	public bool HasCachedManifest { get { return !string.IsNullOrEmpty(model.cachedManifest); } }

	// ---- news ----

	public int FirstNewsID { get { return model.firstNewsID; } set { model.firstNewsID = value; ForceSave(); } }
	public bool IsFirstNewsIDSet() { return model.firstNewsID != -1; }
	public int LatestNewsIDSeen { get { return model.latestNewsIDSeen; } set { model.latestNewsIDSeen = value; ForceSave(); } }
	public int HighestRewardID { get { return model.highestRewardID; } set { model.highestRewardID = value; ForceSave(); } }
	public bool IsNewsRewardGiven(int id) { return model.newsRewardsGiven.Contains(id); }
	public void MarkNewsRewardAsGiven(int id)
	{
		// Keeps IDs unique, but saves even when the ID was already there.
		if (!model.newsRewardsGiven.Contains(id)) model.newsRewardsGiven.Add(id);
		ForceSave();
	}
}
