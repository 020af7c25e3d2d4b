using UnityEngine;

/// <summary>
/// Explains the first rock of the first match, switched on by AlphaMatch for the tutorial event.
/// </summary>
public class TutorialFirstRock : MonoBehaviour
{
}
