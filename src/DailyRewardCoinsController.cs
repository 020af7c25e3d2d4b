using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The daily bonus coins: they burst from the opened egg showing the base coins, count up to the
/// total with any bonus, then fly to the coin label.
/// </summary>
class DailyRewardCoinsController : CoinsController
{
    public event Action CountCompleted;
    public event Action TransitionCompleted;

    int totalCoins;

    public void SetCoinRewardValue(int baseCoins, int totalCoins, float bonus)
    {
        SetCoinRewardValue(baseCoins);
        this.totalCoins = totalCoins;
    }

    public void Reset()
    {
        StopAllCoroutines();
        IsCoinExplosionEnabled = false;
    }

    void Start()
    {
        GetComponentInParent<EggController>().Opened += () => StartCoroutine(Burst());
    }

    IEnumerator Burst()
    {
        StartAnimation();
        yield return null;
        // The bonus is counted on top of the base coins.
        CoinLabel = totalCoins;
        if (CountCompleted != null) CountCompleted();
        yield return null;
        if (TransitionCompleted != null) TransitionCompleted();
    }
}
