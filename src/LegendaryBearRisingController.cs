/*
 * Plays the rising sound and animator trigger, and separately notifies subscribers when the bear
 * should be instantiated.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Animator))]
internal class LegendaryBearRisingController : MonoBehaviour
{
    [SerializeField]
    public CoinsController coinsController;

    public event Action OnInstantiateBear;

    private Animator anim;

    private void Awake()
    {
        anim = GetComponent<Animator>();
    }

    public void StartAnimation()
    {
        SingletonBehaviour<SoundManager>.Instance.LegendaryBearRising.Play();
        // Relies on anim, which Awake assigns.
        anim.SetTrigger("start");
    }

    public void InstantiateBear()
    {
        // Skipped when nothing subscribed.
        if (OnInstantiateBear != null)
        {
            OnInstantiateBear();
        }
    }
}
