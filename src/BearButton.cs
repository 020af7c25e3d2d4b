/*
 * Shows one bear definition as a selectable button. A bear is spawned from the board elements
 * under bearContainer, skinned, optionally silhouetted through SilhouetteEnabledPolicy, and given
 * a pooled halo by rarity. Assigning BearDefinition, or a database refresh arriving through
 * BearsUpdated, re-resolves the player's unlocked bear and reapplies the skin and sleeping state.
 * Update polls that unlocked bear every frame and raises BearSleeps or BearAwakes when its
 * sleeping state flips. Clicked turns two clicks within doubleClickThreshold into a selection
 * toggle, which is reported through onToggle.
 */
using System;

using UnityEngine;

using PathologicalGames;

using Holoville.HOTween;

public class BearButton : MonoBehaviour
{
    /// <summary>
    /// Indicates whether the original behaviour of not displaying the halo when this button is highlighted should be used.
    /// </summary>
    public bool isHaloHiddenOnHighlight = true;

    public event Action BearSleeps;

    public event Action BearAwakes;

    /// <summary>
    /// Callback to determine whether to apply a foreground layer to the displayed bear.
    /// </summary>
    public Func<BearDefinition, UnlockedBear, bool> SilhouetteEnabledPolicy;

    /// <summary>
    /// The player-agnostic bear definition.
    /// </summary>
    public BearDefinition BearDefinition
    {
        get { return bearDefinition; }
        // Order matters here: the unlocked bear is cached first, because Skin passes it to
        // SilhouetteEnabledPolicy and IsRecharging reads it.
        set
        {
            bearDefinition = value;
            CacheMetaBear();
            Skin(bearDefinition.Skin);
            UpdateRecharging(IsRecharging());
        }
    }

    /// <summary>
    /// The player-specific levelled wrapper around the bear definition.
    /// </summary>
    public UnlockedBear UnlockedBear
    {
        get { return metaBear; }
    }

    private void OnEnable()
    {
        // This subscription is paired with its removal in OnDisable, so only enabled buttons
        // follow database refreshes.
        AlphaGame.Instance.bearDB.BearsUpdated += OnNewBearDefinitions;
        if (Bear == null) {
            // The bear is spawned once and kept across disable and enable. Clear sets Bear to
            // null, so the next OnEnable spawns a fresh one.
            Bear = AlphaGame.Instance.boardElements.AppearAlphaBear
                    ( 0, 0, 2, 2, bearContainer.transform, false ).gameObject;
            Bear.GetComponent<AlphaBear>().DisableCollider();
            Bear.transform.localPosition = Vector3.zero;
            Bear.transform.localRotation = Quaternion.identity;
            Bear.transform.localScale = Vector3.one;
            Bear.gameObject.name = "grid bear";

            // If a definition is already held, for example after Clear dropped the previous bear,
            // it is reapplied to the newly spawned one.
            if(this.BearDefinition != null) {
                CacheMetaBear();
                Skin(bearDefinition.Skin);
                UpdateRecharging(IsRecharging());
            }
        }
        // Also re-resolves the definition by name, so a button enabled after a refresh picks up
        // the current object.
        OnNewBearDefinitions();
    }

    private void OnNewBearDefinitions()
    {
        if(this.BearDefinition != null) {
            // The name is the key for swapping in the matching definition from the reloaded
            // database. Assigning through the property reapplies the skin, silhouette and halo.
            var currentName = this.BearDefinition.Name;
            var newDef = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(currentName);
            BearDefinition = newDef;
        }
    }

    private void CacheMetaBear()
    {
        // This is null when there is no definition or the player has not unlocked this bear.
        // IsRecharging treats both cases as recharging.
        metaBear = bearDefinition == null ? null : MetaGameService.Instance.FindExistingUnlockedBear(bearDefinition);
    }

    public void Clear()
    {
        // The bear goes back to the board elements and the halo goes back to the pool.
        AlphaGame.Instance.boardElements.ForceDisappear(Bear);
        Bear = null;
        ClearAnyHalo();
    }

    void OnApplicationQuit()
    {
        // Clear is called only while the board elements still count the bear as spawned.
        if(Bear != null && AlphaGame.Instance.boardElements.IsSpawned(Bear)) {
            Clear();
        }
        Bear = null;
    }

    private void OnDisable()
    {
        if(AlphaGame.HasInstance) {
            AlphaGame.Instance.bearDB.BearsUpdated -= OnNewBearDefinitions;
        }
    }

    private void Update()
    {
        if(Bear == null) return;

        // The previous state is read from the recharging indicator's active flag, so that object
        // doubles as the stored sleep state.
        var wasSleeping = recharging != null && recharging.activeSelf;
        var isSleeping = IsRecharging();
        if(wasSleeping != isSleeping) {
            // Example: a sleeping bear wakes, so isSleeping is false and BearAwakes fires once.
            // The indicator is then switched off, so later frames compare equal again.
            var handler = isSleeping ? BearSleeps : BearAwakes;
            if (handler != null) {
                handler();
            }
            UpdateRecharging(isSleeping);
        }
    }

    private void UpdateRecharging(bool isNowRecharging)
    {
        if(recharging != null) {
            // The Animator's sleep flag is driven only when a recharging indicator exists.
            recharging.SetActive(isNowRecharging);
            Bear.GetComponent<Animator>().SetBool("sleep", isNowRecharging);
        }
    }

