/*
 * Speech bubble that follows an anchor transform and exposes its text.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpeechBubble : MonoBehaviour {
    [SerializeField]
    AnchoredToTransform anchorer;

    [SerializeField]
    Text label;

    public void SetAnchoredTo(Transform newAnchor) {
        anchorer.SetAnchoredTo(newAnchor);
    }

    public string Content {
        get { return label.text; }
        set { label.text = value; }
    }

    /// <summary>
    /// True for both null and empty label text.
    /// </summary>
    public bool IsEmpty {
        get { return string.IsNullOrEmpty(label.text); }
    }
}
