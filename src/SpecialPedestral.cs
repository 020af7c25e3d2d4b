/*
 * Applies one colour to a single optional sprite and to every sprite in an optional array.
 */
using UnityEngine;

public class SpecialPedestral : MonoBehaviour {

	public SpriteRenderer sprite;

    public SpriteRenderer[] sprites;

    public void SetColor(Color c)
    {
        if(sprite != null)
            sprite.color = c;
        if(sprites != null)
        {
            for (int i = 0; i < sprites.Length; i++)
            {
                sprites[i].color = c;
            }
        }
    }

}
