/*
 * Answers ad availability at once from an inspector flag and, when asked to show an ad, waits
 * three seconds before calling the reward callback (skipped while isAborted is set) and then the
 * exit callback.
 */
using UnityEngine;
using System.Collections;
using System;

public class DummyVideoAdProvider : MonoBehaviour, IVideoAdProvider
{
    [SerializeField] private bool isAvailable = true;
    [SerializeField] private bool isAborted = false;

    public void IsAdAvailable( Action<Availability.Status> availabilityCallback )
    {
    	var status = isAvailable ? Availability.Status.Available : Availability.Status.Unavailable;
    	availabilityCallback( status );
    }

    public void ShowAd( Action onAdReward, Action onAdExit )
    {
    	StartCoroutine( SimulateAd( onAdReward, onAdExit ) );
    }

    public bool IsEmbedded
    {
    	get { return false; }
    }

    IEnumerator SimulateAd( Action onAdReward, Action onAdExit )
    {
    	// pause for 3 seconds, pretending to show an ad
    	var adPauseEndTime = Time.unscaledTime + 3f;
    	// Unscaled time keeps the wait running even while Time.timeScale is zero, such as in a
    	// paused game.
    	while( Time.unscaledTime < adPauseEndTime )
    	{
    		yield return null;
    	}

    	if( !isAborted )
    		onAdReward();

    	onAdExit();
    }
}
