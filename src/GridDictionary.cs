/*
 * Stores cells in a 2D array addressed by world coordinates, shifting each point by the bounds'
 * minimum corner to get an array index.
 */
using UnityEngine;
using VeldeNia.Common;


public class GridDictionary<CellType> where CellType : class
{
	IntBounds bounds;

	CellType[,] grid;

	// WORLD COORDS FOR THIS
	public GridDictionary(IntBounds inclusiveBounds)
	{	
		this.bounds = inclusiveBounds;
		Point incSize = this.bounds.IncSize;
		this.grid = new CellType[incSize.x, incSize.y];
	}

	public CellType getCell(int x, int y)
	{
		return this.getCell(new Point(x,y));
	}

	public CellType getCell(Point worldPos)
	{
		Point idxPos = this.coordToKey(worldPos);
		return grid[idxPos.x, idxPos.y];
	}
	
	public void setCell(int x, int y, CellType alphaTile)
	{
		Point key = this.coordToKey(x,y);
		grid[key.x, key.y] = alphaTile;
	}

	public Point coordToKey(int worldX, int worldY)
	{
		return coordToKey(new Point(worldX,worldY));
	}
	
	public Point coordToKey(Point worldPos)
	{
		// For example, with Min (-2, 3), world (0, 5) maps to index (2, 2); a point outside the
		// array throws IndexOutOfRangeException on access.
		return new Point(worldPos.x - this.bounds.Min.x,
		                 worldPos.y - this.bounds.Min.y);
	}
	
}
