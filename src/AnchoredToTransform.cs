using UnityEngine;

/// <summary>
/// Copies another transform's world position every frame; anchoredTo must be set before enabling,
/// or Update throws.
/// </summary>
public class AnchoredToTransform : MonoBehaviour {

	[SerializeField]
	private Transform anchoredTo;

	public void SetAnchoredTo(Transform t) {
		anchoredTo = t;

		// When inactive, the snap happens later in OnEnable instead.
		if (gameObject.activeInHierarchy) {
			Update();
		}
	}

	// Use this for initialization
	void OnEnable () {
		// Doesn't take effect until next Update, so call it here as well
		Update();
	}
	
	// Update is called once per frame
	void Update () {
		transform.position = anchoredTo.position;
	}
}
