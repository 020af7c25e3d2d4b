/*
 * Shows a chosen bear's upper-cased name and its two description lines. When bearAnchor is set, it
 * also shows a 2x2 bear model that is created once, reused across calls and reskinned each time.
 * Clear returns the model through boardElements.
 */
using UnityEngine;
using UnityEngine.UI;

internal class BearDetailsView : MonoBehaviour
{
	[SerializeField]
	private RectTransform bearAnchor;

	[SerializeField]
	private Text nameLabel;

	[SerializeField]
	private Text descLabel;

	private AlphaBear bearInstance;

	public void SetBear(BearDefinition newBear)
	{
		nameLabel.text = newBear.DisplayName.ToUpper();
		if (descLabel != null)
		{
			string line1 = ((newBear.Line1 != null) ? newBear.Line1 : string.Empty);
			string line2 = ((newBear.Line2 != null) ? newBear.Line2 : string.Empty);
			descLabel.text = string.Format("{0}\n{1}", line1, line2);
		}
		if (!(bearAnchor != null))
		{
			return;
		}
		if (bearInstance == null)
		{
			bearInstance = SingletonBehaviour<AlphaGame>.Instance.boardElements.AppearAlphaBear(0, 0, 2, 2, bearAnchor, forceNew: false);
			bearInstance.transform.localPosition = Vector3.zero;
			bearInstance.transform.localRotation = Quaternion.identity;
			bearInstance.transform.localScale = Vector3.one;
		}
		// Skin loads the skin from Resources on every call.
		newBear.Skin.Apply(bearInstance);
	}

	public void Clear()
	{
		if (bearInstance != null)
		{
			SingletonBehaviour<AlphaGame>.Instance.boardElements.ForceDisappear(bearInstance.gameObject);
			bearInstance = null;
		}
	}
}
