/*
 * Drives a button that moves the active league one step forwards or backwards, in the serialized
 * direction. It listens for league changes so it can hide itself until a league past the first is
 * unlocked, dim itself at its limit and decide whether clicks get through. A click at the forward
 * limit shows an information pop-up instead of moving. Otherwise a coroutine blocks input, waits
 * briefly, lowers the curtain and then sets the new league index.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using VeldeNia.Common;

[RequireComponent(typeof(Image))]
[RequireComponent(typeof(Button))]
class LeagueController : MonoBehaviour {

    [SerializeField] Direction1D direction;
    Button button;
    Image icon;
    bool isAtLimit;

    public void MoveLeague() {
        // At the backward limit the button is made non-interactable, so only the forward direction
        // can get here at its limit and needs a message.
        if(this.isAtLimit) {
            if(this.direction == Direction1D.Forwards) {
                var popUpRequest = new PopUpDialogRequest(title: "league limit", message: "To play the next chapter, you must unlock and defeat this chapter's boss!", priority: PopUpPriority.Info);
                popUpRequest.WithNoLabel("CLOSE", PopUpIcon.Cross).WithCallback(OnClosePopup).WithModifiers(PopUpDialog.Modifiers.ShowBear).Commit();
            }
        } else {
            StartCoroutine(this.LeagueTransition());
        }

    }

    void Awake() {
        this.button = this.GetComponent<Button>();
        this.icon = this.GetComponent<Image>();

        SingletonBehaviour<AlphaGame>.Instance.events.LeagueChanged += OnLeagueChanged;
    }
    void OnClosePopup(bool success) {
        
    }
    void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.events.LeagueChanged -= OnLeagueChanged;
        }
    }
    void OnLeagueChanged(int leagueIndex, LeagueCard newLeague) {
        var maxLeagueIndex = SingletonBehaviour<AlphaGame>.Instance.events.MaxUnlockedLeagueIndex;
        // Both buttons stay hidden while the highest unlocked league index is 0.
        var isVisible = maxLeagueIndex > 0;
        this.gameObject.SetActive(isVisible);

        // Example: a forward button at league 2 with max 2 gives 2 < 2, false, so it is at its
        // limit; in offline mode both directions count as at the limit.
        this.isAtLimit = !this.CalculateIsActive(leagueIndex, maxLeagueIndex);
        this.button.interactable = !this.isAtLimit || this.direction == Direction1D.Forwards;

        var imageAlpha = this.isAtLimit ? 0.5f : 1.0f;
        // In offline mode the icon's object is turned off, while its colour is still set below.
        if (AlphaGame.CurrentMenuMode == MenuMode.Offline) {
            this.icon.gameObject.SetActive(false);
        }
        this.icon.color = Color.white.SetA(imageAlpha);
    }

    bool CalculateIsActive(int currentLeagueIndex, int maxLeagueIndex) {
        if (AlphaGame.CurrentMenuMode == MenuMode.Offline)
        {
            return false;
        }

        if(this.direction == Direction1D.Forwards) {
            return currentLeagueIndex < maxLeagueIndex;
        } else {
            return currentLeagueIndex > 0;
        }
    }



    IEnumerator LeagueTransition() {
        var whileSwitching = new CancellationToken();
        InputManager.instance.DisallowInputUntil(whileSwitching, "manual league switch");

        //prevent double-click orgy
        var delayEnd = Time.unscaledTime + 0.1f;
        // Uses unscaled time, so a time scale of zero does not stall the 0.1 s wait.
        while(delayEnd > Time.unscaledTime) {
            yield return null;
        }

        var curtainLowerer = SingletonBehaviour<AlphaGame>.Instance.LowerCurtain(Curtain.Drop.Fade, cancelToken: whileSwitching, destructive: true);
        yield return this.StartCoroutine(curtainLowerer);

        // The new index is read from ActiveLeagueIndex only after the curtain is down, not when
        // the click happened.
        var leagueDelta = this.direction == Direction1D.Forwards ? 1 : -1;
        int newLeagueIndex = SingletonBehaviour<AlphaGame>.Instance.events.ActiveLeagueIndex + leagueDelta;
        SingletonBehaviour<AlphaGame>.Instance.events.SetLeagueIndex(newLeagueIndex);

        // The token given to DisallowInputUntil and LowerCurtain is cancelled only after the new
        // league index has been set.
        whileSwitching.Cancel();
    }
}
