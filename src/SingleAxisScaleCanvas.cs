/*
 * Each frame scales the Canvas so the reference width fills a portrait screen and the reference
 * height a landscape one, so a 1080-wide portrait screen gives 1080/640 = 1.6875.
 */
using UnityEngine;

public class SingleAxisScaleCanvas : MonoBehaviour
{
	public float width = 640f;

	public float height = 1136f;

	private void Update()
	{
		bool isPortrait = Screen.height > Screen.width;
		float scaleFactor = (!isPortrait) ? ((float)Screen.height / this.height) : ((float)Screen.width / this.width);
		base.GetComponent<Canvas>().scaleFactor = scaleFactor;
	}
}
