/*
 * Runs a bear-selection screen. It makes one grid button for each unlocked bear that can be played
 * in the current menu mode. It tracks which bears the player toggles on against a cap that grows
 * with each selected bear's extra powerups, and it shows the highlighted bear on a platform with
 * its description and nap cooldown. OnShow resets the state and rebuilds the buttons only when the
 * mode has changed; OnEnable adds queued new bears and runs Reset, which may start a spotlight
 * tutorial. SetFinished lets the player leave only with a valid selection and a startable event,
 * and CommitSelections then puts the chosen bears to sleep unless the screen was canceled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Collections;
using Holoville.HOTween;
using VeldeNia.Common;

[RequireComponent(typeof(Animator))]
public class BearSelection : MonoBehaviour {
	/// <summary>
	/// Starts at the value passed to OnShow, then rises and falls by each toggled bear's
	/// GetExtraPowerups at its current level.
	/// </summary>
	public int maxSelectedBearCount;

	public BearDescription bearDescription;
	public CanvasGroup lowerChrome;

	public GameObject platformBearContainer;
	public GameObject uICurrencyStoreLabelButton;
	public GameObject eventDetailsButton;
	public GameObject exitButton;
	public SetAlphaChildren spotlightBear;
	public RectTransform spotlightOrigin;
	public GameObject spotlightBearHand;

	public GameObject bearButtonPrefab;
	public Text cooldownText;
	public BearGridView bearGrid;
	public GameObject glow;

	public Text tutorialLabel;
	public BearButtonEvent bearHighlightChanged;
	public BearDefListCountEvent bearSelectionChanged;
	private BearButton lastButtonAdded;
	private Animator anim;

	private UnlockedBear currentUnlockedBear;
	/// <summary>
	/// Holds first copies of bears unlocked while the screen is hidden; OnEnable drains it and adds
	/// buttons for those playable in the current mode.
	/// </summary>
	private Queue<BearDefinition> pendingNewBearButtons = new Queue<BearDefinition>();

	/// <summary>
	/// Captured in Awake so the glow's grow-in tween always returns to the authored scale.
	/// </summary>
	private Vector3 glowDefaultScale;
	private MenuMode lastMode;
	/// <summary>
	/// True from the start of WaitForBearSelect until the spotlight finishes fading out; while set,
	/// Update skips auto-highlighting and moves the spotlight onto lastButtonAdded.
	/// </summary>
	private bool isTutorialActive = false;

	private Affinity? eventWeakAffinity = null;
	private Rarity[] rarityRestrictions = null;

	void Awake() {
		glowDefaultScale = glow.transform.localScale;
	}
	
	void Start() {
		anim = GetComponent<Animator>();
		MetaGameService.Instance.NewBearUnlocked += OnNewBearUnlocked;
	}

	/// <summary>
	/// Each new button becomes the grid's first child, so the most recent bear appears first, and
	/// it is remembered as lastButtonAdded for the tutorial spotlight.
	/// </summary>
	private void AddBearButton(BearDefinition wrappedBear) {
		var buttonGO = (GameObject) Instantiate(bearButtonPrefab);
		buttonGO.name = "Bear " + wrappedBear.Name;
		buttonGO.transform.SetParent(bearGrid.transform, true);
		buttonGO.transform.SetAsFirstSibling();
		buttonGO.transform.localScale = Vector3.one;

		var buttonInstance = buttonGO.GetComponent<BearButton>();
		buttonInstance.BearSleeps += OnBearSleeping;
		buttonInstance.BearAwakes += OnBearWaking;

		// Lets each button ask this screen whether its bear's rarity is restricted for the current
		// event.
		buttonInstance.SilhouetteEnabledPolicy = IsRestrictedSelection;

		buttonInstance.BearDefinition = wrappedBear;
		
		// Clicking and toggling both move the highlight to this bear.
		UnityAction onInteract = () => {
			MoveHighlightTo(buttonInstance, wrappedBear);
			var targetPosition = buttonInstance.transform.position;
			targetPosition.z += 80;
		};

		buttonInstance.onClicked.AddListener(onInteract);
		// Selecting adds the bear once and raises the cap; deselecting lowers the cap and trims
		// any surplus. Example: a cap of 2 plus a bear worth +2 gives 4 with bears A to D
		// selected; deselecting A leaves 3 bears against a cap of 2, so UnselectAtMost(1) runs.
		buttonInstance.onToggle.AddListener(delegate(bool selected) {
			onInteract.Invoke();

			var bearLevel = MetaGameService.Instance.GetBearLevel(wrappedBear);
			if (selected) {
				if (!cachedSelectedBears.Contains(wrappedBear)) {
					cachedSelectedBears.Add(wrappedBear);
				}
				maxSelectedBearCount += wrappedBear.GetExtraPowerups(bearLevel);

				SingletonBehaviour<SoundManager>.Instance.SelectABearPowerup.Play();
			} else {
				cachedSelectedBears.Remove(wrappedBear);
				maxSelectedBearCount -= wrappedBear.GetExtraPowerups(bearLevel);

				var shouldUnselectCount = Mathf.Max(0, cachedSelectedBears.Count - maxSelectedBearCount);
				bearGrid.UnselectAtMost(shouldUnselectCount);

				SingletonBehaviour<SoundManager>.Instance.DeselectABearPowerup.Play();
			}

			// Listeners receive the live selection list and the current cap.
			bearGrid.SetIsAnyMoreBearsSelectable(cachedSelectedBears.Count < maxSelectedBearCount);
			bearSelectionChanged.Invoke(cachedSelectedBears, maxSelectedBearCount);
		});
 
		bearGrid.AddButton(buttonInstance);
		lastButtonAdded = buttonInstance;
	}

	public bool IsRestrictedSelection(BearButton button) {
		return IsRestrictedSelection(button.BearDefinition, button.UnlockedBear);
	}

	/// <summary>
	/// Only rarity is checked; a null restriction array means nothing is restricted.
	/// </summary>
	private bool IsRestrictedSelection(BearDefinition def, UnlockedBear unlock) {
		if (rarityRestrictions != null && System.Array.IndexOf(this.rarityRestrictions, def.Rarity) != -1)
			return true;

		return false;
	}

	/// <summary>
	/// Deselects every selected bear that is now sleeping. Decrementing i re-checks the same index,
	/// because the deselect is expected to drop the bear from the list through the toggle handler
	/// and shift later entries down.
	/// </summary>
	private void OnBearSleeping() {
		for (var i = 0; i < SelectedBears.Count; i++) {
			var def = SelectedBears[i];
			if (def == null) {
				continue;
			}

			UnlockedBear unlockedBear = MetaGameService.Instance.FindExistingUnlockedBear(def);
			if (unlockedBear.IsSleeping()) {
				BearButton buttonOfSleepingBear = bearGrid.FindButtonFor(def);
				buttonOfSleepingBear.Selected = false;
				i--;
			}
		}
	}

	private void OnBearWaking() {
		SoundManager.Instance.BearWakesUp.Play();
	}

	private bool IsVisible {
		get {
			return gameObject.activeInHierarchy && enabled;
		}
	}

	private BearDefinition currentBearDefinition;
	/// <summary>
	/// Assigning the current value again does nothing. A non-null value refreshes the description
	/// and cooldown label and, while the screen is visible, skins the platform bear. Null clears
	/// the description and removes the platform bear. Either way, listeners get the highlighted
	/// button, or null.
	/// </summary>
	private BearDefinition CurrentBearDefinition {
		get {
			return currentBearDefinition;
		}
		set {
			if (currentBearDefinition != null && currentBearDefinition.Equals(value)) {
				return;
			}

			var wasGlowActive = glow.activeSelf;
			glow.SetActive(value != null);
			// The glow grows in from zero only when it goes from off to on, not when the highlight
			// moves between bears.
			if (glow.activeSelf && !wasGlowActive) {
				glow.transform.localScale = glowDefaultScale;
				HOTween.From(glow.transform, 1, "localScale", Vector3.zero, false, EaseType.Linear, 0.1f);
			}

			currentBearDefinition = value;
			currentUnlockedBear = value == null ? null : MetaGameService.Instance.FindExistingUnlockedBear(value);
			if (currentBearDefinition != null) {
				UpdateMainDescription();

				if (IsVisible) {
					EnsurePlatformBearPresent();
					currentBearDefinition.Skin.Apply(Bear);
					Bear.MergeOut();
				}

				SetAwakeCooldownLabel();
			} else {
				bearDescription.Clear();
				HidePlatformBear();
			}

			var buttonOfTapped = value == null ? null : bearGrid.FindButtonFor(value);
			bearHighlightChanged.Invoke(buttonOfTapped);
		}
	}

	/// <summary>
	/// Needs currentUnlockedBear to be set, so it is called only after a non-null definition has
	/// been resolved.
	/// </summary>
	private void SetAwakeCooldownLabel() {
		var cooldown = currentUnlockedBear.GetRechargeTime();
		var cooldownString = cooldown.SecondsToTimeString(TimeExtensions.MaxTimeStringDetail.Default);
		cooldownText.text = string.Format("{0} nap after use", cooldownString);
	}

	/// <summary>
	/// Moves the visual selection and the BearAwakes subscription from the old button to the new
	/// one, so only the highlighted bear's waking refreshes the cooldown label.
	/// </summary>
	private void MoveHighlightTo(BearButton button, BearDefinition def) {
		if (CurrentBearDefinition != def) {
			if (CurrentBearDefinition != null) {
				var other = bearGrid.FindButtonFor(CurrentBearDefinition);
				other.OnSelected(false);
				other.BearAwakes -= OnSelectedBearWakes;
			}

			button.OnSelected(true);
			button.BearAwakes += OnSelectedBearWakes;
		}
		CurrentBearDefinition = def;
	}

	private void OnSelectedBearWakes() {
		SetAwakeCooldownLabel();
	}

	/// <summary>
	/// Uses the strong-against text when the bear's affinity is the one that GetStrongerAffinity
	/// returns for the event's weak affinity.
	/// </summary>
	private void UpdateMainDescription() {
		var isStrongAgainstEventWeakness = 
			this.eventWeakAffinity.HasValue &&
			AffinityUtils.GetStrongerAffinity(this.eventWeakAffinity.Value) == currentBearDefinition.Affinity;
		if (isStrongAgainstEventWeakness) {
			bearDescription.SetStrongBearDefinitionAgainstAffinity(currentUnlockedBear, this.eventWeakAffinity.Value);
		} else {
			bearDescription.SetBearDefinition(currentUnlockedBear);
		}
	}

	/// <summary>
	/// Until SetFinished succeeds, a default bear is clicked whenever nothing is highlighted and no
	/// tutorial runs. A sleeping bear shows a live "Napping for" countdown; an awake one keeps the
	/// recharge text set by SetAwakeCooldownLabel.
	/// </summary>
	private void Update() {
		if (!this.finished) {
			if (!isTutorialActive && CurrentBearDefinition == null) {
				var anyBear = FindFirstBear();
				if (anyBear != null) {
					var defaultBearButton = bearGrid.FindButtonFor(anyBear.Definition);
					defaultBearButton.Clicked();
				}
			}

			if (CurrentBearDefinition != null && currentUnlockedBear.IsSleeping()) {
				Bear.GetComponent<Animator>().SetBool("sleep", true);

				long left = currentUnlockedBear.GetRechargeTimeLeft();
				cooldownText.text = "Napping for " + left.SecondsToTimeString(TimeExtensions.MaxTimeStringDetail.Default);
				cooldownText.gameObject.SetActive(true);
			} else {
				cooldownText.gameObject.SetActive(CurrentBearDefinition != null);
				if (CurrentBearDefinition != null) {
					Bear.GetComponent<Animator>().SetBool("sleep", false);
				}
			}
		}

		if (isTutorialActive) {
			var tutorialBearRect = lastButtonAdded.GetComponent<RectTransform>();
			// The button's world position is converted into the spotlight parent's space every
			// frame, so the spotlight follows the grid if it moves.
			spotlightOrigin.anchoredPosition = spotlightOrigin.parent.InverseTransformPoint(tutorialBearRect.position);
		}
	}

	/// <summary>
	/// An empty selection is refused only while some playable bear is awake; if all are napping,
	/// the player may proceed with none. Offline access opens the reconnect flow, and other
	/// failures show a popup whose OK retries. Only success sets finished.
	/// </summary>
	public void SetFinished() {
		if (cachedSelectedBears.Count == 0 && IsAnyAwakeBearsAvailable()) {
			var toast = new PopUpDialogRequest(
					"no bear selected", 
					"Select at least one bear to take into the event!", PopUpPriority.Info);
			toast.WithNoLabel("CLOSE", PopUpIcon.Cross)
				 .WithModifiers(PopUpDialog.Modifiers.ShowBear)
				 .Commit();
		}
        else {

            var accessResult = AlphaGame.Instance.CanStartEvent();
            if (accessResult != AlphaGame.AccessAbility.Success) {
                if (accessResult == AlphaGame.AccessAbility.NotOnline) {
                    AlphaGame.Instance.antiTimeScumming.ForceReconnectDialog();
                    AlphaMenu.Instance.InvokeBlockedWhileOffline("bear_select");
                }
                else {
                    var message = AlphaGame.GetCantAccessMessage(accessResult, "start an event");
                    var popUpFromCodeMessage = "nointernet-nostart-select";
                    var popUpFromCodeRequest = new PopUpDialogRequest(popUpFromCodeMessage, message, PopUpPriority.Info);
                    popUpFromCodeRequest.WithYesLabel("OK", PopUpIcon.Check)
                                        .WithCallback(AlphaGame.Instance.internet.RequestRetry)
                                        .Commit();
                }
            }
            else {
                this.finished = true;
            }
        }
	}

	/// <summary>
	/// Checks the unlocked bears for one that is playable in the current mode and not sleeping.
	/// </summary>
	private bool IsAnyAwakeBearsAvailable() {
		var currentMode = AlphaGame.CurrentMenuMode;
		var bears = MetaGameService.Instance.UnlockedBears;
		for (var i = 0; i < bears.Count; i++) {
			var bear = bears[i];
			if (bear.Definition.IsPlayableIn(currentMode) && !bear.IsSleeping()) {
				return true;
			}
		}

		return false;
	}

	public void SetCanceled() {
		this.canceled = true;
	}

	/// <summary>
	/// Puts every selected bear to sleep unless SetCanceled has been called since the last OnShow.
	/// </summary>
	public void CommitSelections() {
		if (!this.canceled) {
			foreach (var selected in SelectedBears) {
				MetaGameService.Instance.PutBearToSleep(selected);
			}
		}
	}

	/// <summary>
	/// Clearing the highlight also removes the platform bear; it is skipped when no platform bear
	/// exists. The canvas group then stops taking input.
	/// </summary>
	public void OnClose() {
		bearGrid.ClearButtons();
		glow.SetActive(false);
		if (this.Bear != null) {
			this.CurrentBearDefinition = null;
		}

		var cg = GetComponent<CanvasGroup>();
		if (cg != null) {
			cg.interactable = false;
			cg.blocksRaycasts = false;
		}
	}

	/// <summary>
	/// Resets the flags and event rules on every show. Buttons are rebuilt only when the menu mode
	/// differs from the mode used for the last rebuild.
	/// </summary>
	public void OnShow(int maxSelectedBearsForEvent, Affinity? newEventWeakAffinity, Rarity[] restrictedRarities) {
		this.finished = false;
		this.canceled = false;

		this.CurrentBearDefinition = null;
		this.eventWeakAffinity = newEventWeakAffinity;
		this.rarityRestrictions = restrictedRarities;

		var currentMode = AlphaGame.CurrentMenuMode;
		if (currentMode != lastMode) {
			bearGrid.RemoveAllButtons();
			lastButtonAdded = null;

			var bears = MetaGameService.Instance.UnlockedBears;
			foreach (var bear in bears) {
				var def = bear.Definition;
				if (def.IsPlayableIn(currentMode)) {
					AddBearButton(def);
				}
			}
			this.CurrentBearDefinition = null;
			lastMode = currentMode;
		}

		var cg = GetComponent<CanvasGroup>();
		if (cg != null) {
			cg.interactable = true;
			cg.blocksRaycasts = true;
		}

		// The cap is reset to the event's base value after any rebuild, and listeners are told.
		maxSelectedBearCount = maxSelectedBearsForEvent;
		bearSelectionChanged.Invoke(cachedSelectedBears, maxSelectedBearCount);
	}

	/// <summary>
	/// In Competitive mode this returns the first playable bear in list order. Otherwise it returns
	/// the playable bear with the highest multiplier against the event's weak affinity. Because of
	/// the strict comparison, ties keep the earlier bear, and if no score is above 0 it returns
	/// null.
	/// </summary>
	private UnlockedBear FindFirstBear() {
		var unlockedBears = MetaGameService.Instance.UnlockedBears;

		if (lastMode == MenuMode.Competitive) {
			for (var i = 0; i < unlockedBears.Count; i++) {
				var unlockedBear = unlockedBears[i];
				if (unlockedBear.Definition.IsPlayableIn(lastMode)) {
					return unlockedBear;
				}
			}
			return null;
		}

		//looking for the best bear for the weakness of the current event!
		float curBestScore = 0.0f;
		UnlockedBear bestBear = null;
		for (var i = 0; i < unlockedBears.Count; i++) {
			var unlockedBear = unlockedBears[i];
			if (!unlockedBear.Definition.IsPlayableIn(lastMode))
				continue;

			var candidateScore = unlockedBear.GetFinalScoreMultiplierAgainstAffinity(this.eventWeakAffinity);
			if (candidateScore > curBestScore) {
				curBestScore = candidateScore;
				bestBear = unlockedBear;
			}
		}
		return bestBear;
	}

	private void Reset() {
		bearGrid.UnselectAll();
		cachedSelectedBears.Clear();
		this.CurrentBearDefinition = null;

		// The tutorial is skipped once its mode-specific flag has been recorded by
		// WaitForBearSelect.
		var shouldSkipTutorial = AlphaGame.CurrentMenuMode == MenuMode.Competitive ?
			MetaGameService.Instance.IsTutorialShownCompetitiveBearSelect :  MetaGameService.Instance.SelectedFistBear();

		if (!shouldSkipTutorial) {

			if (AlphaGame.CurrentMenuMode == MenuMode.Competitive) {
				tutorialLabel.text = "Verses Mode has its special own bears. Challenge your friends to unlock them!";
			} else {
				tutorialLabel.text = "Whoa, spiffy new bear you got there. Select bears to give you added boosts!";
			}

			// The spotlight fades in after 0.5s, the pointing hand appears after 2.5s, and the top
			// buttons and lower chrome stay hidden until a bear is chosen.
			Utils.Delay(() => {
				AlphaMenu.Instance.notificationBear.GetComponent<NotificationBear>().ShowBear(false);
			}, 0.5f);
			uICurrencyStoreLabelButton.SetActive(false);
			eventDetailsButton.SetActive(false);
			exitButton.SetActive(false);

			spotlightBear.gameObject.SetActive(true);
			spotlightBear.alpha = 0;
			HOTween.To(spotlightBear, 0.5f, "alpha", 1f, false, EaseType.EaseOutQuad, 0.5f);

			lowerChrome.alpha = 0;

			Utils.Delay(() => {
				spotlightBearHand.SetActive(true);
			}, 2.5f);

			// StartCoroutine needs an active object, so the wait is started only when the object
			// is active.
			if (gameObject.activeSelf) {
				StartCoroutine(WaitForBearSelect());
			}
		} else {
			AlphaMenu.Instance.notificationBear.GetComponent<NotificationBear>().HideBear(true);
		}
	}

	/// <summary>
	/// Polls once a frame until a bear is highlighted; the player must tap one, because Update does
	/// not auto-highlight during the tutorial. It then records that the tutorial was seen and fades
	/// the hidden UI back in. isTutorialActive clears only when the spotlight's fade-out completes.
	/// </summary>
	private IEnumerator WaitForBearSelect() {
		isTutorialActive = true;
		while (CurrentBearDefinition == null) {
			yield return null;
		}

		if (AlphaGame.CurrentMenuMode == MenuMode.Competitive) {
			MetaGameService.Instance.MarkIsTutorialShownCompetitiveBearSelect();
		} else {
			MetaGameService.Instance.SetSelectedFirstBear();
		}

		AlphaMenu.Instance.notificationBear.GetComponent<NotificationBear>().HideBear(false);

		HOTween.To(lowerChrome, 0.5f, "alpha", 1f);

		uICurrencyStoreLabelButton.SetActive(true);
		HOTween.From(uICurrencyStoreLabelButton.GetComponent<SetAlphaChildren>(), 0.5f, "alpha", 0f);
		eventDetailsButton.SetActive(true);
		HOTween.From(eventDetailsButton.GetComponent<SetAlphaChildren>(), 0.5f, "alpha", 0f);
		exitButton.SetActive(true);
		HOTween.From(exitButton.GetComponent<SetAlphaChildren>(), 0.5f, "alpha", 0f);

		HOTween.To(spotlightBear, 0.5f, new TweenParms()
			.Prop("alpha", 0f)
			.OnComplete(delegate (){
				spotlightBear.gameObject.SetActive(false);
				isTutorialActive = false;
			}));
	}

	private List<BearDefinition> cachedSelectedBears = new List<BearDefinition>();
	/// <summary>
	/// Returns the live list, not a copy.
	/// </summary>
	public IList<BearDefinition> SelectedBears {
		get {
			return cachedSelectedBears;
		}
	}

	/// <summary>
	/// Sums each selected bear's multiplier against the event's weak affinity; for example, 1.5 and
	/// 1.2 give 2.7, and an empty selection gives 0.
	/// </summary>
	public float CalculateSelectedFinalScoreMultiplier() {
		var scoreMult = 0.0f;
		for (int i = 0, count = cachedSelectedBears.Count; i < count; i++) {
			var bearDef = cachedSelectedBears[i];
			var unlocked = MetaGameService.Instance.FindExistingUnlockedBear(bearDef);
			var bearScoreMult = unlocked.GetFinalScoreMultiplierAgainstAffinity(eventWeakAffinity);
			scoreMult += bearScoreMult;
		}
		return scoreMult;
	}

	public void UpdateBearTypeCount() {
		if (CurrentBearDefinition != null) {
			UpdateMainDescription();
		}
	}

	/// <summary>
	/// A Count of 1 marks the first copy of a bear. While hidden, only first copies are queued.
	/// While visible and playable, a first copy gets a new button and a duplicate makes its button
	/// jump. Either way the bear is highlighted, which creates the platform bear that Hatch then
	/// uses.
	/// </summary>
	private void OnNewBearUnlocked(UnlockedBear newBear) {
		bool firstOfKind = newBear.Count == 1;
		var def = newBear.Definition;

		if (!IsVisible) {
			if (firstOfKind) {
				pendingNewBearButtons.Enqueue(def);
			}
		} else if (def.IsPlayableIn(AlphaGame.CurrentMenuMode)) {
			if (firstOfKind) {
				AddBearButton(def);
			} else {
				var otherButton = bearGrid.FindButtonFor(def);
				otherButton.Jump();
			}

			MoveHighlightTo(bearGrid.FindButtonFor(def), def);

			if (!firstOfKind) {
				UpdateMainDescription();
				anim.SetTrigger("on-opened-duplicate");
			}

			Bear.Hatch();
		}
	}

	/// <summary>
	/// Subscribes to definition reloads and adds the queued bears before Reset, so the tutorial and
	/// auto-highlight can see them.
	/// </summary>
	void OnEnable() {
		AlphaGame.Instance.bearDB.BearsUpdated += OnNewBearDefinitions;

		while (pendingNewBearButtons.Count > 0) {
			var def = pendingNewBearButtons.Dequeue();
			if (def.IsPlayableIn(AlphaGame.CurrentMenuMode)) {
				AddBearButton(def);
			}
		}

		var currentScreen = AlphaMenu.Instance.OpenScreens.GetCurrentScreenName();
		if (currentScreen.Contains("EnergyMenu")) {
			Debug.LogError("bear select opened over paywall");
		}
		Reset();
	}

	/// <summary>
	/// Setting null first gets past the setter's equality guard, so the platform bear and
	/// description are rebuilt from the reloaded definition of the same name.
	/// </summary>
	private void OnNewBearDefinitions() {
		if (this.CurrentBearDefinition != null) {
			var nameOfBear = this.CurrentBearDefinition.Name;
			this.CurrentBearDefinition = null;
			var newDef = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(nameOfBear);
			this.CurrentBearDefinition = newDef;
		}
	}

	/// <summary>
	/// Counts sleeping bears among all unlocked bears, whatever the mode.
	/// </summary>
	private int CountSleepingBears() {
		int count = 0;

		IList<UnlockedBear> bears = MetaGameService.Instance.UnlockedBears;
		for (var i = 0; i < bears.Count; i++) {
			if (bears[i].IsSleeping()) {
				count++;
			}
		}

		return count;
	}

	/// <summary>
	/// Creates the platform bear lazily, then reparents it and resets its local transform so it
	/// sits exactly at the container's origin.
	/// </summary>
	private void EnsurePlatformBearPresent() {
		if (Bear == null) {
			Bear = AlphaGame.Instance.boardElements.AppearAlphaBear(0, 0, 2, 2, platformBearContainer.transform, false);

			Bear.transform.SetParent(platformBearContainer.transform, true);
			Bear.transform.localPosition = Vector3.zero;
			Bear.transform.localRotation = Quaternion.identity;
			Bear.transform.localScale = Vector3.one;
			Bear.gameObject.name = "selection detail bear";
		}
	}

	void HidePlatformBear() {
		if (Bear != null) {
			AlphaGame.Instance.boardElements.ForceDisappear(Bear.gameObject);
			Bear = null;
		}
	}

	/// <summary>
	/// Only drops the reference; ForceDisappear is not called.
	/// </summary>
	void OnApplicationQuit() {
		Bear = null;
	}

	[System.Serializable]
	public class BearButtonEvent : UnityEvent<BearButton> { }

	[System.Serializable]
	public class BearDefListCountEvent : UnityEvent<IList<BearDefinition>, int> { }

	/// <summary>
	/// Null whenever no bear is shown on the platform.
	/// </summary>
	private AlphaBear Bear;

	/// <summary>
	/// Set by SetFinished on success and cleared by OnShow; stops Update's per-frame highlight and
	/// sleep handling.
	/// </summary>
	public bool finished;
	/// <summary>
	/// Set by SetCanceled and cleared by OnShow; makes CommitSelections do nothing.
	/// </summary>
	public bool canceled;

	/// <summary>
	/// Undoes the OnEnable subscription and the highlight's BearAwakes hook; the guards cover
	/// teardown, when the game instance or the button may be gone.
	/// </summary>
	void OnDisable() {
		if (AlphaGame.HasInstance && AlphaGame.Instance.bearDB != null) {
			AlphaGame.Instance.bearDB.BearsUpdated -= OnNewBearDefinitions;
		}

		if (CurrentBearDefinition != null) {
			var button = bearGrid.FindButtonFor(CurrentBearDefinition);
			if (button != null) {
				button.BearAwakes -= OnSelectedBearWakes;
			}
		}
	}

	/// <summary>
	/// Pairs with the NewBearUnlocked subscription made in Start.
	/// </summary>
	void OnDestroy() {
		if (MetaGameService.HasInstance) {
			MetaGameService.Instance.NewBearUnlocked -= OnNewBearUnlocked;
		}
	}
}
