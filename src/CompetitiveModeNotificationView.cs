using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Makes its relative image object reflect the presence of a reward notification based 
/// off of competitive mode data.
/// </summary>
[RequireComponent(typeof(Image))]
class CompetitiveModeNotificationView : MonoBehaviour
{
    /// <summary>
    /// The image to activate when we receive positive competitive mode data
    /// that indicates the user has an unseen reward.
    /// </summary>
    Image notificationIcon;

    /// <summary>
    /// Grabs our relative image component.
    /// </summary>
    void Awake()
    {
        // RequireComponent makes sure an Image is present on this object.
        notificationIcon = GetComponent<Image>();
    }

    void OnEnable()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.competModeCache.ModeDataUpdated +=
                OnNewCompetitiveModeData;
            // Applies the current cached state at once instead of waiting for the next server
            // response. A null challenge hides the icon.
            OnNewCompetitiveModeData(SingletonBehaviour<AlphaGame>.Instance.competModeCache.ActiveChallenge);
        }
        else
        {
            // Without a game instance there is no data source, so the badge stays hidden.
            notificationIcon.enabled = false;
        }
    }

    void OnDisable()
    {
        if (AlphaGame.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.competModeCache.ModeDataUpdated -=
                OnNewCompetitiveModeData;
        }
    }

    private void OnNewCompetitiveModeData(AlphaClient.CompetitiveModeData newData)
    {
        notificationIcon.enabled = newData != null && newData.IsRewardAvailable;
    }
}
