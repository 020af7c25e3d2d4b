/*
 * Setting Affinity shows its name in upper case with its icon from the map; the property has no
 * getter.
 */
using UnityEngine;
using UnityEngine.UI;

public class AffinityView : MonoBehaviour {
	[SerializeField] private Text label;
	[SerializeField] private Image icon;
	[SerializeField] private AffinitiesMap iconMap;

	public Affinity Affinity {
		set {
			label.text = value.ToString().ToUpper();
			icon.sprite = iconMap.GetSpriteForAffinity(value);
		}
	}
}
