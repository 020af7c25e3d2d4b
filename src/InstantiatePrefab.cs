/*
 * Spawns one copy of the assigned prefab in Awake, parents it under this object at zero local
 * position with identity rotation, and exposes that copy.
 */
using UnityEngine;

public class InstantiatePrefab : MonoBehaviour {

	public GameObject prefab;
    GameObject instantiatedPrefab;

    public GameObject InstantiatedPrefab{get{return instantiatedPrefab;}}

    void Awake() {
        GameObject instanceObject = Instantiate(prefab) as GameObject;
        instanceObject.transform.SetParent(this.transform, true);
        instanceObject.transform.localPosition = Vector3.zero;
        instanceObject.transform.localRotation = Quaternion.identity;
        this.instantiatedPrefab = instanceObject;
    }

}
