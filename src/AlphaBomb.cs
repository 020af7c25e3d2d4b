/*
 * A Unity component whose Start and Update methods contain no code.
 */
using UnityEngine;

public class AlphaBomb : MonoBehaviour {

	void Start () {
	
	}
	
	void Update () {
	
	}
}
