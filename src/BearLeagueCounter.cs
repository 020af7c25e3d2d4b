/*
 * Tracks, for each league, how many bear definitions belong to it and how many of those are
 * unlocked. The constructor subscribes to bear unlocks and remote config refreshes, then does a
 * full count. A refresh rebuilds both lists from the bear database, while each unlock adds one in
 * place. Shutdown unsubscribes both handlers and copes with either singleton already being gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BearLeagueCounter
{
  private IList<int> totalBearCount = (IList<int>) new List<int>();
  private IList<int> unlockedBearCount = (IList<int>) new List<int>();

  public BearLeagueCounter()
  {
    MetaGameService.Instance.NewBearUnlocked += new Action<UnlockedBear>(this.OnBearUnlock);
    SingletonBehaviour<AlphaGame>.Instance.remoteConfigFiles.FileRefreshCompleted += new Action<int>(this.MetagameUpdated);
    this.CalculateLeagueCounts();
  }

  public void Shutdown()
  {
    if (MetaGameService.HasInstance)
      MetaGameService.Instance.NewBearUnlocked -= new Action<UnlockedBear>(this.OnBearUnlock);
    if (!SingletonBehaviour<AlphaGame>.HasInstance)
      return;
    SingletonBehaviour<AlphaGame>.Instance.remoteConfigFiles.FileRefreshCompleted -= new Action<int>(this.MetagameUpdated);
  }

  /// <summary>
  /// leagueIndex must lie in 0..MaxLeagueCount-1 as of the last recount, or the list indexer
  /// throws.
  /// </summary>
  public BearLeagueCounter.Count GetCountForLeague(int leagueIndex)
  {
    return new BearLeagueCounter.Count()
    {
      UnlockedCount = this.unlockedBearCount[leagueIndex],
      TotalCount = this.totalBearCount[leagueIndex]
    };
  }

  private void OnBearUnlock(UnlockedBear newBear)
  {
    // Only unlocks at level 1 are counted, so events for other levels do not add to the league
    // again.
    if (newBear.Level != 1)
      return;
    int leagueIndex = newBear.Definition.GetLeagueIndex();
    // A negative index means the bear has no league and is left out of every count.
    if (leagueIndex < 0)
      return;
    this.unlockedBearCount[leagueIndex] = this.unlockedBearCount[leagueIndex] + 1;
  }

  private void CalculateLeagueCounts()
  {
    this.totalBearCount.Clear();
    this.unlockedBearCount.Clear();
    int maxLeagueCount = SingletonBehaviour<AlphaGame>.Instance.events.MaxLeagueCount;
    // Both lists are zero-filled to MaxLeagueCount so they can be indexed by league; a league
    // index at or beyond that count would throw.
    for (int index = 0; index < maxLeagueCount; ++index)
    {
      this.unlockedBearCount.Add(0);
      this.totalBearCount.Add(0);
    }
    IList<BearDefinition> allBearDefs = SingletonBehaviour<AlphaGame>.Instance.bearDB.AllBearDefs;
    for (int index = 0; index < allBearDefs.Count; ++index)
    {
      BearDefinition def = allBearDefs[index];
      int leagueIndex = def.GetLeagueIndex();
      if (leagueIndex >= 0)
      {
        this.totalBearCount[leagueIndex] = this.totalBearCount[leagueIndex] + 1;
        if (MetaGameService.Instance.FindExistingUnlockedBear(def) != null)
          this.unlockedBearCount[leagueIndex] = this.unlockedBearCount[leagueIndex] + 1;
      }
    }
  }

  private void MetagameUpdated(int version)
  {
    this.CalculateLeagueCounts();
  }

  public struct Count
  {
    public int UnlockedCount;
    public int TotalCount;
  }
}
