/*
 * Shares to Facebook as a coroutine that prefers posting an uploaded photo and falls back to a
 * link share with text. Share drives the flow: it waits for SDK init, checks the saved photo
 * preference, may log in with publish_actions, checks granted permissions, uploads the image,
 * fetches its widest rendition, then shares that URL. SDK callbacks only set fields that the
 * coroutine polls each frame, so every failure path must still set a non-null sentinel or the wait
 * never ends. OnHide(true) and OnHide(false) bracket each wait with a please-wait overlay and an
 * input block tied to busyToken.
 */
using System;
using LitJson;
using Facebook.Unity;
using System.Collections;
using VeldeNia.Common;
using UnityEngine;

internal class SharingFBService
{
    /// <summary>
    /// mainParams feeds the photo share and the text share made when there is no image;
    /// fallbackParams feeds every other text-only path.
    /// </summary>
    private FBShareParameters       mainParams;
    private FBShareParameters       fallbackParams;

	private bool                    isInitd;
	/// <summary>
	/// Null while a login is pending, then set to true or false by OnLoginComplete.
	/// </summary>
	private bool?                   isLoginSuccessful;
    private string                  photoURL;
    private PermissionsJSON         lastPermissions;
    /// <summary>
    /// Holds the current overlay and input-block subscriptions; OnHide cancels and resets this one
    /// instance instead of creating a new one.
    /// </summary>
    private CancellationToken       busyToken = new CancellationToken();

    /// <summary>
    /// Uses the same parameters for both the photo path and the text path.
    /// </summary>
    public SharingFBService(FBShareParameters share)
        : this(share, share)
    {
    }

    public SharingFBService(FBShareParameters imageShare, FBShareParameters textShare)
    {
        this.mainParams = imageShare;
        this.fallbackParams = textShare;
    }

    public IEnumerator Share()
    {
        // Polled below; OnInitComplete sets it when FB.Init finishes.
        this.isInitd = FB.IsInitialized;
        if (!this.isInitd)
        {
            Debug.Log("FB starting init");

            FB.Init(this.OnInitComplete, this.OnHide, null);

            while (!this.isInitd)
            {
                yield return null;
            }
        }

        // Releases busyToken so that no overlay or input block is active when the flow starts.
        this.OnHide(false);

        // Without an image there is nothing to upload, so no login or permission check takes
        // place.
        if (this.mainParams.Image == null)
        {
            Debug.Log("FB skipping permish, sharing text");
            this.ShareTextOnly(this.mainParams);
            yield break;
        }

        Debug.Log("FB last photo pref: " + this.PhotoPreference);

        // Maybe is the "NEVER POST PHOTOS" answer. In that case only
        // text is shared.
        if (this.PhotoPreference == PopUpDialog.Choice.Maybe)
        {
            this.ShareTextOnly(this.fallbackParams);
            yield break;
        }

        // Login is forced only when there is no session; an existing session goes straight to the
        // preference and permission checks, even if it lacks publish_actions.
        if (!FB.IsLoggedIn)
        {
			yield return AlphaGame.Instance.StartCoroutine(LogInWithPermissions());
        }

        // Read again after login because LogInWithPermissions may have stored the user's answer;
        // the default No also takes this text path.
        if (this.PhotoPreference != PopUpDialog.Choice.Yes)
        {
            this.ShareTextOnly(this.fallbackParams);
            yield break;
        }

        // Repeats until publish_actions is granted; each pass queries permissions again, so the
        // result of a retried login is checked.
        while (true)
        {
            Debug.Log("FB looking for permissions");
            this.OnHide(true);
            // Set to null so the wait below lasts until OnPermissionsReceived assigns either
            // parsed data or the invalid sentinel.
            this.lastPermissions = null;
			FB.API("me/permissions", Facebook.Unity.HttpMethod.GET, this.OnPermissionsReceived);
            while (this.lastPermissions == null)
            {
                yield return null;
            }

            this.OnHide(false);
            // The sentinel has null data, so a request error ends here instead of reaching
            // ContainsPermission.
            if (!this.lastPermissions.IsValid)
            {
                string errorMsg = "Sorry, there was a problem talking to Facebook. Please try again later.";
                new PopUpDialogRequest("fb permissions error", errorMsg, PopUpPriority.Info)
                    .WithYesLabel("OK", PopUpIcon.Check)
                    .Commit();
                yield break;
            }

            if (!this.lastPermissions.ContainsPermission("publish_actions"))
            {
                Debug.Log("FB no publish_actions permission");

                string errorMsg = "There was a problem posting your photo to facebook. Would you like to try again?";
                var decision = new PopUpDialogRequest("fb missing permission", errorMsg, PopUpPriority.Info)
                    .WithYesLabel("TRY TO POST PHOTO AGAIN", PopUpIcon.Check)
                    .WithNoLabel("JUST POST TEXT THIS TIME", PopUpIcon.Cross)
                    .Commit();

                while (!decision.IsComplete)
                {
                    yield return null;
                }

                Debug.Log("FB re-login decision: " + decision.Result);
                if (decision.Result == PopUpDialog.Choice.Yes)
                {
					// The loop checks permissions again whether or not this login succeeded.
					yield return AlphaGame.Instance.StartCoroutine(LogInWithPermissions());
                }
                else 
                {
                    this.ShareTextOnly(this.fallbackParams);
                    yield break;
                }
            }
            else
            {
                break; // WE HAVE PERMISH
            }
        }

        Debug.Log("FB uploading photo");
        this.OnHide(true);
        // Cleared so the wait ends only when OnImageDetails sets a URL or a callback sets the
        // invalid sentinel.
        this.photoURL = null;
        this.UploadImage(this.mainParams.Image);
        while (this.photoURL == null)
        {
            yield return null;
        }

        this.OnHide(false);

        // Compared with the sentinel by string value.
        if (this.photoURL == s_invalidPhotoURL)
        {
            Debug.Log("FB no photo, falling back to text");
            this.ShareTextOnly(this.fallbackParams);
            yield break;
        }

        this.SharePhoto(this.photoURL, this.mainParams);
    }

