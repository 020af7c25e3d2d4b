using System;
using System.IO;
using UnityEngine;

public class SharingAndroidService : ISharingService
{
	// Share content with installed applications
	// Text note : If text also contains url to the image, then text can be set to zero length
    public void Share(string text)
    {

        var shareClass = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin");
        shareClass.CallStatic("ShareText", text, "Share to...");
    }
	
	// If you add image you also need to add some fallback text when image is removed
    public void Share(Texture2D imageToShare, string text)
	{
		// The file name is fixed, so each image share overwrites the previous screenshot.
		string screenshotFilePath = System.IO.Path.Combine(Application.temporaryCachePath,"bearshot.jpg");

		byte[] bytes = imageToShare.EncodeToJPG();

		File.WriteAllBytes(screenshotFilePath, bytes);


		var shareClass = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin");
		// Passed as a file URI string rather than a plain path for the Java side.
		string uriString = new System.Uri(screenshotFilePath).ToString();
		Debug.Log("got uri "+uriString);
		shareClass.CallStatic("ShareImageAndText", uriString, text, "Share to...");

	}

}
