/*
 * On pointer down, invokes downEvent first, then opens URL with Application.OpenURL if URL is
 * non-empty.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class VeldeNiaOpenURL : MonoBehaviour, IPointerDownHandler {
	public UnityEvent downEvent;

	public string URL;
	public static void OpenURL(string url){
		Application.OpenURL (url);
	}

	public void OnPointerDown(PointerEventData eventData){
		downEvent.Invoke ();
		if (!string.IsNullOrEmpty(URL)) {
			OpenURL(URL);
		}
	}

}
