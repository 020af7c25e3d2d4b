/*
 * Holds one bear's name label and its two description labels.
 */
using UnityEngine;
using UnityEngine.UI;

public class BearDetailsEntry : MonoBehaviour
{
	public Text BearNameText;

	public Text desc1;

	public Text desc2;
}
