/*
 * Drives a reward-details Animator through trigger and bool parameters and fills two UI labels for
 * a match reward. The animator is cached in Awake, so Announce and the property setters need Awake
 * to have run first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof (Animator))]
internal class RewardDetailsAnimationMediator : MonoBehaviour
{
    public event Action DetailsShown;

    public void Announce()
    {
        this.anim.SetTrigger("on-announce");
    }

    /// <summary>
    /// The property is write-only because the setter only writes the Animator bool, so its value
    /// cannot be read back.
    /// </summary>
    public bool IsDetailsShown {
        set {
            this.anim.SetBool("is-details-shown", value);
        }
    }

    public bool IsShowingHoney {
        set {
            this.anim.SetBool("is-honey-restored", value);
        }
    }

    public bool ShowControls {
        set {
            this.anim.SetBool("show-controls", value);
        }
    }

    public void HideText()
    {
        this.rarityLabel.enabled = false;
    }

    public void ShowText()
    {
        this.rarityLabel.enabled = true;
    }

    public void SetReward(MatchRewardTier rewardTier, MatchRewardsCard.Reward reward)
    {
        // The reward label is cleared first, so only bear rewards leave it non-empty.
        this.rewardLabel.text = string.Empty;
        if (rewardTier == MatchRewardTier.None)
        {
            this.rarityLabel.text = "You found nothing.\nScore higher to find rewards!";
        }
        else if (reward.IsBearReward)
        {
            BearDefinition bearDefinition = SingletonBehaviour<AlphaGame>.Instance.bearDB.FindBearDefinitionNamed(reward.Bear);
            string str = bearDefinition.Rarity == Rarity.None ? string.Empty : " " + bearDefinition.Rarity.ToString().ToUpper();
            // The label's current text is used as the format string, and the rarity is inserted at
            // its placeholder. A rarity X becomes " X" in upper case, while Rarity.None inserts
            // nothing.
            this.rarityLabel.text = string.Format(this.rarityLabel.text, str);
            this.rewardLabel.text = bearDefinition.DisplayName;
        }
        else
        {
            this.rarityLabel.text = string.Empty;
        }
    }

    public void OnDetailsShown()
    {
        // The null check skips the call when nobody has subscribed.
        if (this.DetailsShown != null)
        {
            this.DetailsShown();
        }
    }

    private void Awake()
    {
        this.anim = this.GetComponent<Animator>();
    }

    private Animator anim;

    [SerializeField]
    private Text rarityLabel;

    [SerializeField]
    private Text rewardLabel;
}
