/*
 * Fills and shows a dialog that teases the bears in a treasure event's gold reward. Start clones a
 * bear view from a prefab at each anchor and subscribes to event selection and to the dialog's
 * show and fully-hidden events. When an event is selected, the cover-star bear fills the top slot,
 * and the other bear options in the gold loot table go to legend or rare slots by rarity. Showing
 * spawns the bears and overrides the menu background until hidden. OnNext fades the curtain,
 * removes the bears and advances the dialog.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine.UI;
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(GenericDialog))]
class RewardTeaseMenu : MonoBehaviour
{
    [SerializeField]
    private GameObject bearViewPrefab;
    [SerializeField]
    private Transform topLegendAnchor;
    [SerializeField]
    private Transform[] legendAnchors;
    [SerializeField]
    private Transform[] rareAnchors;

    private RewardBearView topLegend;
    private RewardBearView[] legends;
    private RewardBearView[] rares;
    private AlphaBear bear;

    private CancellationToken whileVisible = new CancellationToken();

    public bool IsTeaseAvailable { get; private set; }

    public void OnNext() {
        StartCoroutine(FadeAndComplete());
    }

    public GenericDialog Dialog { get; private set; }

    private void Start() {
        SingletonBehaviour<AlphaMenu>.Instance.EventSelected += OnSelectedEvent;

        Dialog = GetComponent<GenericDialog>();
        Dialog.Showing += OnShow;
        Dialog.FullyHidden += OnHide;

        topLegend = CreateView(topLegendAnchor);

        legends = new RewardBearView[legendAnchors.Length];
        for (int i = 0; i < legends.Length; i++) {
            legends[i] = CreateView(legendAnchors[i]);
        }

        rares = new RewardBearView[rareAnchors.Length];
        for (int i = 0; i < rares.Length; i++) {
            rares[i] = CreateView(rareAnchors[i]);
        }

        // The template is destroyed only after every view is cloned from it; the clones stay.
        Destroy(bearViewPrefab);
    }

    private RewardBearView CreateView(Transform anchor) {
        GameObject obj = Instantiate<GameObject>(bearViewPrefab);
        obj.name = anchor.gameObject.name + " Bear";
        // Parenting with worldPositionStays false, then zeroing position and scale, centres the
        // view on its anchor at unit size.
        obj.transform.SetParent(anchor, false);
        obj.transform.localPosition = Vector3.zero;
        obj.transform.localScale = Vector3.one;
        RewardBearView view = obj.GetComponent<RewardBearView>();
        return view;
    }

    private void OnApplicationQuit() {
        EnsureHideBear();
    }

    private void OnDisable() {
        EnsureHideBear();
    }

    private void OnDestroy() {
        EnsureHideBear();
        if (SingletonBehaviour<AlphaMenu>.HasInstance) {
            SingletonBehaviour<AlphaMenu>.Instance.EventSelected -= OnSelectedEvent;
        }
        if (Dialog != null) {
            Dialog.Showing -= OnShow;
            Dialog.FullyHidden -= OnHide;
        }
    }

    private void OnSelectedEvent(MatchEventInstance ev, AlphaMatchDefinition matchDef) {
        // Only Treasure-rarity events with the new-meta test off get a tease; a null top BearDef
        // also makes EnsureHideBear skip all views.
        IsTeaseAvailable = (ev.Event.Rarity == Rarity.Treasure) && (!SingletonBehaviour<AlphaGame>.Instance.Tests.IsNewMetaEnabled());

        if (!IsTeaseAvailable) {
            topLegend.BearDef = null;
            return;
        }

        BearDatabase bearDB = SingletonBehaviour<AlphaGame>.Instance.bearDB;

        // Assumes the match has a gold tier; a null card throws at GetLootOnConditions below.
        MatchRewardsCard topCard = MatchRewardsCard.GetRewardForTier(MatchRewardTier.Gold, matchDef.Rewards);
        topLegend.BearDef = bearDB.FindBearDefinitionNamed(ev.Event.BearCoverStar);

        LootTableCard reward = topCard.GetLootOnConditions(null, LootTableCard.PlayerType.Any);
        MatchRewardsCard.Reward[] options = reward.OneOf;

        int legendIndex = 0;
        int rareIndex = 0;
        for (int i = 0; i < options.Length; i++)
        {
            MatchRewardsCard.Reward option = options[i];
            // The cover star already fills the top slot, so options naming it, compared
            // case-insensitively, are skipped.
            if (option.IsBearReward && !string.Equals(ev.Event.BearCoverStar, option.Bear, System.StringComparison.OrdinalIgnoreCase))
            {
                var bearDef = bearDB.FindBearDefinitionNamed(option.Bear);
                // Great and higher go to legend slots, exactly Rare to rare slots, and lower
                // rarities are ignored; one more match than there are anchors in a group indexes
                // past its array and throws.
                if (bearDef.Rarity >= Rarity.Great)
                {
                    legends[legendIndex].BearDef = bearDef;
                    legendIndex++;
                }
                else if (bearDef.Rarity == Rarity.Rare)
                {
                    rares[rareIndex].BearDef = bearDef;
                    rareIndex++;
                }
            }
        }
        DisableExcess(legends, legendIndex);
        DisableExcess(rares, rareIndex);
    }

    /// <summary>
    /// Example: 3 legend views with 1 match clears indices 1 and 2, which also deactivates them
    /// through the BearDef setter.
    /// </summary>
    private void DisableExcess(RewardBearView[] views, int excessFrom) {
        for (int i = excessFrom; i < views.Length; i++)
            views[i].BearDef = null;
    }

    private void OnShow() {
        SingletonBehaviour<SoundManager>.Instance.RewardTease.Play();

        // Cancelling any token left from an earlier showing ends its background override before
        // the token is reused.
        whileVisible.EnsureCancelled();
        whileVisible.Reset();
        // The override lasts until whileVisible is cancelled in OnHide.
        SingletonBehaviour<AlphaGame>.Instance.menuBg.RequestOverrideBG(null, whileVisible);

        topLegend.OnShow();
        for (int i = 0; i < legends.Length; i++) {
            legends[i].OnShow();
        }
        for (int i = 0; i < rares.Length; i++) {
            rares[i].OnShow();
        }
    }

    private void OnHide() {
        EnsureHideBear();
        whileVisible.Cancel();
    }

    private void EnsureHideBear() {
        // OnHide on a view without a spawned bear does nothing, so repeated calls from OnHide,
        // OnDisable, OnDestroy and OnApplicationQuit have no further effect.
        if (topLegend.BearDef == null) return;

        topLegend.OnHide();
        for (int i = 0; i < legends.Length; i++) {
            legends[i].OnHide();
        }
        for (int i = 0; i < rares.Length; i++) {
            rares[i].OnHide();
        }
    }

    private IEnumerator FadeAndComplete()
    {
        yield return new WaitForSeconds(0.2f);
        var curtainToken = new CancellationToken();
        // The bears are removed and the dialog advanced while the fade covers the screen; the
        // curtain token is cancelled one frame after Next.
        yield return StartCoroutine(SingletonBehaviour<AlphaGame>.Instance.LowerCurtain(Curtain.Drop.Fade, curtainToken, true));
        EnsureHideBear();
        Dialog.Next();
        yield return null;
        curtainToken.Cancel();
    }
}
