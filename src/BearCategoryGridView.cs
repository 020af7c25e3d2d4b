using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Allows the UI to show a grid of bears with a title, for one "category" of bear (e.g. all chapter 1 bears would be one category).
/// </summary>
class BearCategoryGridView : MonoBehaviour
{
    public MenuMode Mode { get; private set; }

    public int LeagueIndex { get; private set; }

    public Affinity Affinity { get; private set; }

    /// <param name="newMode">The game mode category within which this loadout grid should exist.</param>
    /// <param name="newLeagueIndex">If this is a chapter-mode grid, the league index (0-indexed) of bears to show. Ignored otherwise.</param>
    public void SetCategory(MenuMode newMode, int newLeagueIndex)
    {
        LeagueIndex = newLeagueIndex;
        Mode = newMode;
        // Mode and LeagueIndex must both be set before building the label. League index 0 shows as
        // "Chapter 1".
        string typeString = CreateCategoryLabel();
        gameObject.name = typeString + " bears";
        categoryLabel.text = typeString.ToUpper();
    }

    public void SetCategory(Affinity newAffinity)
    {
        this.Affinity = newAffinity;
        gameObject.name = newAffinity + " bears";
        // The label is the object name uppercased, so it includes the " bears" suffix.
        categoryLabel.text = gameObject.name.ToUpper();
    }

    public bool IsHeaderVisible
    {
        get { return categoryHeader.activeSelf; }
        set { categoryHeader.SetActive(value); }
    }

    /// <summary>
    /// Unselect up to maxBearsToUnselect selected bears from this grid.
    /// </summary>
    /// <param name="maxBearsToUnselect">The maximum number of current selections to remove.</param>
    /// <returns>The number of bears that were unselected by this method.</returns>
    public int UnselectAtMost(int maxBearsToUnselect)
    {
        // A maximum of 0 does nothing. A negative maximum never counts down to 0, so every
        // selected bear is unselected.
        if (maxBearsToUnselect == 0) return 0;

        int startCount = 0;

        for (int i = 0; i < buttons.Count; i++) {
            BearButton button = buttons[i];
            if (button.Selected) {
                button.Selected = false;
                startCount++;
                maxBearsToUnselect--;

                if (maxBearsToUnselect == 0) break;
            }
        }
        // startCount holds the number of bears unselected here, not a starting value.
        return startCount;
    }

    public void SetIsAnyMoreBearsSelectable(bool isSelectable)
    {
        for (int i = 0; i < buttons.Count; i++) {
            BearButton button = buttons[i];
            // Selected buttons stay clickable so they can still be deselected once no more
            // selections are allowed.
            button.Clickable = button.Selected || isSelectable;
        }
    }

    public GridLayoutGroup GridLayout
    {
        get { return bearContainer; }
    }

    public void AddButton(BearButton newButton)
    {
        buttons.Add(newButton);
        // The grid layout then places the button within the container.
        newButton.transform.SetParent(bearContainer.transform, true);
    }

    /// <summary>
    /// Only the display bears and halos are released; the buttons stay in the list.
    /// </summary>
    public void ClearButtons()
    {
        for (int i = 0; i < buttons.Count; i++) {
            buttons[i].Clear();
        }
    }

    public BearButton FindButtonFor(BearDefinition bearDefToFind)
    {
        for(int i=0;i<buttons.Count;i++) {
            // Every button must have a definition set before it is searched.
            if(buttons[i].BearDefinition.Equals(bearDefToFind)) {
                return buttons[i];
            }
        }
        return null;
    }

    #region private members
    [SerializeField]
    private UnityEngine.GameObject categoryHeader;

    [SerializeField]
    private Text categoryLabel;

    [SerializeField]
    private GridLayoutGroup bearContainer;

    private string CreateCategoryLabel()
    {
        switch (Mode) {
            case MenuMode.Chapter:
                return "Chapter " + (this.LeagueIndex + 1);
            case MenuMode.Competitive:
                return "Verses";
            case MenuMode.Offline:
                return "Offline";
            default:
                return "[unknown]";
        }
    }

    private IList<BearButton> buttons = new List<BearButton>();
    #endregion
}
