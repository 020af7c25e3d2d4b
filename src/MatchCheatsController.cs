/*
 * Declares an internal MonoBehaviour component with no fields or methods.
 */
using UnityEngine;

internal class MatchCheatsController : MonoBehaviour {
}
