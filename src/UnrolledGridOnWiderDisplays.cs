using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// On displays wider than portrait, lays the registered grids side by side by giving each grid
/// more columns; on portrait displays each keeps its own column count.
/// </summary>
public class UnrolledGridOnWiderDisplays : MonoBehaviour
{
	[SerializeField] int portraitColumns = 3;

	readonly List<GridLayoutGroup> grids = new List<GridLayoutGroup>();

	public void AddGrid(GridLayoutGroup grid)
	{
		if (!grids.Contains(grid)) grids.Add(grid);
		Unroll(grid);
	}

	public void RemoveGrid(GridLayoutGroup grid)
	{
		grids.Remove(grid);
	}

	void Unroll(GridLayoutGroup grid)
	{
		bool isWide = Screen.width > Screen.height;
		grid.constraintCount = isWide ? portraitColumns * 2 : portraitColumns;
	}
}