    /// <summary>
    /// Stored as an int in PlayerPrefs. A missing key reads as No.
    /// </summary>
    private PopUpDialog.Choice PhotoPreference
    {
        set { PlayerPrefs.SetInt(s_photoPrefKey, (int)value); }
        // LogInWithPermissions also treats No as not yet decided, so an unset key and a stored "NO
        // PHOTO THIS TIME" answer both lead to the explanation dialog again.
        get { return (PopUpDialog.Choice)PlayerPrefs.GetInt(s_photoPrefKey, (int)PopUpDialog.Choice.No); }
    }

    /// <summary>
    /// true starts a fresh busy period tied to busyToken; false ends the current one, and repeated
    /// false calls do nothing more because EnsureCancelled fires only once.
    /// </summary>
    private void OnHide(bool isHiding)
    {
        if (isHiding)
        {
            // Cancel must come before Reset: Reset drops the OnCancel subscribers, so without the
            // cancel the overlay counter and anything DisallowInputUntil attached would never be
            // released.
            this.busyToken.EnsureCancelled();
            this.busyToken.Reset();
            AlphaGame.Instance.pleaseWaitOverlay.ActivateWhile(this.busyToken);
            InputManager.instance.DisallowInputUntil(this.busyToken, "fb share");
        }
        else
        {
            this.busyToken.EnsureCancelled();
        }
    }

    private void OnInitComplete()
    {
        this.isInitd = true;
    }

    private void OnLoginComplete(Facebook.Unity.ILoginResult result)
    {
        Debug.Log("FB got login result E:" + result.Error + " T:" + result.RawResult);
		// A null or empty Error means success; setting either value also ends the wait in
		// LogInWithPermissions.
		this.isLoginSuccessful = string.IsNullOrEmpty(result.Error);
    }

	private void OnPermissionsReceived(Facebook.Unity.IGraphResult result)
    {

        Debug.Log("FB got permissions result E:" + result.Error + " T:" + result.RawResult);
        if (string.IsNullOrEmpty(result.Error))
        {
            // A successful response is mapped with LitJson; a response without a data array gives
            // IsValid false.
            this.lastPermissions = JsonMapper.ToObject<PermissionsJSON>(result.RawResult);
        }
        else
        {
            this.lastPermissions = PermissionsJSON.s_invalidPermissions;
        }
    }

