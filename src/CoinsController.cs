/*
 * Drives a coin reward display. Setting a reward value shows or hides the coin visuals and writes
 * the amount into a UI text. StartAnimation fires a "burst" trigger on the Animator, which Awake
 * caches, so Awake must run first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof (Animator))]
class CoinsController : MonoBehaviour
{
    private Animator anim;
   

    [SerializeField]
    private GameObject coinRoot;

    [SerializeField]
    private SpriteRenderer coinGlow;

    [SerializeField]
    private Text coinValue;

    [SerializeField]
    private GameObject coinLabelRoot;


    /********************************************************************/
    public bool IsCoinExplosionEnabled
    {
        set
        {
            this.coinRoot.SetActive(value);
            this.coinGlow.enabled = value;
            this.coinLabelRoot.SetActive(value);
        }
    }

    /********************************************************************/
    public virtual void SetCoinRewardValue(int value)
    {
        // A reward of zero or less hides the coin, glow and label, but the label text is still
        // set.
        this.IsCoinExplosionEnabled = value > 0;
        this.CoinLabel = value;
    }

    /********************************************************************/
    public void StartAnimation()
    {
        this.anim.SetTrigger("burst");
    }


    /**********************PROPERTIES & GETTERS**************************/
    public int CoinLabel
    {
        get
        {
            // Reads the number back from the displayed text, so this throws if the text is not a
            // valid integer.
            return Int32.Parse(this.coinValue.text);
        }
        set
        {
            this.coinValue.text = value.ToString();
        }
    }

    /********************************************************************/
    protected Transform LabelRoot
    {
        get
        {
            return this.coinLabelRoot.transform;
        }
    }

    /*******************************************************************/
    private void Awake()
    {
        // RequireComponent ensures an Animator is present on this object to fetch.
        this.anim = GetComponent<Animator>();
    }

    /********************************************************************/
}
