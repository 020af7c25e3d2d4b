/*
 * Shows one reward bear slot. Setting BearDef writes the name label and hides the whole slot when
 * the definition is null. OnShow spawns a bear into the container, applies the definition's skin
 * and starts the cloud animations at random times. OnHide detaches and force-disappears that bear,
 * and Update calls SetScore on it each frame while it exists.
 */
using UnityEngine.UI;
using UnityEngine;

class RewardBearView : MonoBehaviour
{
    [SerializeField]
    private Text nameLabel;
    [SerializeField]
    private Transform bearContainer;
    [SerializeField]
    private Animation cloudAnimation;

    private BearDefinition bearDef;
    public BearDefinition BearDef {
        get {
            return bearDef;
        }
        set {
            bearDef = value;
            nameLabel.text = bearDef == null ? string.Empty : bearDef.DisplayName;
            gameObject.SetActive(bearDef != null);
        }
    }

    public void OnShow() {
        if (BearDef != null) {
            // Only a slot with a definition spawns a bear, so OnHide and Update do nothing for
            // empty slots.
            bear = SingletonBehaviour<AlphaGame>.Instance.boardElements.AppearAlphaBear(0,0,2,2, bearContainer, false);
            bear.transform.localPosition = Vector3.zero;
            bear.transform.localScale = Vector3.one;

            SkinAlphaBear skin = BearDef.Skin;
            skin.Apply(bear);

            foreach (AnimationState state in cloudAnimation) {
                // A random start point for each cloud state keeps several slots from animating in
                // step.
                state.normalizedTime = UnityEngine.Random.value;
            }
        }
    }

    public void OnHide() {
        if (bear != null) {
            bear.transform.SetParent(null, true);
            SingletonBehaviour<AlphaGame>.Instance.boardElements.ForceDisappear(bear.gameObject);
            // Clearing the field makes a second OnHide call do nothing.
            bear = null;
        }
    }

    private void OnDisable() {
    }

    private AlphaBear bear;

    private void Update() {
        if (bear != null) {
            bear.SetScore();
        }
    }
}
