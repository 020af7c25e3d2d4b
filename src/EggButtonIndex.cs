/*
 * Shows the sprite for an unopened egg's tier and plays randomly chosen idle animations for as
 * long as the object lives. Awake caches the button and animator and starts the idle loop. The
 * loop first waits a random 0.5 to 1.5 s, then repeatedly sets a random idle index, fires the idle
 * trigger and waits a random time within idlePauseRange.
 */
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class EggButtonIndex : MonoBehaviour
{
    [SerializeField]
    EggTiersMap tiersMap;
    [SerializeField]
    Image eggImage;
    Animator anim;
    [SerializeField]
    Vector2 idlePauseRange;
    [SerializeField]
    int idleCount;

    public Button Button { get; private set; }
    public MetaGameService.UnopenedEgg EggDetails { get; private set; }

    public void SetEgg(MetaGameService.UnopenedEgg newEgg)
    {
        var skin = tiersMap.GetSkinForTier(newEgg.Tier);
        eggImage.sprite = skin.Whole;
        EggDetails = newEgg;
    }

    void Awake()
    {
        // Button is not required by the attribute, so GetComponent leaves the property null if no
        // Button is attached.
        Button = GetComponent<Button>();
        anim = GetComponent<Animator>();
        StartCoroutine(Idle());
    }

    IEnumerator Idle()
    {
        float initialPause = Random.Range(0.5f, 1.5f);
        yield return new WaitForSeconds(initialPause);
        while (true)
        {
            // The int overload excludes the upper bound, so indices run from 0 to idleCount - 1.
            int nextIdleAnim = Random.Range(0, idleCount);
            anim.SetFloat("idle-index", nextIdleAnim);
            anim.SetTrigger("on-idle");
            float idlePause = Random.Range(idlePauseRange.x, idlePauseRange.y);
            yield return new WaitForSeconds(idlePause);
        }
    }
}