    private void UploadImage(Texture2D imageToUpload)
    {
        byte[] bytes = imageToUpload.EncodeToPNG();

        WWWForm form = new WWWForm();
        form.AddBinaryData("image", bytes, "AlphabearImage.png");
        form.AddField("no_story", "true");
		FB.API("me/photos", Facebook.Unity.HttpMethod.POST, this.OnImagePost, form);
    }

	private void OnImagePost(Facebook.Unity.IGraphResult result)
    {
        Debug.Log("FB got upload callback e:" + result.Error + " t:" + result.RawResult);
		if (!string.IsNullOrEmpty(result.Error))
		{
			photoURL = s_invalidPhotoURL;
        }
        else
        {
			// Success here yields only the photo id; a second Graph call for its images field
			// supplies the URL, so photoURL stays null until OnImageDetails runs.
			ImagePostResultJSON json = JsonMapper.ToObject<ImagePostResultJSON>(result.RawResult);
            Debug.Log("FB got photo " + json.id);
            FB.API(
                json.id + "?fields=images",
                Facebook.Unity.HttpMethod.GET,
                this.OnImageDetails
            );
        }
    }

	private void OnImageDetails(Facebook.Unity.IGraphResult result)
    {
        Debug.Log("FB got photo details e:" + result.Error + " t:" + result.RawResult);
        if (!string.IsNullOrEmpty(result.Error))
        {
            Debug.LogWarning("FB error fetching photo details");
            this.photoURL = s_invalidPhotoURL;
            return;
        }

        PhotoDetailsJSON json = JsonMapper.ToObject<PhotoDetailsJSON>(result.RawResult);
        // An empty list is rejected because GetWidestSource would return null, which the wait in
        // Share would read as still pending.
        if (json.images == null || json.images.Length == 0)
        {
            Debug.LogWarning("FB got no images from fb: " + result.RawResult);
            this.photoURL = s_invalidPhotoURL;
            return;
        }

        this.photoURL = json.GetWidestSource();
    }

	IEnumerator LogInWithPermissions()
	{
        // The explanation appears only in the No state, which includes an unset preference; Yes
        // goes straight to login, and Share returns before this call when the preference is Maybe.
        if (this.PhotoPreference == PopUpDialog.Choice.No)
        {
            Debug.Log("FB explaing photo permissions");
            string msg = "On the next screen, you may be asked for permission to let me post to Facebook.\n\n This is so I can upload your bear photos on your behalf. You only need to do this once. If you'd rather not, I'll just share text for you.";

            PopUpDialogRequest photoExplain = new PopUpDialogRequest("fb explain photos", msg, PopUpPriority.Info)
                .WithYesLabel("OK", PopUpIcon.Check)
                .WithNoLabel("NO PHOTO THIS TIME", PopUpIcon.Cross)
                .WithMaybeLabel("NEVER POST PHOTOS")
                .WithModifiers(PopUpDialog.Modifiers.ShowBear)
                .Commit();

            while (!photoExplain.IsComplete)
            {
                yield return null;
            }

            Debug.Log("FB setting photo pref " + photoExplain.Result);
            // Stored before login, so the choice persists even if login fails; Maybe makes later
            // Share calls go text-only at once.
            this.PhotoPreference = photoExplain.Result;

            // No and Maybe both skip login; Share then sees a preference other than Yes and shares
            // text.
            if (photoExplain.Result != PopUpDialog.Choice.Yes)
            {
                yield break;
            }
        }

        this.OnHide(true);
		this.isLoginSuccessful = null;
        Debug.Log("FB logging in with publish_actions");
		FB.LogInWithPublishPermissions(new string[] { "publish_actions" }, this.OnLoginComplete);
		// Polled until OnLoginComplete sets true or false.
		while (this.isLoginSuccessful == null)
        {
            yield return null;
        }

        Debug.Log("FB publish_actions result: " + this.isLoginSuccessful);
        this.OnHide(false);
        // Compared with false explicitly because the field is nullable; after the wait it cannot
        // be null.
        if (this.isLoginSuccessful == false)
        {
            Debug.Log("FB showing publish_actions login error popup");
            string errorMsg = "Sorry, there was a problem talking to facebook. Please try again later.";
            new PopUpDialogRequest("fb publish_actions error", errorMsg, PopUpPriority.Info)
                .WithYesLabel("OK", PopUpIcon.Check)
                .Commit();
            yield break;
        }
	}

