/*
 * Keeps persisted, per-name "buckets" of loot copied from loot tables, so draws can be tracked
 * across matches. Buckets live in a Model dictionary supplied by the caller. The saveCallback is
 * invoked only when a bucket is created or refilled. A caller opens or fetches a bucket for a
 * table, picks a reward from its Loot, and then passes that reward to ConsumeFromBucket.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OpenLootBuckets
{
    public class Model
    {
        public Dictionary<string, Bucket> Buckets = new Dictionary<string, Bucket>();
    }

    public class Bucket
    {
        public Bucket() { }

        public Bucket(LootTableCard lootTable)
        {
            // Each reward is cloned, so lowering weights here leaves the source table unchanged.
            this.Loot = new MatchRewardsCard.Reward[lootTable.OneOf.Length];
            for(int i = 0; i < lootTable.OneOf.Length; ++i)
            {
                this.Loot[i] = lootTable.OneOf[i].Clone();
            }

            this.Draw = lootTable.Draw;
            // Only the First ordering is kept. A table that lists any other ordering is stored as
            // Any.
            this.Order = LootTableCollectionMethods.Contains(lootTable.Orders, LootOrdering.First)
                ? LootOrdering.First
                : LootOrdering.Any;
        }

        public LootTableCard.DrawType Draw;
        public MatchRewardsCard.Reward[] Loot = new MatchRewardsCard.Reward[0];
        public LootOrdering Order = LootOrdering.Any;
    }

    private Model instance;
    private Action saveCallback;

    public OpenLootBuckets(Model storage, Action onSaveRequest)
    {
        this.instance = storage;
        this.saveCallback = onSaveRequest;
    }

    /// <summary>
    /// Buckets from a First-ordered table are removed, and all others are emptied so they refill
    /// from their table on the next open. This method does not save.
    /// </summary>
    public void RefreshBucketsForPurchaser_NoSave()
    {
        Debug.Log("upgrading buckets...");
        List<string> fullyExhaustedBucketNames = new List<string>(instance.Buckets.Count);
        foreach(var bucketPair in instance.Buckets)
        {
            if(bucketPair.Value.Order == LootOrdering.First)
            {
                // nuke it
                fullyExhaustedBucketNames.Add(bucketPair.Key);
                Debug.Log("wiping bucket " + bucketPair.Key);
            }
            else
            {
                // just empty it
                bucketPair.Value.Loot = new MatchRewardsCard.Reward[0];
                Debug.Log("resetting bucket " + bucketPair.Key);
            }
        }

        // Removal happens after the loop because changing a Dictionary while enumerating it
        // throws.
        for(int i = 0; i < fullyExhaustedBucketNames.Count; ++i)
        {
            instance.Buckets.Remove(fullyExhaustedBucketNames[i]);
        }
    }

    public bool IsBucketOpen(string bucketName)
    {
        return instance.Buckets.ContainsKey(bucketName);
    }

    public Bucket OpenOrFetchBucket(string bucketName, LootTableCard lootRefill)
    {
        if (string.IsNullOrEmpty(bucketName))
        {
            return null;
        }

        Bucket existingBucket = null;
        // A bucket is (re)filled when it is missing or when no entry has a positive weight. This
        // means a drained bucket is replaced with a fresh copy of lootRefill.
        bool isNewBucket = !instance.Buckets.TryGetValue(bucketName, out existingBucket)
            || RewardCollectionMethods.IsEmpty(existingBucket.Loot);
        if (isNewBucket)
        {
            existingBucket = new Bucket(lootRefill);
            instance.Buckets[bucketName] = existingBucket;
            saveCallback();
        }

        return existingBucket;
    }

    public void ConsumeFromBucket(Bucket openBucket, MatchRewardsCard.Reward consumedReward)
    {
        if (openBucket == null)
        {
            return;
        }

        // A Deck draw removes one copy of the first reward equal to the drawn one. For example,
        // weight 2.4 becomes Round(1.4) = 1, and weight 0 stays at 0. A reward with no match
        // changes nothing.
        if (openBucket.Draw == LootTableCard.DrawType.Deck)
        {
            for (int i = 0; i < openBucket.Loot.Length; ++i)
            {
                MatchRewardsCard.Reward r = openBucket.Loot[i];

                if (r.IsEqual(consumedReward))
                {
                    r.Weight = Mathf.Max(0f, Mathf.Round((float)r.Weight - 1f));
                    break;
                }
            }
        }
        else
        {
            // Any other draw type empties the bucket, so the next open refills it. Consumption
            // does not call saveCallback.
            openBucket.Loot = new MatchRewardsCard.Reward[0];
        }
    }
}
