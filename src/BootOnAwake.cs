/*
 * Loads the scene named DefaultScene as soon as this object wakes.
 */
using UnityEngine;

public class BootOnAwake : MonoBehaviour
{
    private void Awake()
    {
        UnityVersionHelpers.LoadLevel("DefaultScene");
    }
}
