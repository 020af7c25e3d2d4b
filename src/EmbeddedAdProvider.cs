using UnityEngine;
using System;
using System.Collections;

public class EmbeddedAdProvider : MonoBehaviour, IVideoAdProvider
{
    [SerializeField] string moviePath;
	[SerializeField] [Multiline] string buyText;
	[SerializeField] string okText;
    [SerializeField] string cancelText;
    [SerializeField] string iOSAdStore;
    [SerializeField] string playAdStore;
    
    public void IsAdAvailable( Action<Availability.Status> availabilityCallback )
    {
        availabilityCallback( Availability.Status.Available );
    }

    public void ShowAd( Action onAdReward, Action onAdExit )
    {
        StartCoroutine( PlayEmbeddedAd( onAdReward, onAdExit ) );
    }

    public IEnumerator PlayEmbeddedAd( Action onAdReward, Action onAdExit )
    {
		var oldOrientation = Screen.orientation;
        Screen.orientation = ScreenOrientation.LandscapeRight;
        yield return new WaitForEndOfFrame();

        Color bgColor = Color.black;
        Debug.Log("playing embedded movie");
        #if !UNITY_WP8 && !UNITY_BLACKBERRY
    	    Handheld.PlayFullScreenMovie(moviePath, bgColor, FullScreenMovieControlMode.Hidden);
        #endif
        Debug.Log("...done");
		
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();

        Screen.orientation = oldOrientation;

        bool isDialogCompleted = false;
        bool isStoreRequested = false;
        var onDialogCompleted = new Action<bool>((isDialogAccepted) => 
        	{
        		isDialogCompleted = true;
        		isStoreRequested = isDialogAccepted;
        	}
        );

		new PopUpDialogRequest( "post-embed", buyText, PopUpPriority.Info )
		.WithYesLabel(okText, PopUpIcon.Check)
		.WithNoLabel(cancelText, PopUpIcon.Cross)
		.WithCallback(onDialogCompleted)
		.Commit();

        while(!isDialogCompleted)
        	yield return null;

        if(isStoreRequested)
        {
            var dest = playAdStore;
            #if UNITY_IPHONE || UNITY_EDITOR
                dest = iOSAdStore;
            #endif

            Application.OpenURL(dest);
        }

        onAdReward();

        if( onAdExit != null )
            onAdExit();
    }

    public bool IsEmbedded
    {
        get { return true; }
    }
}
