/*
 * Spins the object about its local z axis by turnsPerSecond full turns per second of scaled game
 * time; 0.5 gives 180 degrees per second.
 */
using UnityEngine;

public class RotateObject : MonoBehaviour
{
    public float turnsPerSecond = 1f;

    private void Update()
    {
        Quaternion rotation = transform.localRotation;
        Vector3 euler = rotation.eulerAngles;
        euler.z += Time.deltaTime * turnsPerSecond * 360f;
        rotation.eulerAngles = euler;
        transform.localRotation = rotation;
    }
}
