/*
 * Makes a pooled tile play its reset animation back to idle before AlphaTile.Disappear is called,
 * and reports tiles that skipped this. ResetThenDisappear notifies ResetStarted listeners, then
 * either disappears at once for an inactive object or runs Execute. Execute moves the tile
 * off-screen, unparents it and waits for the idle state before disappearing. isClean is set before
 * every Disappear call and cleared by OnSpawned, and OnDespawned throws when it is unset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(AlphaTile))]
[RequireComponent(typeof(Animator))]
class ResetAnimBeforeDisappear : MonoBehaviour
{
    [SerializeField] string resetTriggerName;
    [SerializeField] string idleStateName;
    bool isResetting;
    bool isClean;

    public event Action<GameObject> ResetStarted;

    /// <summary>
    /// Perform visible animation if appearing, otherwise immediately disappear.
    /// </summary>
    public void ResetThenDisappear ()
    {
        if (Log.LogSpawns)
            Debug.Log("attempting reset " + gameObject.name + " when resetting: " + isResetting);

        // A second call during a running reset is ignored, so Disappear runs once per reset.
        if (isResetting)
            return;

        if (ResetStarted != null)
        {
            ResetStarted(gameObject);
            // Subscribers are dropped after one notification; a later reset raises the event only
            // for new subscribers.
            ResetStarted = null;
        }

        // An inactive object cannot start coroutines, so it skips the animation and disappears
        // straight away.
        if (!gameObject.activeSelf)
        {
            if (Log.LogSpawns)
                Debug.Log("...immediately disappearing");
            isClean = true;
            CallDisappear();
        }
        else
        {
            if (Log.LogSpawns)
                Debug.Log("...resetting");
            StartCoroutine(Execute());
        }
    }

    void OnSpawned ()
    {
        isClean = false;
    }

    void OnDespawned ()
    {
        // Despawning is only allowed after a reset finished; isClean is set then and
        // cleared on spawn.
        if (!isClean)
            throw new UnityException("despawning bear " + gameObject.name + " without resetting");
    }

    /// <summary>
    /// On quit, any tile still spawned is forced out through the factory.
    /// </summary>
    void OnApplicationQuit ()
    {
        var factory = SingletonBehaviour<AlphaGame>.Instance.boardElements;
        if (factory.IsSpawned(gameObject))
            factory.ForceDisappear(gameObject);
    }

    void OnDestroy ()
    {
        // Destroying a tile that is still spawned is logged together with the current screen and
        // its root-first hierarchy path (for example Root/Board/Tile), and then the factory
        // repairs its records.
        if (SingletonBehaviour<AlphaGame>.HasInstance && SingletonBehaviour<AlphaGame>.Instance.boardElements.IsSpawned(gameObject))
        {
            string screenName = SingletonBehaviour<AlphaMenu>.HasInstance
                ? SingletonBehaviour<AlphaMenu>.Instance.OpenScreens.GetCurrentScreenName()
                : "(null)";
            var hierarchyElements = new List<string>();
            for (var waypoint = transform; waypoint != null; waypoint = waypoint.parent)
            {
                hierarchyElements.Insert(0, waypoint.gameObject.name);
            }
            string hierarchyPath = string.Join("/", hierarchyElements.ToArray());
            Debug.LogError("spawned element is being destroyed: " + hierarchyPath + " near screen " + screenName, gameObject);
            SingletonBehaviour<AlphaGame>.Instance.boardElements.RepairDestroyedElement(gameObject);
        }
    }

    IEnumerator Execute ()
    {
        isResetting = true;

        var animator = GetComponent<Animator>();
        animator.SetTrigger(resetTriggerName);
        // AlwaysAnimate keeps the state machine advancing although the tile is moved out of view.
        // Otherwise culling could stop it from ever reaching idle.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // Moved far off and detached with its world position kept, so the reset plays unseen and
        // independently of its former parent.
        transform.position = Vector3.one * 10000f;
        transform.SetParent(null, true);

        if (Log.LogSpawns)
            Debug.Log("...awaiting idle");
        while (!animator.GetCurrentAnimatorStateInfo(0).IsName(idleStateName))
            yield return null;

        if (Log.LogSpawns)
            Debug.Log("completed reset on " + gameObject.name);
        // The trigger is cleared so it cannot fire again when the tile is reused.
        animator.ResetTrigger(resetTriggerName);
        isClean = true;
        CallDisappear();
        isResetting = false;
    }

    void CallDisappear ()
    {
        var owningTile = GetComponent<AlphaTile>();
        owningTile.Disappear();
    }
}
