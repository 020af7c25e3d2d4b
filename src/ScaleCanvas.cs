/*
 * Each frame sets the canvas scale factor so a width×height reference fits the screen: screens
 * narrower than the reference aspect match width, others match height. Example: 750×1334 has
 * aspect 0.5622, below 640/1136 = 0.5634, so the scale is 750/640 ≈ 1.17.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScaleCanvas : MonoBehaviour
{
    public float width = 640;
    public float height = 1136;

    public ScaleCanvas() {

    }

	void Start ()
    {
        
	}
	
	// Update is called once per frame
	void Update ()
    {
        // Multiplying by 1.0f makes the screen ratio a float division instead of an integer one.
        if (1.0f * Screen.width / Screen.height < width / height)
        {
            GetComponent<Canvas>().scaleFactor = Screen.width / width;
        }
        else
        {
            GetComponent<Canvas>().scaleFactor = Screen.height / height;
        }
	}
}
