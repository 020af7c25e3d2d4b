/*
 * Presents a challenger reward when the game reports that one was claimed. The claim handler
 * caches the tier and reward and asks the parent submenu controller to transition to this menu.
 * When the menu appears, the cached values go to the egg reward screen and the presentation
 * starts. Leaving goes back to the main menu if a match still exists, and otherwise steps back
 * through the parent.
 */
using UnityEngine;

[RequireComponent(typeof(AGenericMenu))]
class CompetitiveChallengerRewardView : MonoBehaviour
{
    [SerializeField] CompetitiveModeSubmenuController parent;
    [SerializeField] EggRewardScreen rewarder;
    
    /// <summary>
    /// These hold the values between the claim and the menu appearing; the tier is reset to Unknown
    /// once it has been presented.
    /// </summary>
    MatchRewardsCard.Reward cachedReward;
    MatchRewardTier cachedTier = MatchRewardTier.Unknown;
    
    public AGenericMenu Menu { get; private set; }
    
    void Awake()
    {
        Menu = GetComponent<AGenericMenu>();
        Menu.Appeared += OnAppear;
        // The object starts inactive, but the claim subscription below is still made, so a later
        // claim can bring this menu up.
        gameObject.SetActive(false);
        
        AlphaGame.Instance.ClaimedChallengerReward += OnRewardClaimed;
    }
    
    void OnAppear()
    {
        rewarder.InitPresentation(cachedTier, cachedReward);
        rewarder.StartPresentation();
        
        // Invalidate this because we're using it.
        cachedTier = MatchRewardTier.Unknown;
    }
    
    void OnDestroy()
    {
        if (Menu != null) {
            Menu.Appeared -= OnAppear;
        }
        
        // On teardown the game singleton may already be gone, so only unsubscribe while it exists.
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            AlphaGame.Instance.ClaimedChallengerReward -= OnRewardClaimed;
        }
    }
    
    public void SetReward(MatchRewardTier rewardTier,
                          MatchRewardsCard.Reward reward)
    {
        cachedTier = rewardTier;
        cachedReward = reward;
    }
    
    public void TransitionBack()
    {
        // If a match is still running, we got here from within a match,
        // so quit back to the menu instead of just stepping back.
        if (SingletonBehaviour<AlphaMatch>.HasInstance) {
            AlphaGame.Instance.QuitToMenu(AlphaGame.QuitFlag.FORCE_ALL_REFRESH);
        }
        else {
            parent.TransitionBack();
        }
    }
    
    void OnRewardClaimed(string challengeID,
                         int beatenResponderCount, int responderCount,
                         MatchRewardsCard.Reward reward,
                         MatchRewardTier tier)
    {
        // Cache first, so OnAppear finds the values when the transition shows the menu.
        SetReward(tier, reward);
        parent.TransitionTo(Menu);
    }
}
