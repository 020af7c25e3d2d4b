using UnityEngine;
using UnityEngine.UI;
/// <summary>
/// Empty component with no state; its Start and Update do nothing.
/// </summary>
public class filler : MonoBehaviour
{
	// Use this for initialization
	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void Update ()
	{
	
	}
}
