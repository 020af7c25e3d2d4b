/*
 * Creates one skinned bear under this object on Awake, optionally swaps its animator controller,
 * and leaves it hidden. Show and Hide then toggle its active state.
 */
using UnityEngine;

public class BearSpawner : MonoBehaviour
{
    [SerializeField]
    private RuntimeAnimatorController optionalAnimOverride;
    [SerializeField]
    private GameObject prefab;
    [SerializeField]
    private SkinAlphaBear skin;

    public AlphaBear Bear
    {
        get;
        private set;
    }

    public void Show()
    {
        Bear.gameObject.SetActive(true);
    }

    public void Hide()
    {
        Bear.gameObject.SetActive(false);
    }

    public bool IsBearVisible
    {
        get
        {
            // Reads activeSelf, so the bear counts as visible even while a parent is inactive.
            return Bear != null && Bear.gameObject != null && Bear.gameObject.activeSelf;
        }
    }

    private void Awake()
    {
        Bear = GameObject.Instantiate<GameObject>(prefab).GetComponent<AlphaBear>();

        skin.Apply(Bear);

        var tile = Bear.GetComponent<AlphaTile>();
        // The tile gets no owner, position 0,-200 and a 2 by 2 size.
        tile.Initialize(null, 0, -200, 2, 2);

        var t = Bear.transform;
        // Parenting keeps the world pose, and the next lines then replace the local pose outright.
        t.SetParent(transform, true);
        t.localPosition = Vector3.one;
        t.localScale = Vector3.one;
        t.localRotation = Quaternion.identity;

        if (optionalAnimOverride != null)
        {
            Bear.GetComponent<Animator>().runtimeAnimatorController = optionalAnimOverride;
            Bear.GetComponent<BearAnimationMediator>().enabled = false;
        }

        Hide();
    }
}
