/*
 * Exposes a float offset as an integer; the cast truncates toward zero.
 */
using UnityEngine;

class IsometricOffset : MonoBehaviour {

    public float animatedOffset = 0;

    public int Offset {
        get {
            return (int)animatedOffset;
        }
    }

}
