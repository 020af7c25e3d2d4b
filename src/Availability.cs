/*
 * Holds the two-value availability status that video ad providers pass to callbacks.
 */
using UnityEngine;

public class Availability
{
    public enum Status
    {
        Available, Unavailable
    }
}
