/*
 * Builds a width×height grid of tile sprites centred on this transform, choosing corner, edge or
 * centre sprites by position, nine-slice style. Create rebuilds only when the size differs from
 * the last build. Clear destroys the tiles and resets the remembered size so the next Create
 * rebuilds. The tiles are handed to the parent IsometricSorter whenever it requests renderers, and
 * it is told to recapture after each build. Outside play mode, Update calls Create every frame, so
 * size edits rebuild in the editor.
 */
using System.Collections.Generic;
using UnityEngine;

public class ScaleGrid : MonoBehaviour
{
    public SpriteRenderer tilePrefab;

    public Sprite tl;
    public Sprite t;
    public Sprite tr;
    public bool isTRMirror;
    public Sprite l;
    public Sprite c;
    public Sprite r;
    public bool isRMirror;
    public Sprite bl;
    public Sprite b;
    public Sprite br;
    public bool isBRMirror;

    private int oldWidth;
    public int width;
    private int oldHeight;
    public int height;
    List<Renderer> sprites = new List<Renderer>();
    IsometricSorter sorter;

    AlphaBear parentAlphabear;

	private void Awake()
    {
        sorter = GetComponentInParent<IsometricSorter>();
        // Requires an IsometricSorter on this object or a parent; without one this line throws.
        sorter.RenderersRequested += ProvideRenderers;
    }

    private void Update()
    {
        if (!Application.isPlaying)
            Create(parentAlphabear);
    }


    private void OnDisable()
    {
        Clear();
    }

    private void OnEnable()
    {
    }

    public void Create(AlphaBear parentAlphabear)
    {
        this.parentAlphabear = parentAlphabear;
        // The parent bear is stored even when the rebuild is skipped.
        if (oldWidth == width && oldHeight == height)
        {
            return;
        }

        Clear();

        // The centre sprite's bounds set the tile size; without it nothing is built and the size
        // stays -1, so every later call tries again.
        if(c == null)
        {
            return;
        }

        float tileSizeX = c.bounds.size.x;
        float tileSizeY = c.bounds.size.y;

        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                Vector3 scale = Vector3.one; 

                var spr = Instantiate(tilePrefab);
                // Corners are tested before edges, so a 1-wide grid takes the left-hand sprites
                // and a 1×1 grid gets only bl.
                if (x == 0 && y == 0)
                    spr.sprite = bl;
                else if (x == width - 1 && y == 0)
                {
                    spr.sprite = br;
                    if(isBRMirror)
                        scale.x *= -1;
                }
                else if (x == 0 && y == height - 1)
                    spr.sprite = tl;
                else if (x == width - 1 && y == height - 1)
                {
                    spr.sprite = tr;
                    if (isTRMirror)
                        scale.x *= -1;
                }
                else if (y == 0)
                    spr.sprite = b;
                else if (x == 0)
                    spr.sprite = l;
                else if (x == width - 1)
                {
                    spr.sprite = r;
                    if(isRMirror)
                        scale.x *= -1;
                }
                else if (y == height - 1)
                    spr.sprite = t;
                else
                    spr.sprite = c;

                spr.transform.SetParent(transform, true);
                // Offsets are centred on the grid; example: width 3 and tile width 1 give x
                // positions -1, 0 and 1.
                spr.transform.localPosition = new Vector3((x - (width - 1) / 2f) * tileSizeX, (y - (height - 1) / 2f) * tileSizeY, 0);
                // A mirrored tile keeps a positive scale and is instead registered with the parent
                // bear as a forced-rotation sprite; without a parent bear the flip is dropped.
                if (scale.x < 0)
                {
                    scale.x = 1;
                    if (parentAlphabear != null)
                        parentAlphabear.AddForcedRotationSprite(spr);
                }
                // Scaling by 1.01 makes neighbouring tiles overlap slightly.
                spr.transform.localScale = scale * 1.01f;
                spr.transform.localRotation = Quaternion.identity;
                // DontSave keeps the generated tiles out of saved scenes when built in the editor.
                spr.gameObject.hideFlags = HideFlags.DontSave;

                sprites.Add(spr);
            }
        }

        oldWidth = width;
        oldHeight = height;

        // Makes the sorter collect renderers again, which calls ProvideRenderers with the new
        // tiles.
        sorter.RecaptureAllRenderers();
    }

    private void ProvideRenderers(List<Renderer> renderers) {
        renderers.AddRange(sprites);
    }

    private void OnDestroy()
    {
        Clear();

        if (sorter != null) {
            sorter.RenderersRequested -= ProvideRenderers;
        }
    }

    public void ForgetSprites()
    {
        // With c null, later Create calls build nothing until sprites are assigned again.
        tl = t = tr = l = c = r = bl = b = br = null;
        foreach (SpriteRenderer spr in sprites)
        {
            spr.sprite = null;
        }
    }

    public void Clear()
    {
        foreach (Renderer renderer in sprites)
        {

            if (parentAlphabear != null)
                parentAlphabear.RemoveForcedRotationSprite(renderer as SpriteRenderer);
            // Destroy is deferred to the end of the frame, so deactivating first hides the tile at
            // once.
            renderer.gameObject.SetActive(false);
            Destroy(renderer.gameObject); 
        }
        sprites.Clear();

        // -1 never equals a real size, so the next Create rebuilds even at the same width and
        // height.
        oldWidth = -1;
        oldHeight = -1;
    }
}
