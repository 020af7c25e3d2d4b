/*
 * Holds the bear definitions and levelling curves parsed from the remote config cache, and answers
 * lookups over them. Init subscribes to the cache, and LoadCachedConfigs pulls the
 * levelling-curves and bears files. LoadBears rebuilds the list in place: it drops entries outside
 * the app's version range, precomputes level-1 description lines and tallies visible bears per
 * owning mode and rarity. The counting and indexing queries share that tally's filter, so
 * GetBearCount gives the index range for GetBearByIndex, which the random pickers rely on.
 * BearsUpdated is raised when a cache refresh completes, not when a file is parsed.
 */
using UnityEngine;

using System.Collections.Generic;
using Semver;
using DarkConfig;

public class BearDatabase
{
    public event System.Action BearsUpdated;

    public void Init()
    {
        // Paired with Shutdown, which removes both handlers while the game instance still exists.
        AlphaGame.Instance.remoteConfigFiles.CandidateFilesAvailable += LoadCachedConfigs;
        AlphaGame.Instance.remoteConfigFiles.FileRefreshCompleted += OnCacheUpdateCompleted;
    }

    public void Shutdown()
    {
        if(AlphaGame.HasInstance) {
            AlphaGame.Instance.remoteConfigFiles.CandidateFilesAvailable -= LoadCachedConfigs;
            AlphaGame.Instance.remoteConfigFiles.FileRefreshCompleted -= OnCacheUpdateCompleted;
        }
    }

    private void LoadCachedConfigs(RemoteFileCacher cache)
    {
        cache.TryGetContents("levelling-curves", LoadLevellingCurves);
        cache.TryGetContents("bears", LoadBears);
    }

    private void LoadBears(string fileContents, int version)
    {
        // The first load creates the list and the tally. Later loads clear and refill the same
        // list object, so anyone holding AllBearDefs sees the new contents.
        if(this.bears == null) {
            this.bears = new List<BearDefinition>();
            bearCountSplit = new Dictionary<MenuMode, int[]>();
        }
        else {
            this.bears.Clear();
            bearCountSplit.Clear();
        }
        var rootDoc = ConfigFileManager.LoadDocFromString(fileContents, "bears v" + version);
        for(int i=0;i<rootDoc.Count;i++) {
            var bearDoc = rootDoc[i];
            if (IsValidBearDoc(bearDoc)) {
                var newBear = bearDoc.As<BearDefinition>();
                // In demo builds, a bear without a skin is given the "Default" skin name.
                if(PlatformSpecifics.IsDemo()) {
                    if (newBear.Skin == null) {
                        newBear.SkinName = "Default";
                    }
                }
                newBear.SanityCheck();
                this.bears.Add(newBear);
            }
        }
        // Description lines are fixed at level 1, once per load.
        UpdateBearDescriptions();

        // build the bear count tables
        for(int i=0;i<this.bears.Count;i++) {
            var bear = bears[i];
            // Hidden-until-owned bears stay in the list but are left out of the tally, so the
            // count and index queries never return them.
            if(bear.IsInvisibleUntilOwned) {
                continue;
            }

            var bearOwner = bear.FindOwningMode();
            if(!bearCountSplit.ContainsKey(bearOwner)) {
                // One slot per rarity name. The cast below needs every Rarity value to fall
                // between 0 and RarityNames.Length minus one.
                bearCountSplit[bearOwner] = new int[RarityUtils.RarityNames.Length];
            }

            // Example: two Competitive Rare bears leave
            // bearCountSplit[Competitive][(int)Rarity.Rare] at 2.
            bearCountSplit[bearOwner][(int)bear.Rarity]++;
        }
    }

