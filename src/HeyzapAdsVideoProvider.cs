/*
 * Connects the Heyzap incentivized video SDK to the polling base class. Awake starts the SDK,
 * registers OnAdEvent as the display listener and fetches a first ad. The listener's state strings
 * set isAvailable, which the base poll reads each frame. ShowAd stores the reward and exit
 * callbacks. The reward fires on a completed result, while the exit is deferred through
 * endTimestamp and delivered by Update one second after the ad hides or fails.
 */
using System;
using Heyzap;
using UnityEngine;

class HeyzapAdsVideoProvider : PollingVideoProvider
{
	[SerializeField] string publisherID;

	public override void IsAdAvailable( Action<Availability.Status> availabilityCallback )
    {
        StartAvailabilityPoll( availabilityCallback );
    }

    public override void ShowAd( Action onAdReward, Action onAdExit )
    {
        adRewarded = onAdReward;
        adExited = onAdExit;

        HZIncentivizedAd.Show();
    }

    Action adRewarded = null;
    Action adExited = null;

    bool isAvailable = false;
    float endTimestamp = -1f;

    protected override bool IsAdAvailable()
    {
        return isAvailable;
    }

    public override bool IsEmbedded
    {
        get { return false; }
    }

    void Awake()
    {
        HeyzapAds.Start( publisherID, HeyzapAds.FLAG_NO_OPTIONS );
        HZIncentivizedAd.SetDisplayListener( OnAdEvent );
        HZIncentivizedAd.Fetch();
    }

    void OnAdEvent( string adState, string adTag )
    {
        Debug.Log("hayzap callback " + adState + "|" + adTag);

        if( adState == "available" )
        {
            isAvailable = true;
        }
        else if( adState == "fetched_failed" )
        {
            isAvailable = false;
        }
        else if(adState == "incentivized_result_complete")
        {
            if( adRewarded != null )
            {
                adRewarded();
                adRewarded = null;
            }
        }
        else if( adState == "hide" || adState == "failed" )
        {
            endTimestamp = Time.unscaledTime + 1f; // keep blocking for 1 seconds

            // start checking to see if they have another ad for us after finish text has gone away
            HZIncentivizedAd.Fetch();
        }
    }

    void Update()
    {
        // An endTimestamp of -1 means no exit is pending. Each stored callback is cleared after it
        // runs, so it fires at most once per ShowAd.
        var shouldExit = endTimestamp >= 0f && Time.unscaledTime > endTimestamp;
        if( shouldExit )
        {
            if( adExited != null )
            {
                adExited();
                adExited = null;
            }

            endTimestamp = -1f;
        }
    }
}
