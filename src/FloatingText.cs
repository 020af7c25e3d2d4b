/*
 * Moves its transform 30 units upward over 1.5 seconds on Awake, using a relative HOTween tween.
 */
using UnityEngine;
using Holoville.HOTween;
using Holoville.HOTween.Core;

public class FloatingText : MonoBehaviour
{

    void Awake()
    {
        HOTween.To(transform, 1.5f, "position", new Vector3(0, 30, 0), true);
    }

    void Update()
    {
    }
}
