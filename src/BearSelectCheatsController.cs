/*
 * Holds a header label and a list of header strings that can be set in the Inspector, and defines
 * no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

internal class BearSelectCheatsController : MonoBehaviour
{
  [SerializeField]
  private Text header;
  [SerializeField]
  private string[] headerText;
}
