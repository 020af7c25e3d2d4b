using UnityEngine;

// useful for tracking unexpected fails and providing messaging for bad users: eg "no ads currently. vid still coming :("
class VisibilityDependsOnAdAvailability : MonoBehaviour
{
    enum Visibility { VisibleIfAdsAvailable, VisibleIfAdsNotAvailable}

    [SerializeField] Visibility adVisibility;
    VideoAdManager adManager;

    /// <summary>
    /// Assumes a VideoAdManager exists when Start runs. The current state is applied at once
    /// instead of waiting for the next change.
    /// </summary>
    void Start()
    {
        adManager = FindObjectOfType<VideoAdManager>();
        adManager.AdAvailabilityChanged += OnAdAvailabilityChanged;
        OnAdAvailabilityChanged(adManager.GetAdAvailability() != VideoAdAvailability.None); // update
    }

    private void OnAdAvailabilityChanged(bool isAvailable)
    {
        bool visibility = (adVisibility == Visibility.VisibleIfAdsAvailable && isAvailable) || 
            (adVisibility == Visibility.VisibleIfAdsNotAvailable && !isAvailable);

        // this could be determined from a provider changed callback, but this is easier than peeking
        if (!PlatformSpecifics.DoesAds())
            visibility = false;

        gameObject.SetActive(visibility);
    }

    void OnDestroy()
    {
        if (adManager != null)
            adManager.AdAvailabilityChanged -= OnAdAvailabilityChanged;
    }
}
