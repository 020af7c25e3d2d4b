/*
 * Drives JavaScript ad functions in the page hosting the web build through
 * Application.ExternalCall, on top of the polling base class. Start gives the page this
 * GameObject's scene path as the target for its events and requests campaigns. The lowercase
 * on-methods below take those events: they set the ad count the poll reads and fire the stored
 * reward callback. As with the Heyzap provider, the exit callback is delivered by Update one
 * second after an offer closes.
 */
using System;
using VeldeNia.Common;
using UnityEngine;

class SupersonicAdProvider : PollingVideoProvider
{
	[SerializeField] string applicationKey;
	[SerializeField] bool demoCampaigns;

    public override void IsAdAvailable( Action<Availability.Status> availabilityCallback )
    {
        StartAvailabilityPoll( availabilityCallback );
    }

    public override void ShowAd( Action onAdReward, Action onAdExit )
    {
        adRewarded = onAdReward;
        adExited = onAdExit;

        Application.ExternalCall( "ssa_engage", string.Empty );
    }

    Action adRewarded = null;
    Action adExited = null;

    int availableAds = 0;
    float endTimestamp = -1f;

    protected override bool IsAdAvailable()
    {
        return availableAds > 0;
    }

    public override bool IsEmbedded
    {
        get { return false; }
    }

    void Start()
    {
    	demoCampaigns = false;
        Application.ExternalCall( "ssa_setEventsTarget", gameObject.GetScenePath() );
        fetchCampaigns();
    }

    void fetchCampaigns()
    {
        Debug.Log( "Calling ssa_requestCampaigns" );
        Application.ExternalCall( "ssa_requestCampaigns", applicationKey, demoCampaigns );
    }

    void onOffersReady( int count )
    {
        // Any positive count makes the next poll check report Available, and onOffersDone resets
        // the count to zero.
        availableAds = count;
    }

    void onOffersDone()
    {
        availableAds = 0;
    }

    void onOfferClose()
    {
        endTimestamp = Time.unscaledTime + 1f; // keep blocking for 1 seconds

        // start checking to see if they have another ad for us after finish text has gone away
        fetchCampaigns();
    }

    void onOfferCompleted()
    {
        if( adRewarded != null )
        {
            adRewarded();
            adRewarded = null;
        }
    }

    void Update()
    {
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
