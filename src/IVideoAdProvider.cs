using System;

public interface IVideoAdProvider
{
    /// <summary>
    /// Reports, now or later, whether an ad can be shown.
    /// </summary>
    void IsAdAvailable(Action<Availability.Status> availabilityCallback);
    /// <summary>
    /// Shows an ad; onAdReward runs when it was watched through, onAdExit always runs at the end.
    /// </summary>
    void ShowAd(Action onAdReward, Action onAdExit);
    bool IsEmbedded { get; }
}
