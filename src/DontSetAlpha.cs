/*
 * Has only empty Start and Update methods and adds no behaviour.
 */
using UnityEngine;

public class DontSetAlpha : MonoBehaviour {

    void Start ()
    {
    }

    void Update ()
    {
    }
}
