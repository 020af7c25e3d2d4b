/*
 * Keeps an Animator bool true each frame until a chosen meta-game flag shows the feature was used,
 * and records that use through OnUsed.
 */
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class TeaseOnce : MonoBehaviour
{
    [SerializeField] Flag flagToCheck;
    [SerializeField] string animFlag;
    Animator anim;

    enum Flag
    {
        RegenTutorial
    };

    public bool IsUsedEver
    {
        get
        {
            switch (flagToCheck)
            {
                case Flag.RegenTutorial:
                    return MetaGameService.Instance.IsMadlibEverRegened;
            }

            // Flags without a case read as never used, keeping the tease on.
            return false;
        }
    }

    public void OnUsed()
    {
        switch (flagToCheck)
        {
            case Flag.RegenTutorial:
                MetaGameService.Instance.MarkMadlibRegen();
                break;
        }
    }

    void Awake ()
    {
        anim = GetComponent<Animator>();
    }

    void Update()
    {
        // Polled every frame, so the tease stops once the flag is set anywhere.
        anim.SetBool(animFlag, !IsUsedEver);
    }
}
