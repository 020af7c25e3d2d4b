/*
 * Holds references to a role label and a name label for one line entry.
 */
using DarkConfig;
using UnityEngine;
using UnityEngine.UI;


public class LinePrefab : MonoBehaviour {



	[SerializeField]
	public Text RoleText;

	[SerializeField]
	public Text NameText;



	public int test;
}