	private void ShareTextOnly(FBShareParameters shareParams)
	{
        Debug.Log("making text-only share");
        this.OnHide(true);

		// Param definitions: http://facebook.github.io/facebook-csharp-sdk/docs/html/Properties_T_Facebook_FacebookApi.htm
		Uri imageLink = new System.Uri(shareParams.ImageLink);
		// A null link name or description is passed as an empty string; ShareCallback ends the
		// busy period started above.
		FB.ShareLink(shareParams.Link,
		             shareParams.LinkName == null ? string.Empty : shareParams.LinkName,
		             shareParams.LinkDescription == null ? string.Empty : shareParams.LinkDescription,
		             imageLink,
		             ShareCallback);
    }

	/// <summary>
	/// Makes the same link share as the text path, but uses the uploaded photo's URL as the
	/// picture.
	/// </summary>
	private void SharePhoto(string photoURL, FBShareParameters shareParams)
	{
        Debug.Log("FB sharing photo");
        this.OnHide(true);

        // Param definitions: http://facebook.github.io/facebook-csharp-sdk/docs/html/Properties_T_Facebook_FacebookApi.htm
        FB.ShareLink(shareParams.Link,
            shareParams.LinkName == null ? string.Empty : shareParams.LinkName,
            shareParams.LinkDescription == null ? string.Empty : shareParams.LinkDescription,
            new System.Uri(photoURL),
            ShareCallback
        );
    }

    private void ShareCallback(Facebook.Unity.IShareResult result)
    {
        Debug.Log("got fb callback e:" + result.Error + " t:" + result.RawResult);
        // Runs for every share result, success or error, so the overlay clears once the SDK
        // reports back.
        this.OnHide(false);
    }

    private class PermissionsJSON
    {
        /// <summary>
        /// Sentinel with null data, assigned on request errors so the permission wait ends.
        /// </summary>
        public static readonly PermissionsJSON s_invalidPermissions = new PermissionsJSON();

        public PermissionJSON[] data;

        public bool IsValid
        {
            get { return this.data != null; }
        }

        /// <summary>
        /// The first entry with a matching name decides, and only the status "granted" counts; a
        /// name that is missing returns false. Call this only after IsValid, because data is
        /// dereferenced.
        /// </summary>
        public bool ContainsPermission(string permissionNameToFind)
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                if (this.data[i].permission == permissionNameToFind)
                {
                    return this.data[i].status == "granted";
                }
            }
            return false;
        }
    }

    private struct PhotoDetailsJSON
    {
        public PhotoImageJSON[] images;

        public string GetWidestSource()
        {
            // Starts at -1 so a zero-width entry can still be chosen; the strict > keeps the first
            // of equal widths, so widths 130, 720, 720 return the first 720 entry's source.
            int largestWidthSoFar = -1;
            string sourceMatchingLargestWidth = null;

            for (int i = 0; i < this.images.Length; i++)
            {
                if (this.images[i].width > largestWidthSoFar)
                {
                    largestWidthSoFar = this.images[i].width;
                    sourceMatchingLargestWidth = this.images[i].source;
                }
            }

            return sourceMatchingLargestWidth;
        }
    }

    private struct ImagePostResultJSON
    {
        public string id;
        public string post_id;
    }

    private struct PermissionJSON
    {
        public string permission;
        public string status;
    }

    private struct PhotoImageJSON
    {
        public int height;
        public int width;
        public string source;
    }

    /// <summary>
    /// Sentinel for any upload or detail failure; it is non-null, so the wait in Share ends.
    /// </summary>
    private static readonly string s_invalidPhotoURL = "invalid";
    private static readonly string s_photoPrefKey = "fb:photo_pref";
}
