/*
 * Exposes a serialized bear anchor transform, fires the Animator's on-flip trigger on request, and
 * relays calls to OnPedestalUp to any PedestalUp subscribers.
 */
using UnityEngine;

[RequireComponent(typeof(Animator))]
class BossPedestalController : MonoBehaviour {
    public System.Action PedestalUp;

    Animator anim;

    void Awake() {
        anim = GetComponent<Animator>();
    }


    [SerializeField] Transform bearAnchor;
    public Transform BearAnchor { get { return bearAnchor; } }

    public void TriggerTransition() {
        anim.SetTrigger("on-flip");
    }

    public void OnPedestalUp() {
        if (PedestalUp != null) {
            PedestalUp();
        }
    }
}
