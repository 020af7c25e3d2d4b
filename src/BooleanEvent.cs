/*
 * A serializable UnityEvent with one bool argument, so handlers can be set in the Inspector.
 */
using UnityEngine.Events;

[System.Serializable]
public class BooleanEvent : UnityEvent<bool>
{
}
