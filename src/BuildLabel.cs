/*
 * Draws a black label of build number, version and build date in the top-right corner, 5% in from
 * the right edge.
 */
using UnityEngine;

public class BuildLabel : MonoBehaviour {
    string buildLabel;

    void Start () {
		var info = SingletonBehaviour<AlphaGame>.Instance.Info;
        this.buildLabel = string.Format("{0} {1}, {2}", info.BuildNumber, info.Version, info.BuildTime.ToString("d MMM"));
    }

    void OnGUI()
    {
        var previous = GUI.skin.label.alignment;
        var prevColor = GUI.color;

        var rect = new Rect(0, 1, Screen.width * 0.95f, Screen.height);

        GUI.skin.label.alignment = TextAnchor.UpperRight;

        GUI.color = Color.black;
        GUI.Label(rect, this.buildLabel);

		// Alignment and color are shared GUI state, so they are put back for whatever GUI code
		// draws next.
		GUI.skin.label.alignment = previous;
        GUI.color = prevColor;
    }
}
