/*
 * Invokes a UnityEvent whenever TriggerRelay is called, such as from an animation event.
 */
using UnityEngine;
using UnityEngine.Events;

internal class AnimationTriggerRelay : MonoBehaviour {
  public UnityEvent animationEventTriggered = new UnityEvent();

  public void TriggerRelay ()
  {
    animationEventTriggered.Invoke();
  }
}
