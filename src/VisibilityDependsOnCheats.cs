/*
 * Destroys its game object on wake, so it never appears.
 */
using UnityEngine;

public class VisibilityDependsOnCheats : MonoBehaviour
{
    void Awake()
    {
        Destroy(gameObject);
    }
}