    private bool IsValidBearDoc(DocNode bearDoc)
    {
        // Both bounds are inclusive. With the app at 1.4.0, a MinVersion of 1.5.0 drops the entry,
        // while a MaxVersion of 1.4.0 keeps it. An absent key sets no bound.
        if(bearDoc.ContainsKey("MinVersion")) {
            var minApplicationVersion = SemVersion.Parse(bearDoc["MinVersion"].StringValue);
            if(minApplicationVersion > AlphaGame.Instance.Info.SemanticVersion) {
                return false;
            }
        }
        if(bearDoc.ContainsKey("MaxVersion")) {
            var maxApplicationVersion = SemVersion.Parse(bearDoc["MaxVersion"].StringValue);
            if (maxApplicationVersion < AlphaGame.Instance.Info.SemanticVersion) {
                return false;
            }
        }
        return true;
    }

    private void UpdateBearDescriptions()
    {
        for(int i=0;i<this.bears.Count;i++) {
            var bear = this.bears[i];
            var scoreMultiplierForBear = bear.ComputeScoreMultiplierForBearAtLevel(1);
            bear.Line1 = bear.GetDescriptionLineAtLevel(1, 1, scoreMultiplierForBear);
            bear.Line2 = bear.GetDescriptionLineAtLevel(1, 2, scoreMultiplierForBear);
        }
    }

    private void LoadLevellingCurves(string fileContents, int version)
    {
        var rootDoc = ConfigFileManager.LoadDocFromString(fileContents, "curves v" + version);
        namedCurves = rootDoc.As<Dictionary<string, LevellingCurveCard>>();
        foreach(var kvp in namedCurves) {
            // Each card is given its own dictionary key as its CurveName.
            kvp.Value.CurveName = kvp.Key;
        }
     }

    private void OnCacheUpdateCompleted(int version)
    {
        // BearButton and BearCollectionView listen here and re-resolve their current definitions
        // by name.
        if(BearsUpdated != null) BearsUpdated();
    }

    public IList<BearDefinition> AllBearDefs
    {
        // Null until the bears file has loaded, which IsValid reports.
        get { return bears; }
    }

    /// <summary>
    /// Calculate the number of bears that are theoretically visible to the player.
    /// </summary>
    public int CalculateVisibleBearCount()
    {
        int count = 0;
        var mgs = MetaGameService.Instance;

        for(int i=0;i<bears.Count;i++) {
            var def = bears[i];
            // Counts bears that are not hidden-until-owned, plus hidden ones this player has
            // unlocked.
            if(!def.IsInvisibleUntilOwned || mgs.FindExistingUnlockedBear(def) != null) {
                count++;
            }
        }
        return count;
    }
    public BearDefinition FindBearDefinitionNamed(string bearNameToFind)
    {
        for(int i=0;i<bears.Count;i++) {
            // Each entry is compared by calling its Equals with the name string, so the match rule
            // is BearDefinition's. The first match wins, and null means no match.
            var bearNameEquals = bears[i].Equals(bearNameToFind);
            if(bearNameEquals) {
                return bears[i];
            }
        }
        return null;
    }

    public BearDefinition FindReplacementBear(string oldBearID)
    {
        // No replacement is offered once leagues are enabled.
        if(AlphaGame.Instance.events.AreLeaguesEnabled()) {
            return null;
        }
        string replacementBearID;
        // Maps an old bear name to its successor, and several old bears can share one successor.
        // The successor is then looked up by name and may still come back null.
        if (s_preLeagueBearUpgradeMap.TryGetValue(oldBearID, out replacementBearID)) {
            var definition = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(replacementBearID);
            return definition;
        }
        else {
            return null;
        }
    }

    public LevellingCurveCard GetLevellingCurveNamed(string curveName)
    {
        LevellingCurveCard curve = null;
        // An unknown curve name leaves curve as null.
        namedCurves.TryGetValue(curveName, out curve);
        return curve;
    }

    public bool IsValid
    {
        get { return this.bears != null; }
    }

    public MatchRewardsCard.Reward EnsureExistingBearReward(MatchRewardsCard.Reward prevReward)
    {
        // Only a bear reward whose bear no longer exists is rewritten, and only when a replacement
        // is found. Every other case, null included, returns the original reward.
        if(prevReward != null && prevReward.IsBearReward) {
            var offeredOrDerivedBear = FindBearDefinitionNamed(prevReward.Bear);
            if(offeredOrDerivedBear == null) {
                var replacementInstance = FindReplacementBear(prevReward.Bear);
                if(replacementInstance != null) {
                    return prevReward.CreateConcreteRewardWithBear(replacementInstance.Name);
                }
            }
        }
        return prevReward;
    }

