/*
 * Copies the sibling AButton's Interactable into the Animator's "active" bool every frame, and
 * sets "pulse" on request.
 */
using UnityEngine;

public class AbuttonMediator : MonoBehaviour {

	void Start() {

	}
	
	void Update() {
		GetComponent<Animator>().SetBool("active", GetComponent<AButton>().Interactable);
	}

	public void SetPulse(bool pulse) {
		GetComponent<Animator>().SetBool("pulse", pulse);
	}
}
