/*
 * Keeps a row of selection slots in step with the chosen bears. OnSelectionChanged resizes the row
 * to the allowed maximum through EnsureSlotCount, fills the first slots with the chosen
 * definitions and clears the rest. Tapping a slot clicks the grid button for that slot's bear. A
 * second tap on the same slot within doubleTapThreshold also deselects that button.
 */
using UnityEngine;
using System.Collections.Generic;

public class BearSelectionList : MonoBehaviour
{
    [SerializeField]
    private GameObject prefab;
    [SerializeField]
    private Sprite emptySelectionBG;
    [SerializeField]
    private Sprite fullSelectionBG;
    [SerializeField]
    private BearSelection selection;
    [SerializeField]
    private float doubleTapThreshold;
    /// <summary>
    /// Together with lastTapTime, remembers the previous tap for double-tap detection.
    /// </summary>
    private BearSelectionItem lastTapSlot;
    private float lastTapTime;

    /// <summary>
    /// Awake adds the prefab itself as slot 0, and clones are appended after it.
    /// </summary>
    private IList<BearSelectionItem> slots = new List<BearSelectionItem>();

    /// <summary>
    /// Requires selectionList.Count to be at most maxSelected, or the first loop indexes past the
    /// slots. Example: with 2 bears chosen and a maximum of 4, slots 0 and 1 get the full
    /// background and their bears, and slots 2 and 3 get the empty background and a null
    /// definition.
    /// </summary>
    public void OnSelectionChanged(IList<BearDefinition> selectionList, int maxSelected)
    {
        EnsureSlotCount(maxSelected);

        int beforeCount = selectionList.Count;
        int afterCount = slots.Count;

        for (int i = 0; i < beforeCount; ++i)
        {
            slots[i].SetBG(fullSelectionBG);
            slots[i].BearDef = selectionList[i];
        }
        for (int i = beforeCount; i < afterCount; ++i)
        {
            slots[i].SetBG(emptySelectionBG);
            slots[i].BearDef = null;
        }
    }

    public void OnSelectionTapped(GameObject tappedSelection)
    {
        BearSelectionItem slot = FindSlotFromObject(tappedSelection);
        BearButton btn = selection.bearGrid.FindButtonFor(slot.BearDef);

        btn.Clicked();

        // Unscaled time keeps the double-tap window the same length whatever the time scale is.
        float time = Time.unscaledTime;
        float deltaTime = time - lastTapTime;

        // The button was already clicked above, and a quick repeat tap on the same slot also
        // forces it unselected.
        if (slot == lastTapSlot && deltaTime < doubleTapThreshold)
        {
            btn.Selected = false;
        }

        lastTapSlot = slot;
        lastTapTime = Time.unscaledTime;
    }

    private void Awake()
    {
        slots.Add(prefab.GetComponent<BearSelectionItem>());
        lastTapSlot = null;
    }

    private void OnEnable()
    {
        // Every enabling starts with no bears chosen, at the menu's current maximum.
        OnSelectionChanged(new BearDefinition[0], SingletonBehaviour<AlphaMenu>.Instance.bearSelectionMenu.maxSelectedBearCount);
    }

    private void EnsureSlotCount(int newSlotCount)
    {
        // Each clone goes right after the current last slot among its siblings. It is named by its
        // 1-based position, so the first clone after the prefab becomes "Slot 2".
        while (newSlotCount > slots.Count)
        {
            var clone = GameObject.Instantiate<GameObject>(prefab);
            clone.name = "Slot " + (slots.Count + 1);
            var slot = clone.GetComponent<BearSelectionItem>();
            slot.SetBG(emptySelectionBG);
            slot.transform.SetParent(prefab.transform.parent);

            int lastSlotSiblingIndex = slots[slots.Count - 1].transform.GetSiblingIndex();
            slot.transform.SetSiblingIndex(lastSlotSiblingIndex + 1);
            slot.transform.localScale = Vector3.one;

            slots.Add(slot);
        }

        // Shrinks from the end, destroying the surplus slot objects.
        while (newSlotCount < slots.Count)
        {
            var slotToRemove = slots[slots.Count - 1];
            GameObject.Destroy(slotToRemove.gameObject);
            slots.RemoveAt(slots.Count - 1);
        }
    }

    private BearSelectionItem FindSlotFromObject(GameObject slotObject)
    {
        for (int i = 0; i < slots.Count; ++i)
        {
            if (slots[i].gameObject == slotObject)
            {
                return slots[i];
            }
        }
        // Returns null when the object is not one of the slots.
        return null;
    }
}
