/*
 * Exposes the CanvasGroup's alpha as a property on this component; Group, cached in Awake, backs
 * it.
 */
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
public class CanvasGroupTweener : MonoBehaviour {

    public float alpha {
        get { return Group.alpha; }
        set { Group.alpha = value; }
    }

    public CanvasGroup Group { get; private set; }

    void Awake() {
        this.Group = GetComponent<CanvasGroup>();
    }
}