    public void Jump()
    {
        Bear.GetComponent<AlphaBear>().MergeOut();
    }

    public void Skin(SkinAlphaBear skin)
    {
        Bear.name = "bear grid " + bearDefinition.Name;
        var bearInstance = Bear.GetComponent<AlphaBear>();
        skin.Apply(bearInstance);

        // Without a policy, no silhouette is shown.
        var displaySilhouette = SilhouetteEnabledPolicy != null ?
                SilhouetteEnabledPolicy(this.BearDefinition, this.metaBear) :
                false;
        bearInstance.SetSilhouette(displaySilhouette);

        EnsureAnyHalo();
    }

    private void EnsureAnyHalo()
    {
        // Clearing first keeps at most one halo per button.
        ClearAnyHalo();

        // Epic, Legendary and Rare bears get their matching prefab. Any other rarity, or no
        // definition at all, gets no halo.
        var haloToUse =
          (this.BearDefinition == null) ? null :
          ((this.BearDefinition.Rarity == Rarity.Epic) ? EpicHalo :
           ((this.BearDefinition.Rarity == Rarity.Legendary) ? LegendaryHalo :
            ((this.BearDefinition.Rarity == Rarity.Rare) ? RareHalo : null)));

        if(haloToUse != null) {
            haloInstance = AlphaMenu.Instance.Pool.Spawn(haloToUse.transform, bearContainer.transform);
            // Placed first among the container's children, so it comes ahead of the spawned bear
            // in sibling order.
            haloInstance.SetAsFirstSibling();
            haloInstance.localPosition = Vector3.zero;
            haloInstance.localScale = Vector3.one * 1.1f;
            // Tweens the scale from zero up to the 1.1 set above, linearly over one second, after
            // a 0.1 second delay.
            HOTween.From(haloInstance, 1.0f, "localScale", Vector3.zero, false, EaseType.Linear, 0.1f);
        }
    }

    private void ClearAnyHalo()
    {
        if(haloInstance != null) {
            var pool = AlphaMenu.Instance.Pool;
            // Despawned under the pool's own transform, so it no longer follows this button.
            pool.Despawn(haloInstance, pool.transform);
            haloInstance = null;
        }
    }

    public bool Selected
    {
        get
        {
            return selected;
        }

        set
        {
            // A recharging bear, which includes any bear the player does not own, can never be
            // selected: any true value is turned to false.
            if (IsRecharging()) {
                value = false;
            }

            // Note that toggling us sets the value of selectedCheck to match
            if (selected != value) {
                selected = value;
                // onToggle fires only on a real change, so setting the same value again is silent.
                onToggle.Invoke(selected);
            }

            // Allow buttons without a check image (e.g. for S&AA) to function, too, by doing this. Designers have been warned
            if (selectedCheck != null) selectedCheck.SetActive(selected);
        }
    }

    public void Clicked()
    {
        // Unscaled time keeps double-click timing independent of Time.timeScale.
        var timeSinceLastClick = Time.unscaledTime - lastClickedTime;
        lastClickedTime = Time.unscaledTime;

        // onClicked fires for every click, before any toggle happens.
        onClicked.Invoke();
        // Example with a threshold of 0.3: clicks at 10.0 and 10.2 give a gap of 0.2, so the
        // selection toggles. With the default of -1, no gap qualifies, because the gap never goes
        // below zero.
        if (timeSinceLastClick <= doubleClickThreshold) {
            // Clickable gates only this toggle; onClicked above has already fired.
            if (Clickable) {
                Selected = !Selected;
            }
            // Resetting to -1 means a third quick click measures a large gap, so it does not count
            // as another double-click.
            lastClickedTime = -1;
        }
    }

    public bool Clickable
    {
        get { return clickable; }

        set
        {
            clickable = value;
        }
    }

    public bool IsRecharging()
    {
        // Unowned bears count as recharging, which is what blocks selecting them.
        return metaBear == null || metaBear.IsSleeping();
    }

    private void Awake()
    {
        Selected = false;   // always initialise ourself to be unselected
    }

    private void Destroy()   // crashes if we try to do this in OnDestroy()
    {
        onToggle.RemoveAllListeners();
    }

    public void OnSelected(bool isSelected)
    {
        // With the flag set, the halo is removed while the button is highlighted and restored
        // through EnsureAnyHalo when the highlight ends.
        if (isHaloHiddenOnHighlight) {
            if (isSelected) {
                ClearAnyHalo();
            }
            else {
                EnsureAnyHalo();
            }
        }
    }

    public BooleanEvent onToggle;

    public UnityEngine.Events.UnityEvent onClicked;

    public GameObject bearContainer;  // object to put the spawned bear under

    public GameObject selectedCheck;

    public GameObject recharging;

    #region private members
    private float lastClickedTime;
    private bool selected;
    private BearDefinition bearDefinition;

    // optional
    public GameObject Bear;
    public float doubleClickThreshold = -1f;       // < 0: no double-click, if omitted
    public GameObject EpicHalo;
    public GameObject LegendaryHalo;
    public GameObject RareHalo;
    private Transform haloInstance;
    private UnlockedBear metaBear;
    private bool clickable = true;
    #endregion
}
