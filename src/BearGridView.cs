/*
 * Sorts bear buttons into category sub-grids, cloned from a hidden prefab and keyed by menu mode
 * or by affinity. The key comes from a serialized setting that the new-meta test overrides. Adding
 * a button finds or creates its category grid, and new grids are put in order by the categoriser
 * and re-placed in the hierarchy. Headers show only once there are two or more categories. Grids
 * are also registered with an optional unroller found in a parent.
 */
using System.Collections.Generic;
using UnityEngine;

public class BearGridView : MonoBehaviour
{
	private enum BearGrouping
	{
		Mode,
		Affinity
	}

	private enum BearOrdering
	{
		Ascending,
		Descending
	}

	[SerializeField]
	private BearCategoryGridView categoryPrefab;

	[SerializeField]
	private BearGrouping grouping;

	private UnrolledGridOnWiderDisplays unroller;

	[SerializeField]
	private BearGrouping newMetaGrouping = BearGrouping.Affinity;

	[SerializeField]
	private BearOrdering ordering = BearOrdering.Descending;

	private List<BearCategoryGridView> categoryGrids = new List<BearCategoryGridView>();

	public void ClearButtons()
	{
		for (int i = 0; i < categoryGrids.Count; i++)
		{
			categoryGrids[i].ClearButtons();
		}
	}

	public void RemoveAllButtons()
	{
		while (categoryGrids.Count > 0)
		{
			// Removing from the end keeps indices valid, and the grid leaves the unroller before
			// it is destroyed.
			BearCategoryGridView lastGrid = categoryGrids[categoryGrids.Count - 1];
			if (unroller != null)
			{
				unroller.RemoveGrid(lastGrid.GridLayout);
			}
			lastGrid.ClearButtons();
			Object.Destroy(lastGrid.gameObject);
			categoryGrids.RemoveAt(categoryGrids.Count - 1);
		}
	}

	public void UnselectAll()
	{
		UnselectAtMost(int.MaxValue);
	}

	public void UnselectAtMost(int maxBearsToUnselect)
	{
		// Each grid's unselected count is subtracted from the budget. With a budget of 3, if the
		// first grid unselects 2, the rest may unselect 1.
		if (maxBearsToUnselect == 0)
		{
			return;
		}
		for (int i = 0; i < categoryGrids.Count; i++)
		{
			maxBearsToUnselect -= categoryGrids[i].UnselectAtMost(maxBearsToUnselect);
		}
	}

	public void SetIsAnyMoreBearsSelectable(bool isSelectable)
	{
		for (int i = 0; i < categoryGrids.Count; i++)
		{
			categoryGrids[i].SetIsAnyMoreBearsSelectable(isSelectable);
		}
	}

	public void AddButton(BearButton buttonInstance)
	{
		// Any grouping other than Mode categorises by affinity.
		IBearGridCategoriser categoriser = ((grouping != BearGrouping.Mode) ? ((IBearGridCategoriser)new BearGridAffinityCategoriser(buttonInstance.BearDefinition)) : ((IBearGridCategoriser)new BearGridModeCategoriser(buttonInstance.BearDefinition)));
		BearCategoryGridView grid = GetGridForCategory(categoriser) ?? CloneCategoryGrid(categoriser);
		grid.AddButton(buttonInstance);
	}

	public BearButton FindButtonFor(BearDefinition bearDefToFind)
	{
		for (int i = 0; i < categoryGrids.Count; i++)
		{
			BearButton bearButton = categoryGrids[i].FindButtonFor(bearDefToFind);
			if (bearButton != null)
			{
				return bearButton;
			}
		}
		return null;
	}

	private void Awake()
	{
		if (AlphaGame.Instance.Tests.IsNewMetaEnabled())
		{
			grouping = newMetaGrouping;
		}
		unroller = GetComponentInParent<UnrolledGridOnWiderDisplays>();
		// The template is hidden so that it never shows as a category, and each clone is
		// activated.
		categoryPrefab.gameObject.SetActive(value: false);
	}

	private BearCategoryGridView CloneCategoryGrid(IBearGridCategoriser categoriser)
	{
		GameObject gridObject = Object.Instantiate(categoryPrefab.gameObject);
		gridObject.SetActive(value: true);
		gridObject.transform.SetParent(base.transform, worldPositionStays: true);
		gridObject.transform.localScale = Vector3.one;
		BearCategoryGridView grid = gridObject.GetComponent<BearCategoryGridView>();
		StoreCategoryGrid(grid, categoriser);
		// The first grid hides its header. When a second arrives, both get headers, and any later
		// grid shows its own.
		if (categoryGrids.Count == 1)
		{
			grid.IsHeaderVisible = false;
		}
		else if (categoryGrids.Count == 2)
		{
			for (int i = 0; i < categoryGrids.Count; i++)
			{
				categoryGrids[i].IsHeaderVisible = true;
			}
		}
		else
		{
			grid.IsHeaderVisible = true;
		}
		return grid;
	}

	private void StoreCategoryGrid(BearCategoryGridView grid, IBearGridCategoriser categoriser)
	{
		categoriser.SetCategoryOn(grid);
		categoryGrids.Add(grid);
		// An insertion step moves the new grid back past each earlier grid for which
		// IsBefore(previous, new) holds.
		for (int index = categoryGrids.Count - 1; index > 0; index--)
		{
			BearCategoryGridView previousGrid = categoryGrids[index - 1];
			if (!categoriser.IsBefore(previousGrid, grid))
			{
				break;
			}
			categoryGrids[index] = categoryGrids[index - 1];
			categoryGrids[index - 1] = grid;
		}
		for (int i = 0; i < categoryGrids.Count; i++)
		{
			// Ascending uses the list index. Descending uses Count minus i, so three grids get
			// sibling indices 3, 2 and 1.
			int siblingIndex = ((ordering == BearOrdering.Ascending) ? i : (categoryGrids.Count - i));
			categoryGrids[i].transform.SetSiblingIndex(siblingIndex);
		}
		if (unroller != null)
		{
			unroller.AddGrid(grid.GridLayout);
		}
	}

	private BearCategoryGridView GetGridForCategory(IBearGridCategoriser categoriser)
	{
		for (int i = 0; i < categoryGrids.Count; i++)
		{
			BearCategoryGridView grid = categoryGrids[i];
			// The first matching grid is returned. Null tells AddButton to create a new grid.
			if (categoriser.IsCategory(grid))
			{
				return grid;
			}
		}
		return null;
	}
}
