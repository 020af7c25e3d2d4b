/*
 * Builds the bear collection screen. Start adds a button for every definition that is visible or
 * already owned. A bear unlocked later gets a button at once, or is queued until OnEnable if the
 * screen is inactive. Clicking or toggling a button makes its bear the CurrentBearDefinition,
 * which fills the description panel, skins a detail bear on the platform (silhouetted if unowned)
 * and moves a glow to the button. Open and Close must be paired: Open pushes Close as the cancel
 * action and subscribes to menu-mode changes, Close removes both, and each runs a fade coroutine
 * on AlphaMenu that switches this object and the mode menu.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;



/// <summary>
/// Provides a screen through which the player can view their roster of bears and examine their stats.
/// </summary>
public class BearCollectionView : MonoBehaviour
{
    /// <summary>
    /// Waits for the fade curtain to finish lowering before changing anything, so the swap between
    /// the mode menu and this screen happens behind the curtain.
    /// </summary>
    IEnumerator WhiteThenSetIsActive(bool isActive)
    {
        var curtainDown = new CancellationToken();
        yield return AlphaMenu.Instance.StartCoroutine(
            AlphaGame.Instance.LowerCurtain(Curtain.Drop.Fade, curtainDown, true)
        );

        curtainDown.Cancel();

        if (!isActive) {
            // Closing drops every grid bear and the current selection. Through the
            // CurrentBearDefinition setter, this also hides the platform bear and the glow.
            bearGrid.ClearButtons();
            CurrentBearDefinition = null;
        }

        // The mode menu is always set to the opposite state of this screen.
        AlphaMenu.Instance.modeMenu.IsVisible = !isActive;
        // When closing, this coroutine ends here, so the anchor refresh below runs only when
        // opening.
        gameObject.SetActive(isActive);
        if (!isActive) yield break;

        // Waits one frame after activation before marking each RotatedAnchor dirty.
        yield return null;
        var allAnchors = GetComponentsInChildren<RotatedAnchor>();
        foreach(var anchor in allAnchors) {
            anchor.SetDirty();
        }
    }

    /// <summary>
    /// Configure this collection view for use (e.g. open it).
    /// </summary>
    public void Open()
    {
        // Reset before activation. IsVisible is still false here, so no platform bear is created.
        CurrentBearDefinition = null;
        bearGrid.UnselectAll();

        AlphaMenu.Instance.StartCoroutine(WhiteThenSetIsActive(true));

        // Each Open must be matched by a Close, which removes this cancel action and the
        // mode-change subscription.
        InputManager.instance.PushCancelAction(Close);
        AlphaGame.CurrentMenuModeChanging += OnModeChange;
    }

    /// <summary>
    /// Close the view, after which it should be destroyed soon.
    /// </summary>
    public void Close()
    {
        // Run on AlphaMenu because this object may still be inactive during the opening fade.
        AlphaMenu.Instance.StartCoroutine(WhiteThenSetIsActive(false));

        InputManager.instance.RemoveCancelAction(Close);
        AlphaGame.CurrentMenuModeChanging -= OnModeChange;
    }

    private void Start()
    {
        var mgs = MetaGameService.Instance;
        var definitions = AlphaGame.Instance.bearDB.AllBearDefs;
        foreach(var def in definitions) {
            // Hidden-until-owned bears get a button only once this player has unlocked them. This
            // is the same rule that BearDatabase.CalculateVisibleBearCount counts by.
            if(!def.IsInvisibleUntilOwned || mgs.FindExistingUnlockedBear(def) != null) {
                AddBearButton(def);
            }
        }
        // Kept for the object's lifetime and removed in OnDestroy, so unlocks are still heard
        // while the screen is inactive.
        MetaGameService.Instance.NewBearUnlocked += OnNewBearUnlocked;
    }

    private void OnEnable()
    {
        AlphaGame.Instance.bearDB.BearsUpdated += OnNewBearDefinitions;

        // ensure we have buttons for all bears unlocked while hidden
        while(pendingBearButtonDefs.Count > 0) {
            // Queued definitions are drained here. One that already has a button, for example
            // because it was queued twice, is skipped.
            var pending = pendingBearButtonDefs.Dequeue();
            if (bearGrid.FindButtonFor(pending) != null) {
                continue;   // button already exists: do nothing
            }
            AddBearButton(pending);
        }
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.A)) {
            // Pressing A forces a canvas layout rebuild.
            Canvas.ForceUpdateCanvases();
        }
    }

    private void OnDisable()
    {
        if (AlphaGame.HasInstance) {
            AlphaGame.Instance.bearDB.BearsUpdated -= OnNewBearDefinitions;
        }
    }

    private void OnDestroy()
    {
        if(MetaGameService.HasInstance) {
            MetaGameService.Instance.NewBearUnlocked -= OnNewBearUnlocked;
        }
    }

    private void OnNewBearUnlocked(UnlockedBear newBear)
    {
        var newDef = newBear.Definition;
        // Duplicates are ignored. An active screen gets the button at once; an inactive one queues
        // it for OnEnable.
        if (bearGrid.FindButtonFor(newDef) != null) {
            return; // a button has already been built for this bear - nothing to do now
        }

        if(gameObject.activeInHierarchy) {
            AddBearButton(newDef);
        }
        else {
            pendingBearButtonDefs.Enqueue(newDef);
        }
    }

    private void OnModeChange(MenuMode oldMode, MenuMode newMode)
    {
        // Any menu-mode change closes the screen.
        Close();
    }

    private void OnNewBearDefinitions()
    {
        if(CurrentBearDefinition != null) {
            var savedName = CurrentBearDefinition.Name;
            // Clearing first gets past the setter's Equals check. The reloaded object then
            // replaces the old one, and the panel and platform bear are rebuilt even when both
            // compare equal.
            CurrentBearDefinition = null;
            CurrentBearDefinition = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(savedName);
        }
    }

    private bool IsVisible
    {
        // True only when the object is active in the hierarchy and this component is enabled.
        get { return gameObject.activeInHierarchy && enabled; }
    }

    [SerializeField]
    private GameObject bearButtonPrefab;

    [SerializeField]
    private BearGridView bearGrid;

    [SerializeField]
    private BearDescription bearDescription;

    [SerializeField]
    private GameObject bearGlowPrefab;

    [SerializeField]
    private GameObject platformBearContainer;

    [SerializeField]
    private Text discoveredLabel;

    /// <summary>
    /// Bear currently being viewed in detail.
    /// </summary>
    private BearDefinition CurrentBearDefinition
    {
        get { return cachedCurrentBearDef; }
        set
        {
            // Assigning a definition equal to the current one does nothing. Assigning null while
            // nothing is held still runs the clearing branch.
            if (cachedCurrentBearDef != null && cachedCurrentBearDef.Equals(value)) return;

            cachedCurrentBearDef = value;
            currentUnlockedBear = (value == null) ? null : MetaGameService.Instance.FindExistingUnlockedBear(value);
            // No unlocked bear means the player does not own it. The detail bear is then drawn as
            // a silhouette, and the description gets the bare definition.
            var isSilhouette = (currentUnlockedBear == null);
            if (cachedCurrentBearDef != null) {
                if(currentUnlockedBear != null) {
                    bearDescription.SetBearDefinition(currentUnlockedBear);
                } else {
                    bearDescription.SetBearDefinition(cachedCurrentBearDef);
                }
                // The platform bear is created or updated only while the screen is visible.
                if (IsVisible) {
                    EnsurePlatformBearPresent();
                    cachedCurrentBearDef.Skin.Apply(platformBear);
                    platformBear.SetSilhouette(isSilhouette);
                    platformBear.MergeOut();  // note: if accessing this directly breaks on a refactor, use a co-routine
                }
            }
            else {
                bearDescription.Clear();

                // The detail bear is returned to the board elements, and the glow is hidden rather
                // than destroyed.
                HidePlatformBear();

                if (bearGlow != null) {
                    bearGlow.SetActive(false);
                }
            }
        }
    }

    private void EnsurePlatformBearPresent()
    {
        // Created on first need and reused for later selections until HidePlatformBear releases
        // it.
        if(this.platformBear == null) {
            this.platformBear = AlphaGame.Instance.boardElements.AppearAlphaBear
                ( 0, 0, 2, 2, platformBearContainer.transform, false );
            platformBear.transform.SetParent(platformBearContainer.transform, true);
            platformBear.transform.localPosition = Vector3.zero;
            platformBear.transform.localRotation = Quaternion.identity;
            platformBear.transform.localScale = Vector3.one;
            platformBear.gameObject.name = "selection detail bear";
        }
    }

    private void HidePlatformBear()
    {
        if (platformBear != null) {
            AlphaGame.Instance.boardElements.ForceDisappear(platformBear.gameObject);
            platformBear = null;
        }
    }

    private void AddBearButton(BearDefinition wrappedBear)
    {
        var newButtonGO = GameObject.Instantiate(bearButtonPrefab);
        newButtonGO.name = "Bear " + wrappedBear.Name;
        newButtonGO.transform.SetParent(bearGrid.transform, true);
        // Each new button goes first among the grid's children, so later additions appear ahead of
        // earlier ones.
        newButtonGO.transform.SetAsFirstSibling();
        newButtonGO.transform.localScale = Vector3.one;
        var buttonInstance = newButtonGO.GetComponent<BearButton>();
        buttonInstance.BearAwakes += OnBearWaking;

        // The policy must be set before BearDefinition, because that setter skins the bear and
        // asks the policy whether to silhouette it.
        buttonInstance.SilhouetteEnabledPolicy = IsUnowned;
        buttonInstance.BearDefinition = wrappedBear;

        Action onInteract = () => {
            // The sound and the highlight swap happen only when a different bear is chosen: the
            // old button gets its halo back and the new one's halo is hidden.
            if(CurrentBearDefinition != wrappedBear) {

                SingletonBehaviour<SoundManager>.Instance.SelectABearPowerup.Play();

                if (CurrentBearDefinition != null) {
                    var oldBear = bearGrid.FindButtonFor(CurrentBearDefinition);
                    oldBear.OnSelected(false);
                }

                buttonInstance.OnSelected(true);
            }

            // Assigned every time; the setter ignores the assignment when it is the same bear.
            CurrentBearDefinition = wrappedBear;

            // ensure we show the glow
            if (bearGlow == null) {
                // One glow is created on first use and moved between buttons afterwards.
                bearGlow = GameObject.Instantiate(bearGlowPrefab);
                bearGlow.transform.SetParent(bearGrid.transform);
                bearGlow.transform.localScale = Vector3.one;
            }

            var glowPos = buttonInstance.transform.position;
            glowPos.z += 80; // NB: assuming camera is -150 and we want to go above (+z) the bear stage (+30, approx)

            bearGlow.transform.position = glowPos;
            bearGlow.SetActive(true);
        };

        // Both clicks and toggles run onInteract, so a double-click runs it more than once. Runs
        // after the first for the same bear skip the sound and only reposition the glow.
        buttonInstance.onClicked.AddListener(() => onInteract());
        buttonInstance.onToggle.AddListener((selected) => onInteract());
        bearGrid.AddButton(buttonInstance);
    }

    private bool IsUnowned(BearDefinition def, UnlockedBear instance)
    {
        // Used as the silhouette policy: any bear without an unlocked instance is silhouetted.
        return instance == null;
    }

    private void OnBearWaking()
    {
        SingletonBehaviour<SoundManager>.Instance.BearWakesUp.Play();
    }

    private UnlockedBear currentUnlockedBear;
    private AlphaBear platformBear;
    private GameObject bearGlow;

    //avoids bashing the database.
    private BearDefinition cachedCurrentBearDef;
    /// <summary>
    /// Holds definitions unlocked while the screen was inactive; OnEnable turns them into buttons.
    /// </summary>
    private Queue<BearDefinition> pendingBearButtonDefs = new Queue<BearDefinition>();
}
