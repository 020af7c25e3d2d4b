/*
 * Moves a detached egg into the selected game mode's bear anchor once the game returns to the
 * menu. DoPocketEgg stores the egg and subscribes a one-shot handler. That handler starts a
 * coroutine that reparents the egg, slides and shrinks it, then destroys it.
 */
using System.Collections;
using UnityEngine;
using Holoville.HOTween;

[RequireComponent(typeof(MatchEventMenu))]
class EggPocketer : MonoBehaviour {
  ScrollSnap notches;

  public void DoPocketEgg(Transform egg) {
    eggToPocket = egg;
    egg.transform.SetParent(null, true);
    SingletonBehaviour<AlphaGame>.Instance.ReturningToMenu += OnPocketStart;
  }

  void Awake() {
    notches = GetComponentInParent<ScrollSnap>();
  }

  void OnPocketStart() {
    SingletonBehaviour<AlphaGame>.Instance.ReturningToMenu -= OnPocketStart;
    StartCoroutine(PocketEggSequence());
  }

  Transform eggToPocket;

  IEnumerator PocketEggSequence() {
    yield return null;

    int selectedModeIndex = notches.CurrentNotchIndex;
    var selectedMode = transform.GetChild(selectedModeIndex);
    eggToPocket.SetParent(selectedMode.GetComponent<GameModeUIController>().BearAnchor, true);

    Vector3 centralEggPos = eggToPocket.localPosition;
    centralEggPos.x = 0;
    eggToPocket.localPosition = centralEggPos;

    HOTween.To(eggToPocket, 1f, new TweenParms().Prop("localPosition", Vector3.zero).Ease(EaseType.Linear));
    // The 0.8s delay plus 0.2s duration makes the shrink finish together with the 1s slide, and
    // the 1.2s wait below outlasts both.
    HOTween.To(eggToPocket, 0.2f, new TweenParms().Delay(0.8f).Prop("localScale", Vector3.zero).Ease(EaseType.Linear));

    yield return new WaitForSeconds(1.2f);

    Destroy(eggToPocket.gameObject);
    eggToPocket = null;
  }
}
