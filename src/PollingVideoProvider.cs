/*
 * Serves providers that learn availability asynchronously. The callback form of IsAdAvailable
 * starts a coroutine that calls the subclass's parameterless IsAdAvailable every frame for up to
 * pollDuration seconds of unscaled time. It reports Available at the first true result, or
 * Unavailable once time runs out.
 */
using System;
using System.Collections;
using UnityEngine;

abstract class PollingVideoProvider : MonoBehaviour, IVideoAdProvider
{
    [SerializeField] float pollDuration;

    public abstract void IsAdAvailable( Action<Availability.Status> availabilityCallback );

    public abstract void ShowAd( Action onAdReward, Action onAdExit );

    protected void StartAvailabilityPoll( Action<Availability.Status> onStatusFound )
    {
        StartCoroutine( PollAvailability( onStatusFound ) );
    }

    IEnumerator PollAvailability( Action<Availability.Status> onStatusFound )
    {
        yield return null; // begin the poll next frame, so Start can finish in subclasses

        var pollEndTime = Time.unscaledTime + pollDuration;
        // With a pollDuration of 0 or less the loop never runs, and Unavailable is reported one
        // frame after the request.
        while( pollEndTime > Time.unscaledTime )
        {
            if( IsAdAvailable() )
            {
                onStatusFound( Availability.Status.Available );
                yield break;
            }

            yield return null;
        }

        onStatusFound( Availability.Status.Unavailable );
    }

    protected abstract bool IsAdAvailable();
    public abstract bool IsEmbedded { get; }
}
