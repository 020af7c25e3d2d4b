/*
 * Each frame fits an orthographic camera to a canvas: its size is half the canvas height times the
 * scale factor, and it is centered on the canvas, keeping its z.
 */
using UnityEngine;

public class CanvasCamera : MonoBehaviour {
 
 	public GameObject canvas;
 
	// Update is called once per frame
	void Update () {
 		GetComponent<Camera>().orthographicSize = canvas.GetComponent<RectTransform>().rect.height / 2 * canvas.GetComponent<Canvas>().scaleFactor;
		transform.position = new Vector3(canvas.GetComponent<RectTransform>().rect.width / 2 * canvas.GetComponent<Canvas>().scaleFactor, canvas.GetComponent<RectTransform>().rect.height / 2 * canvas.GetComponent<Canvas>().scaleFactor, transform.position.z);
	}
}
