/*
 * Spawns board pieces (bears, letters, stars, bombs and rocks) and floating text from the
 * "BoardElements" SpawnPool. It tracks what it hands out so that everything can be cleared at once
 * on match start, on return to menu or on quit. Every tile goes through AppearTile, which
 * initializes it and wires two hooks. The tile's onDisappear despawns it back to the pool, and the
 * reset component's ResetStarted drops it from the tracking list. DisappearAll and IsSpawned work
 * off that list, so tiles made with forceNew, which skip the list, are never cleared by them.
 */
using System;
using System.Collections.Generic;
using PathologicalGames;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VeldeNia.Common;

public class BoardElementFactory : MonoBehaviour
{
    private SpawnPool pool;

    [SerializeField]
    private GameObject alphaLetterPrefab;

    [SerializeField]
    private GameObject alphaRockPrefab;

    [SerializeField]
    private GameObject alphaStarPrefab;

    [SerializeField]
    private GameObject alphaBombPrefab;

    [SerializeField]
    private GameObject floatingTextPrefab;

    [SerializeField]
    private GameObject alphaBearPrefab;

    /// <summary>
    /// Pooled tiles handed out and not yet reset; entries leave only through OnElementReset.
    /// </summary>
    private List<GameObject> allAppearedTiles = new List<GameObject>();
    /// <summary>
    /// Floating text still out; entries leave only through DisappearFloatingText.
    /// </summary>
    private List<GameObject> allAppearedFloatingText = new List<GameObject>();
    
    /// <summary>
    /// The pool is looked up on first use, so it only has to exist by the first spawn.
    /// </summary>
    private SpawnPool Pool
    {
        get
        {
            if (pool == null)
            {
                pool = PoolManager.Pools["BoardElements"];
            }

            return pool;
        }
    }

    private void OnApplicationQuit()
    {
        DisappearAll();
    }

    private void Start()
    {
        // Both events clear the board, so a new match starts without leftover pieces.
        SingletonBehaviour<AlphaGame>.Instance.ReturningToMenu += DisappearAll;
        SingletonBehaviour<AlphaGame>.Instance.StartingMatch += OnMatchStart;
    }

    private void OnMatchStart(AlphaMatchDefinition def)
    {
        DisappearAll();
    }

    public AlphaBear AppearAlphaBear(int x, int y, int width, int height, 
                                     Transform container, bool forceNew = false)
    {
        var go = AppearTile(x, y, width, height, alphaBearPrefab.transform, container, forceNew)
            .gameObject;

        go.name = "Bear " + x + "," + y;

        var animator = go.GetComponent<Animator>();
        // CullUpdateTransforms lets the animator skip transform writes while the bear's renderers
        // are not visible.
        animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;

        return go.GetComponent<AlphaBear>();
    }

    public AlphaLetter AppearAlphaLetter(int x, int y, int turnsToLive, string characters, 
                                         Transform container, AlphaLetter.Attributes attributes = AlphaLetter.Attributes.None)
    {
        var go = AppearTile(x, y, 1, 1, alphaLetterPrefab.transform, container)
            .gameObject;

        go.name = "Letter \"" + characters + "\" " + x + "," + y;

        var letter = go.GetComponent<AlphaLetter>();
        letter.Characters = characters;
        letter.TurnsToLive = turnsToLive;
        letter.TheAttributes = attributes;
        // OnAppeared runs after the characters, lifetime and attributes are set, so it sees the
        // final values.
        letter.OnAppeared();

        return letter;
    }

    public AlphaStar AppearAlphaStar(int x, int y, Transform container)
    {
        var go = AppearTile(x, y, 1, 1, alphaStarPrefab.transform, container)
            .gameObject;

        go.name = "Star " + x + "," + y;

        var star = go.GetComponent<AlphaStar>();

        return star;
    }

    public AlphaBomb AppearAlphaBomb(int x, int y, Transform container)
    {
        var go = AppearTile(x, y, 1, 1, alphaBombPrefab.transform, container)
            .gameObject;

        go.name = "Bomb " + x + "," + y;

        var bomb = go.GetComponent<AlphaBomb>();

        return bomb;
    }

    public AlphaRock AppearAlphaRock(int x, int y, string characters, 
                                     Transform container)
    {
        var go = AppearTile(x, y, 1, 1, alphaRockPrefab.transform, container)
            .gameObject;

        go.name = "Rock " + x + "," + y;

        var rock = go.GetComponent<AlphaRock>();
        rock.Characters = characters;
        
        return rock;
    }

