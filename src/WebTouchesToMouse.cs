/*
 * Raycasts each touch from this object's camera against 2D colliders and sends mouse messages to
 * the hit object, so OnMouse handlers respond to touch. lastHitObject holds the pressed object and
 * lastMoveObject the one under the touch, both shared by all touches.
 */
using UnityEngine;

public class WebTouchesToMouse : MonoBehaviour {
	private GameObject lastHitObject;
	private GameObject lastMoveObject;

	private void Awake() {
		Debug.LogWarning("Using WebTouchesToMouse script in a platform that supports mouse events - are you sure you know what you're doing?");
	}

	private void Update()
	{
		for (var i = 0; i < Input.touchCount; ++i) {
			var ray = GetComponent<Camera>().ScreenPointToRay(Input.GetTouch(i).position);
			var _2dHit = Physics2D.Raycast(ray.origin, ray.direction);
			if (_2dHit.collider == null) {
				//this touch is just flying through space
				if (lastMoveObject != null) {
					lastMoveObject.SendMessage("OnMouseExit");
				}
				lastMoveObject = null;
				// A touch ending off any collider just clears the press, sending no up message.
				if (Input.GetTouch(i).phase == TouchPhase.Ended) {
					lastHitObject = null;
				}
			} else {
				GameObject hitObject = _2dHit.transform.gameObject;
				switch (Input.GetTouch(i).phase) {
				case TouchPhase.Began:
					// A new press is ignored while another object is still held down.
					if (lastHitObject == null) {
						lastHitObject = hitObject;
						lastMoveObject = hitObject;
						hitObject.SendMessage("OnMouseDown", SendMessageOptions.DontRequireReceiver);
					}
					break;
				case TouchPhase.Moved:
					if (lastHitObject != null){
						if (lastMoveObject != hitObject) {
							hitObject.SendMessage("OnMouseEnter");
							if (lastMoveObject != null) {
								lastMoveObject.SendMessage("OnMouseExit", SendMessageOptions.DontRequireReceiver);
							}	
						}
						lastMoveObject = hitObject;
					}
					break;
				case TouchPhase.Ended:
					// The up-as-button message goes only when the touch ends on the object it
					// pressed.
					if (lastHitObject == hitObject) {
						hitObject.SendMessage("OnMouseUpAsButton", SendMessageOptions.DontRequireReceiver);						
					}
					hitObject.SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
					lastHitObject = null;
					lastMoveObject = null;
					break;
				}
			}
		}
	}
}
