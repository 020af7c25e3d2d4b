using UnityEngine;

/// <summary>
/// Empty component with no state or behaviour of its own.
/// </summary>
public class AlphaStar : MonoBehaviour
{
  public AlphaStar (): base ()
  {
  }

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
