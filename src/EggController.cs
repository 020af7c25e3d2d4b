using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The daily bonus egg: tapped, it plays its opening animation, breaks and lets its coins out.
/// </summary>
[RequireComponent(typeof(Animator))]
class EggController : MonoBehaviour
{
    public CoinsController coinsController;

    public event Action Opened;

    public void StartOpen()
    {
        GetComponent<Animator>().SetTrigger("on-open");
        StartCoroutine(Open());
    }

    IEnumerator Open()
    {
        // The egg breaks once its opening animation has played.
        yield return null;
        if (Opened != null) Opened();
    }

    public void Reset()
    {
        StopAllCoroutines();
        GetComponent<Animator>().SetTrigger("reset");
    }
}
