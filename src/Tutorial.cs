using UnityEngine;

/// <summary>
/// The first match's guided steps, switched on by AlphaMatch for the tutorial event.
/// </summary>
public class Tutorial : MonoBehaviour
{
}