    /// <summary>
    /// Overload that uses white text.
    /// </summary>
    public GameObject AppearFloatingText(Transform colocate, string text, Transform container)
    {
        return AppearFloatingText(colocate, text, container, Color.white);
    }
    
    public GameObject AppearFloatingText(Transform colocate, string text, Transform container, Color textColor)
    {
        // Floating text is pooled but gets no tile hooks, so it has to be returned with
        // DisappearFloatingText.
        var go = Pool.Spawn(floatingTextPrefab.transform).gameObject;
        go.name = "Floater \"" + text + "\"";

        allAppearedFloatingText.Add(go);

        go.transform.SetParent(container, true);
        go.transform.position = colocate.position;
        go.transform.localScale = Vector3.one;
        // A pooled object can come back with the alpha from its last use, so the canvas group and
        // image are restored to fully opaque on every spawn.
        go.GetComponent<CanvasGroup>().alpha = 1;

        var image = go.GetComponent<Image>();
        image.color = image.color.SetA(1f);

        Text textComponent = go.GetComponentInChildren<Text>();
        textComponent.text = text;
        textComponent.color = textColor;

        return go;
    }

    private AlphaTile AppearTile(int x, int y, int width, int height,
                                 Transform prefab, Transform container, bool forceNew = false)
    {
        GameObject instance = null;
        // forceNew skips the pool and the tracking list, but the object still gets the despawn
        // hook below.
        if (forceNew)
        {
            instance = Instantiate(prefab).gameObject;
        }
        else
        {
            instance = Pool.Spawn(prefab).gameObject;
            allAppearedTiles.Add(instance);
        }

        instance.transform.SetParent(container, true);

        var tile = instance.GetComponent<AlphaTile>();
        tile.Initialize(gameObject, x, y, width, height);

        // Clearing first keeps a reused pooled instance from collecting one despawn listener per
        // spawn.
        tile.onDisappear.RemoveAllListeners();
        tile.onDisappear.AddListener(() => DespawnTile(instance));

        var resetAnim = instance.GetComponent<ResetAnimBeforeDisappear>();
        resetAnim.ResetStarted += OnElementReset;

        return tile;
    }

    public bool IsSpawned(GameObject element)
    {
        // False for forceNew tiles and for tiles that have already started their reset.
        return allAppearedTiles.Contains(element);
    }

    public void ForceDisappear(GameObject element)
    {
        var resetAnim = element.GetComponent<ResetAnimBeforeDisappear>();
        resetAnim.ResetThenDisappear();
    }
    
    public void DisappearFloatingText(GameObject textObject)
    {
        textObject.transform.SetParent(Pool.transform, true);
        Pool.Despawn(textObject.transform);

        allAppearedFloatingText.Remove(textObject);
    }

    public void DisappearAll()
    {
        Debug.Log("disappearing all");
        
        // Each ForceDisappear must lead, through ResetStarted, to OnElementReset removing the head
        // entry, or this loop does not advance.
        while (allAppearedTiles.Count > 0)
        {
            ForceDisappear(
                          allAppearedTiles[0]);
						  }
        // This loop ends because DisappearFloatingText removes each head entry.
        while(allAppearedFloatingText.Count > 0)
        {
            DisappearFloatingText(allAppearedFloatingText[0]);
        }
    }

    public void RepairDestroyedElement(GameObject element)
    {
        OnElementReset(element);
        pool.RepairDeletedSpawn(element.transform);
    }

    private void OnElementReset(GameObject resettingObject)
    {
        allAppearedTiles.Remove(resettingObject);
    }

    /// <summary>
    /// Static, so it fetches the pool from PoolManager directly instead of through Pool.
    /// </summary>
    private static void DespawnTile(GameObject tileObject)
    {
        if (Log.LogSpawns)
        {
            Debug.Log("despawning " + tileObject.name);
        }

        // Tiles with a toggle lose their handlers and go back switched off before returning to the
        // pool.
        var toggle = tileObject.GetComponent<AToggle>();
        if (toggle != null)
        {
            toggle.onToggle.RemoveAllListeners();
            toggle.isOn = false;
        }
        
        SpawnPool pool = PoolManager.Pools["BoardElements"];
        tileObject.transform.SetParent(pool.transform, true);
        pool.Despawn(tileObject.transform);
    }

    private void OnDestroy()
    {
        // Unsubscribes only while the AlphaGame singleton still exists.
        if (SingletonBehaviour<AlphaGame>.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.ReturningToMenu -= DisappearAll;
            SingletonBehaviour<AlphaGame>.Instance.StartingMatch -= OnMatchStart;
        }
    }
}
