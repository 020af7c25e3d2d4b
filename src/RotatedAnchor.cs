/*
 * Layout controller that sizes its RectTransform to the parent's swapped dimensions: its width
 * matches the parent's height and its height the parent's width. It also zeroes the anchored
 * position on both axes. The driven properties are registered with a tracker so they are locked
 * while it is enabled. Layout is marked for rebuild when it is enabled, reparented or resized, and
 * this also runs in edit mode.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(RectTransform))]
class RotatedAnchor : UIBehaviour, ILayoutSelfController, ILayoutController
{
    private DrivenRectTransformTracker tracker;
    private RectTransform cachedRectT;

    public void SetLayoutHorizontal() {
        // The tracker is cleared only here because the layout system calls SetLayoutHorizontal
        // before SetLayoutVertical, so each pass rebuilds the full set of driven properties.
        tracker.Clear();
        tracker.Add(this, RectT, DrivenTransformProperties.AnchoredPositionX);
        tracker.Add(this, RectT, DrivenTransformProperties.SizeDelta);

        var parentHeight = ((RectTransform)RectT.parent).rect.height;
        RectT.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, parentHeight);
        RectT.anchoredPosition = new Vector2(0f, RectT.anchoredPosition.y);
    }

    public void SetLayoutVertical() {
        tracker.Add(this, RectT, DrivenTransformProperties.AnchoredPositionY);
        tracker.Add(this, RectT, DrivenTransformProperties.SizeDelta);

        var parentWidth = ((RectTransform)RectT.parent).rect.width;
        RectT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, parentWidth);
        RectT.anchoredPosition = new Vector2(RectT.anchoredPosition.x, 0f);
    }

    protected override void OnEnable() {
        base.OnEnable();
        SetDirty();
    }

    protected override void OnDisable() {
        tracker.Clear();
        // After releasing the driven properties, a rebuild lets the layout system lay the rect out
        // without this controller.
        LayoutRebuilder.MarkLayoutForRebuild(RectT);
        base.OnDisable();
    }

    protected override void OnTransformParentChanged() {
        SetDirty();
    }

    protected override void OnRectTransformDimensionsChange() {
        SetDirty();
    }

    public void SetDirty() {
        // IsActive is false while the component is disabled or its object inactive, so no rebuild
        // is queued then.
        if (IsActive()) {
            LayoutRebuilder.MarkLayoutForRebuild(RectT);
        }
    }

    private RectTransform RectT {
        get {
            if (cachedRectT == null) {
                cachedRectT = GetComponent<RectTransform>();
            }
            return cachedRectT;
        }
    }
}
