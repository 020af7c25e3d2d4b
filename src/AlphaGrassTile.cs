/*
 * Shows the sprite that AlphaGrass picks by neighbour index, and turns the renderer off when that
 * list entry is empty.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class AlphaGrassTile : MonoBehaviour
{
	public List<Sprite> sprites;
	SpriteRenderer grassRenderer;
	
	void Awake()
	{
		grassRenderer = GetComponent<SpriteRenderer>();
	}
	
	void Update()
	{
	}
	
	public void SetSprite(int index)
	{
		// The index must be within the sprites list. A null entry hides the tile instead of
		// drawing nothing.
		grassRenderer.enabled = sprites[index] != null;
		grassRenderer.sprite = sprites[index];
	}
}
