/*
 * Holds a treasure event's easy and hard gold reward cards and their coin entry costs. It is
 * filled from config through the generic FromDoc.
 */
using System;

[Serializable]
[ConfigMandatory]
public class TreasureEventsCard : EventsListCard
{
    public MatchRewardsCard EasyTreasureGold;
    public MatchRewardsCard HardTreasureGold;
    public int EasyCoinEntryCost;
    public int HardCoinEntryCost;

    public static TreasureEventsCard FromDoc(TreasureEventsCard existing, DarkConfig.DocNode doc)
    {
        existing = FromDoc<TreasureEventsCard>(existing, doc);
        return existing;
    }
}