    public int GetBearCount(MenuMode owningMode, System.Func<Rarity, bool> isInterestingRarity)
    {
        // A mode with no tallied bears gives 0.
        if(!bearCountSplit.ContainsKey(owningMode)) {
            return 0;
        }

        var weightsForMode = bearCountSplit[owningMode];
        int bearCountAvailable = 0;

        // Sums the tally for each rarity the predicate accepts. For example, r < Rarity.Rare adds
        // up every rarity whose enum value is below Rare.
        for(int i=0;i<RarityUtils.RarityNames.Length;i++) {
            if(isInterestingRarity((Rarity)i)) {
                bearCountAvailable += weightsForMode[i];
            }
        }
        return bearCountAvailable;
    }

    public int GetBearCount(MenuMode owningMode, Rarity exactRarity)
    {
        return GetBearCount(owningMode, r => r == exactRarity);
    }

    public BearDefinition GetBearByIndex(MenuMode owningMode, System.Func<Rarity, bool> isInterestingRarity, int bearIndexToGet)
    {
        var workingIndex = bearIndexToGet;
        for(int i=0;i<bears.Count;i++) {
            var bear = bears[i];
            // This is the same filter as the tally in LoadBears, so valid indices run from 0 to
            // GetBearCount minus one, counted in list order.
            if(bear.IsInvisibleUntilOwned || bear.FindOwningMode() != owningMode || !isInterestingRarity(bear.Rarity)) {
                continue;
            }
            if(workingIndex == 0) {
                return bear;
            }
            // Example: index 2 skips the first two matching bears and returns the third.
            workingIndex--;
        }
        return null;
    }

    public BearDefinition GetRandomCompetitiveCoverStar(int seed)
    {
        var candidateBearCount = this.GetBearCount(MenuMode.Competitive, r => r < Rarity.Rare);
        // Example: 5 candidates and seed 12 give index 2, the third candidate. The same seed
        // always picks the same bear while the list is unchanged.
        var bearIndexToGet = seed % candidateBearCount;
        return this.GetBearByIndex(MenuMode.Competitive, r => r < Rarity.Rare, bearIndexToGet);
    }

    public BearDefinition GetRandomBear(MenuMode owningMode, Rarity ofRarity, System.Random rng)
    {
        var candidateBearCount = GetBearCount(owningMode, ofRarity);
        // Next returns a value from 0 to count minus one. With no candidates, Next(0) returns 0,
        // the lookup finds nothing, and the result is null.
        var bearIndexToGet = rng.Next(candidateBearCount);
        var result = this.GetBearByIndex(owningMode, r => r == ofRarity, bearIndexToGet);
        return result;
    }

    private Dictionary<string, LevellingCurveCard> namedCurves;
    private List<BearDefinition> bears;
    private Dictionary<MenuMode, int[]> bearCountSplit;

    /// <summary>
    /// Keys and values are bear names; three old bears all map to the same successor.
    /// </summary>
    private static Dictionary<string, string> s_preLeagueBearUpgradeMap = new Dictionary<string, string> {
        // common
        { "Cubby Bear", "Golfing Bear"},
        { "Tre Bear", "Robber Bear" },
        { "Ty Bear", "Viking Bear" },
        { "Penta Bear", "Zombie Bear" },
        // uncommon
        { "Free Bear", "Pirate Bear" },
        { "Very Bear", "Ninja Bear" },
        { "Loner Bear", "WereBear" },
        { "Wonky Bear", "Ghost Bear" },
        // rare
        { "Triple Bear", "Yeti Bear" },
        { "Ninetail Bear", "Robot Bear" },
        // X-bears
        { "Innie Bear", "House Bear" },
        { "Deca Bear", "House Bear" },
        { "Binary Bear", "House Bear" }
    };
}
