/*
 * Plays a sprite flipbook as a sequence of fireworks at random spots inside the parent rect. Each
 * burst uses the next shuffled colour, and bursts are separated by random pauses.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer), typeof(RectTransform))]
class FireworksFlickbook : MonoBehaviour
{
    [SerializeField]
    private Color[] colors;

    [SerializeField]
    private Sprite[] pages;

    [SerializeField]
    float framerate = 20;

    [SerializeField]
    float maxExplodeInterval = .1f;

    private SpriteRenderer spriter;

    IEnumerator exploder;

    public void ExplodeConsecutively(int times)
    {
        // Restarting stops the running sequence so only one coroutine drives the sprite.
        if (exploder != null)
        {
            StopCoroutine(exploder);
        }

        exploder = Explode(times);
        StartCoroutine(exploder);
    }

    void Awake()
    {
        spriter = GetComponent<SpriteRenderer>();
        spriter.enabled = false;
    }

    IEnumerator Explode(int times)
    {
        float frametime = 1f / framerate;

        RectTransform rectT = GetComponent<RectTransform>();
        // Positions are drawn inside the parent's RectTransform rect, so the parent must have one.
        Rect parentRect = rectT.parent.GetComponent<RectTransform>().rect;

        // Colours are reshuffled on each run and then cycled. For example, 3 colours and 5 bursts
        // use shuffled indices 0, 1, 2, 0, 1.
        colors.InPlaceShuffle(new UnityRandomGenerator());

        for (int explodeIndex = 0; explodeIndex < times; ++explodeIndex)
        {
            spriter.enabled = true;

            Vector2 newRandomPos = new Vector2(
                parentRect.x + parentRect.width * UnityEngine.Random.value,
                parentRect.y + parentRect.height * UnityEngine.Random.value);

            rectT.anchoredPosition = newRandomPos;
            spriter.color = colors[explodeIndex % colors.Length];

            for (int page = 0; page < pages.Length; ++page)
            {
                spriter.sprite = pages[page];

                // At the default framerate of 20, each page shows for 0.05 seconds.
                yield return new WaitForSeconds(frametime);
            }

            spriter.enabled = false;

            // The pause before the next burst is random, between 0 and maxExplodeInterval seconds.
            yield return new WaitForSeconds(UnityEngine.Random.value * maxExplodeInterval);
        }
    }
}
