/*
 * On each resolution change raised by the game singleton, evaluates the curve at the screen's
 * aspect ratio, clamps the result to 0–1 and writes it to every active CanvasScaler's
 * matchWidthOrHeight, where 0 matches width and 1 height. The subscription made in Awake is
 * removed on destroy only if the singleton still exists.
 */
using System.Linq;

using UnityEngine.UI;
using UnityEngine;

class ScaleCanvasesWithAspectRatio : MonoBehaviour
{
    [SerializeField]
    [Tooltip("Shift from width to height matching as aspect ratio changes")]
    private AnimationCurve matchingByAspectRatio;

    private void Awake() {
        SingletonBehaviour<AlphaGame>.Instance.ResolutionChanged += OnResolutionChange;
    }

    private void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.ResolutionChanged -= OnResolutionChange;
        }
    }

    private void OnResolutionChange() {
        var aspectRatio = (float)Screen.width / Screen.height;
        var matchingValue = Mathf.Clamp01(matchingByAspectRatio.Evaluate(aspectRatio));
        var scalers = FindObjectsOfType<CanvasScaler>();
        foreach (var scaler in scalers) {
            scaler.matchWidthOrHeight = matchingValue;
        }
    }
}
