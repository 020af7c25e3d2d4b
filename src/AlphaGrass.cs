/*
 * Keeps a grid of grass tiles on the corners of the board's cells, one more than the cells in each
 * direction, and picks each tile's sprite from which of the four cells around it are open. Board
 * events only mark the grid dirty. Update then either rebuilds every tile, creating missing ones
 * from the "Grass" pool first, or only the 3x3 corners around one changed cell, and then returns
 * to clean. The state starts as DirtyAll, so tiles exist before any single-cell update reads the
 * grid. OnDestroy sends the spawned tiles back to the pool.
 */
using UnityEngine;
using PathologicalGames;

public class AlphaGrass : MonoBehaviour
{
	public GameObject alphaGrassTilePrefab;
	private GridDictionary<AlphaGrassTile> grid;
	public AlphaBoard alphaBoard;
	SpawnPool pool;
	int dirtyX;
	int dirtyY;
	enum UpdateState
	{
		Clean,
		DirtyAll,
		DirtySpecific
	}
	/// <summary>
	/// A single remembered coordinate is enough because any second change before the next Update
	/// escalates to DirtyAll.
	/// </summary>
	UpdateState dirtyState = UpdateState.DirtyAll;
	
	void Start()
	{
		pool = PoolManager.Pools["Grass"];
		alphaBoard.DimensionChanged += MakeDirtyAll;
		alphaBoard.OnAlphaLettersChanged += MakeDirty;
		alphaBoard.OnAlphaBearsChanged += MakeDirty;
		alphaBoard.OnAlphaRocksChanged += MakeDirty;
		alphaBoard.OnBoardPopulated += OnBoardPopulated;
	}
	
	void OnDestroy()
	{
		if (alphaBoard != null)
		{
			alphaBoard.DimensionChanged -= MakeDirtyAll;
			alphaBoard.OnAlphaLettersChanged -= MakeDirty;
			alphaBoard.OnAlphaBearsChanged -= MakeDirty;
			alphaBoard.OnAlphaRocksChanged -= MakeDirty;
			alphaBoard.OnBoardPopulated -= OnBoardPopulated;
		}
		if (pool != null)
		{
			// Walks backwards because reparenting each child removes it from this transform and
			// shifts the indices of the children after it.
			for (int n = transform.childCount - 1; n >= 0; n--)
			{
				var child = transform.GetChild(n);
				pool.Despawn(child);
				child.SetParent(pool.transform, true);
			}
		}
	}
	
	void OnBoardPopulated (AlphaBoard.PopulationSource popSource)
	{
		MakeDirtyAll();
	}
	
	void MakeDirtyAll()
	{
		dirtyState = UpdateState.DirtyAll;
	}
	
	/// <summary>
	/// If the state is already dirty, the earlier coordinate would be lost, so the whole grid is
	/// redone. For example, two letter changes in one frame give DirtyAll.
	/// </summary>
	void MakeDirty(int x, int y)
	{
		dirtyX = x;
		dirtyY = y;
		if (dirtyState == UpdateState.Clean)
			dirtyState = UpdateState.DirtySpecific;
		else
			dirtyState = UpdateState.DirtyAll;
	}
	
	void EnsureTilesCreated()
	{
		if (grid == null)
		{
			var fullbounds = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.BoardBounds;
			// Max grows by one so the grid has room for the extra corner row and column at Max+1
			// that the loops below reach.
			var gridBounds = new VeldeNia.Common.IntBounds(fullbounds.Min, fullbounds.Max + VeldeNia.Common.Point.one);
			grid = new GridDictionary<AlphaGrassTile>(gridBounds);
		}
		
		var bounds = alphaBoard.Dimensions;
		for (int x = bounds.Min.x;  x <= bounds.Max.x+1;  x++) 
		for (int y = bounds.Min.y;  y <= bounds.Max.y+1;  y++)
		{
			// Tiles that already exist are kept, so this only fills gaps, such as after the board
			// grows.
			var existingTile = grid.getCell(x,y);
			if (existingTile != null) {
				continue;
			}
			var tileObj = pool.Spawn(alphaGrassTilePrefab.transform).gameObject;
			tileObj.name = "Grass " + x + "," + y;
			tileObj.transform.SetParent(transform, true);
			tileObj.transform.localScale = Vector3.one;
			
			// Offsetting by half a cell puts tile (x,y) on the corner shared by cells x-1..x and
			// y-1..y.
			Vector2 pos = alphaBoard.coordToPosition(x - 0.5f, y - 0.5f, 1.0f, 1.0f);
			Vector3 localPos = tileObj.transform.localPosition;
			localPos.x = pos.x;
			localPos.y = pos.y;
			tileObj.transform.localPosition = localPos;
			
			grid.setCell(x, y, tileObj.GetComponent<AlphaGrassTile>());
		}	
	}

	void Update()
	{
		if (dirtyState == UpdateState.Clean)
			return;
		
		if (dirtyState == UpdateState.DirtyAll)
		{
			EnsureTilesCreated();
	
			var bounds = alphaBoard.Dimensions;
			for (int x = bounds.Min.x;  x <= bounds.Max.x+1;  x++) 
			for (int y = bounds.Min.y;  y <= bounds.Max.y+1;  y++)
				UpdateTile(x,y);
		}
		else
		{
			for (int x = -1; x <= 1; x++)
			for (int y = -1; y <= 1; y++)
			{
				var x2 = dirtyX + x;
				var y2 = dirtyY + y;
				if (IsValidGrassTile(x2, y2))
					UpdateTile(x2, y2);
			}
		}
		
		dirtyState = UpdateState.Clean;
	}
	
	void UpdateTile(int x, int y)
	{
		var t = grid.getCell(x,y);
		int index = 0;
		// Each open neighbour sets one bit. For example, if only (x-1,y) and (x,y-1) are open,
		// then 1+8 gives sprite 9.
		if (OpenGrassOnCoord(x-1,y)) index += 1;
		if (OpenGrassOnCoord(x,y)) index += 2;
		if (OpenGrassOnCoord(x-1,y-1)) index += 4;
		if (OpenGrassOnCoord(x,y-1)) index += 8;
		
		t.SetSprite(index);
	}
	
	bool IsValidGrassTile(int x, int y)
	{
		var bounds = alphaBoard.Dimensions;
		return x >= bounds.Min.x && x <= bounds.Max.x+1 && y >= bounds.Min.y && y <= bounds.Max.y+1;
	}
	
	/// <summary>
	/// Cells outside the board count as closed. A letter whose object is inactive in the hierarchy
	/// counts as open, like an empty cell.
	/// </summary>
	bool OpenGrassOnCoord(int x, int y)
	{
		return alphaBoard.CoordInBounds(x, y) && 
				(alphaBoard.IsCellEmptyOrAlphaStarOrBomb(x, y) || 
				(alphaBoard.GetCell(x, y).GetComponent<AlphaLetter>() != null &&
				!alphaBoard.GetCell(x, y).gameObject.activeInHierarchy));
	}
}
