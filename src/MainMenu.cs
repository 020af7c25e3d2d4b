/*
 * Runs a one-time introduction for treasure, challenge or boss events on the main menu. Each
 * enable sets a flag, and the next Update starts at most one introduction: the first mode, in that
 * order, whose tutorial is unshown and whose button exists. The coroutine blocks input with a
 * token, hides the chrome, scrolls to the button and steps the notification bear through texts on
 * clicks. Disabling during an introduction restores the chrome and cancels the token.
 */
using System;
using System.Collections;
using Holoville.HOTween;
using UnityEngine;

public class MainMenu : MonoBehaviour {
  [SerializeField]
  private CanvasGroupTweener chrome;
  public SkinAlphaBear TreasureBearSkin, ChallengeBearSkin;
  public void ShowChallenge() {
  }

  public void OnEnable() {
    checkForModeIntroduction = true;
  }

  public void OnDisable() {
    // The token is non-null only while an introduction runs. onFinish is skipped here, so an
    // interrupted tutorial stays unmarked and runs again on the next enable.
    if (token != null) {
      StopAllCoroutines();
      SingletonBehaviour<AlphaMenu>.Instance.notificationBear.HideBear(false);
      SingletonBehaviour<AlphaMenu>.Instance.notificationBear.HideText();
      ShowElements();
      token.Cancel();
      token = null;
    }
  }

  bool checkForModeIntroduction;
  CancellationToken token;

  void Update() {
    if (checkForModeIntroduction) {
      // The flag is cleared first, so the check runs once per enable even when no introduction
      // starts.
      checkForModeIntroduction = false;

      var matchEventMenu = SingletonBehaviour<AlphaMenu>.Instance.matchEventMenu;
      if (!MetaGameService.Instance.IsTutorialShownTreasure && matchEventMenu.LastTreasureButton != null) {
        StartCoroutine(DoModeIntroduction(
                         matchEventMenu.LastTreasureButton,
                         new[] { "Woah, a new type of event has appeared!", "It's a TREASURE EVENT!", "Treasure events cost coins to play, and have unique rules and board layouts.", "Best of all, you can win amazing rare & legendary bears in treasure events!" },
                         MetaGameService.Instance.MarkTutorialShownTreasure));
      } else if (!MetaGameService.Instance.IsTutorialShownChallenge && matchEventMenu.LastChallengeButton != null) {
        StartCoroutine(DoModeIntroduction(
                         matchEventMenu.LastChallengeButton,
                         new[] { "Wow, what's this?", "It's a CHALLENGE EVENT!", "Challenge events are extremely difficult events...", "and challenge events have the best bear rewards of all...", "The most legendary bears of all await players who can beat a challenge event!" },
                         MetaGameService.Instance.MarkTutorialShownChallenge));
      } else if (!MetaGameService.Instance.IsTutorialShownBoss && matchEventMenu.LastBossButton != null) {
        StartCoroutine(DoModeIntroduction(
                         matchEventMenu.LastBossButton,
                         new[] { "Wow, what's this?", "It's a BOSS EVENT!", "Boss events are extremely difficult events...", "It will probably take you time to collect the bears to take it on...", "Beating a boss event unlocks a new chapter, with new events and new bears to win!" },
                         MetaGameService.Instance.MarkTutorialShownBoss));
      }
    }
  }

  private IEnumerator DoModeIntroduction(GameModeUIController theButton, string[] texts, Action onFinish) {
    token = new CancellationToken();
    InputManager.instance.DisallowInputUntil(token, "mode tutorial");

    HideElements();
    SingletonBehaviour<AlphaMenu>.Instance.matchEventMenu.ScrollTarget = theButton.transform;
    yield return null;
    yield return null;
    var popupBear = SingletonBehaviour<AlphaMenu>.Instance.notificationBear;
    popupBear.ShowBear(false);
    yield return new WaitForSeconds(0.3f);

    foreach (string text in texts) {
      popupBear.ShowText(text);
      // GetMouseButtonDown is true only on the frame of a press. Waiting before polling stops the
      // click that dismissed the previous text from also dismissing this one.
      yield return new WaitForSeconds(0.2f);

      while (!Input.GetMouseButtonDown(0)) {
        yield return null;
      }
    }

    // Only coin-cost events refund their fee. For example, a cost of 50 grants 50 coins and the
    // message names 50.
    if (theButton.eventInstance.Event.EntryCurrencyCost > 0) {
      int entryFee = theButton.eventInstance.Event.EntryCurrencyCost;
      MetaGameService.Instance.ClaimTutorialEventFee(entryFee);
      string instr = string.Format("I've given you {0} extra coins; go ahead and try out the event!", entryFee);
      popupBear.ShowText(instr);
      yield return new WaitForSeconds(0.2f);
      while (!Input.GetMouseButtonDown(0)) {
        yield return null;
      }
    }

    int energyEntryCost = SingletonBehaviour<AlphaGame>.Instance.energyController.GetEntryCostOfEvent(theButton.eventInstance.Event);
    int energyAboveMax = SingletonBehaviour<AlphaGame>.Instance.energyController.DeltaAboveMaxEnergy;
    // Honey is refilled only when the event costs energy, the player is below max (negative
    // delta), and ads have not been removed. The negative delta itself is passed on, e.g. -3.
    if (energyEntryCost > 0 && energyAboveMax < 0 && !MetaGameService.Instance.GetIAPRemovedAds()) {
      MetaGameService.Instance.PayEnergyForItem(MetaGameService.BoughtItem.TutorialFee, energyAboveMax);
      string instr = "I've refilled your honey; go ahead and try out the event!";
      popupBear.ShowText(instr);
      yield return new WaitForSeconds(0.2f);
      while (!Input.GetMouseButtonDown(0)) {
        yield return null;
      }
    }

    popupBear.HideBear(false);
    popupBear.HideText();
    ShowElements();

    // This matches the 0.5s chrome fade before input is released and the tutorial is marked shown.
    yield return new WaitForSeconds(0.5f);
    token.Cancel();
    token = null;
    onFinish();
  }

  void HideElements() {
    chrome.alpha = 0f;
    chrome.Group.interactable = false;
  }

  void ShowElements() {
    chrome.Group.interactable = true;
    HOTween.To(chrome, 0.5f, new TweenParms().Prop("alpha", 1f).Delay(0f).Ease(EaseType.Linear));
  }
}
