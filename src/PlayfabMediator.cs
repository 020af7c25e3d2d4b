using UnityEngine;
using PlayFab;
using PlayFab.ClientModels;
using System;
using System.Collections.Generic;

/// <summary>
/// Responsible for communications with Playfab. No other part of the game is allowed to access Playfab's functionality. 
/// </summary>
public class PlayfabMediator
{
    /// <summary>
    /// The same title ID is written into the global settings here and sent again in each login
    /// request, so both places read this one constant.
    /// </summary>
    private const string PlayFabTitleID = "PLAYFAB_TITLE_ID";
    
    /// <summary>
    /// Every instance overwrites the process-wide PlayFabSettings.TitleId.
    /// </summary>
    public PlayfabMediator()
    {
        PlayFabSettings.TitleId = PlayFabTitleID;
    }

    public event Action LoggedIn;

    /// <summary>
    /// Login the user with the given ID.
    /// </summary>
    /// <param name="userID"> A unique numberic value for each user, for now it is the user's FB ID. </param>
    public void Login(string userID)
    {
        var request = new LoginWithCustomIDRequest
        {
            TitleId = PlayFabTitleID,
            CreateAccount = true,
            CustomId = userID
        };
        PlayFabClientAPI.LoginWithCustomID(request, (result) => 
            {
                // Set before LoggedIn fires, so handlers can already call UserData_Download, which
                // sends this ID.
                PlayFabUserId = result.PlayFabId;

                var urlRequest = new GetCloudScriptUrlRequest()
                {
                    Testing = false
                };
                // Both callbacks are null, so the result of this request is dropped and a failure
                // here is not logged.
                PlayFabClientAPI.GetCloudScriptUrl(urlRequest, null, null, null);

                // Raised only on a successful login; a failed login just logs and leaves
                // subscribers waiting.
                if (LoggedIn != null)
                    LoggedIn();

                Debug.Log(string.Format("Playfab.Login: logged user {0} in Playfab with ID={1} ({2})", userID, result.PlayFabId, result.NewlyCreated ? "new account" : "existing account"));
            }, LogPlayfabError);
    }

    /// <summary>
    /// Runs a CloudScript function in the cloud, with the given arguments.
    /// </summary>
    /// <param name="functionName"> The function name to run. </param>
    /// <param name="args"> An array of strings to pass to the fuction, Playfab will only return Json dictionaries of TKey=string, TValue=string.</param>
    /// <param name="callback"> Invoked after the CloudScript function has been completed and the results returned.</param>
    public void RunCloudScript(string functionName, Dictionary<string, string> args, Action<Dictionary<string, string>> callback)
    {
        var request = new RunCloudScriptRequest
        {
            ActionId = functionName,
            Params = args
        };
        // On failure the callback is never invoked, only the error is logged.
        PlayFabClientAPI.RunCloudScript(request, (result) => 
            {
                if (callback != null)
                    callback(PlayFab.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(result.Results.ToString()));
            }, LogPlayfabError);
    }

    /// <summary>
    /// Uploads the given string to the PlayFab registered user.
    /// </summary>
    /// <param name="key"> string ID </param>
    /// <param name="data"> string value </param>
    public void UserData_Upload(string key, string data, Action callback = null)
    {
        var request = new UpdateUserDataRequest
        {
            Data = new Dictionary<string, string>
            {
                { key, data }
            }
        };
        // The callback runs only on success; errors go to LogPlayfabError alone.
        PlayFabClientAPI.UpdateUserData(request, (result) => 
            {
                if (callback != null)
                    callback();
            }, LogPlayfabError);
    }

    /// <summary>
    /// Downloads the object that was uploaded to the PlayFab registered user.
    /// </summary>
    /// <param name="key"> string ID of the data blob </param>
    /// <param name="callback"> string value of the data or keyName[key]  </param>
    public void UserData_Download(string key, Action<string> callback)
    {
        GetUserDataRequest request = new GetUserDataRequest
        {
            PlayFabId = PlayFabUserId,
            Keys = new List<string>
            {
                key
            }
        };
        PlayFabClientAPI.GetUserData(request, (result) => 
            {
                // A missing key logs a warning and returns without invoking the callback, so
                // callers cannot tell "absent" from "still pending".
                if (!result.Data.ContainsKey(key))
                {
                    Debug.LogWarning(string.Format("Playfab.UserData_Download: Requested data for key {0} didn't exist", key));
                    return;
                }

                if (callback != null)
                    callback(result.Data[key].Value);
            }, LogPlayfabError);
    }

    /// <summary>
    /// Removes the object that was uploaded to the PlayFab registered user.
    /// </summary>
    /// <param name="key"> string ID of the data blob </param>
    public void UserData_Remove(string key)
    {
        var request = new UpdateUserDataRequest
        {
            KeysToRemove = new List<string>
            {
                key
            }
        };
        // Success needs no action, and nobody is notified when removal finishes.
        PlayFabClientAPI.UpdateUserData(request, (result) => 
            {
            }, LogPlayfabError);
    }

    public string PlayFabUserId { get; private set; }

    /// <summary>
    /// Handles all types of errors, writes the errors to the debug.
    /// </summary>
    /// <param name="error"></param>
    private void LogPlayfabError(PlayFabError error)
    {
        // Stays empty when the service returned no details, so the log line shows an empty field.
        string errorDetailsStr = string.Empty;
        if (error.ErrorDetails != null)
        {
            errorDetailsStr += "{";
            foreach (var detail in error.ErrorDetails.Keys)
            {
                string dets = "  " + detail + ": [\n";
                foreach (var descrioption in error.ErrorDetails[detail])
                    dets += "    " + descrioption;
                dets += "\n  ],";
                errorDetailsStr += dets;
            }
            errorDetailsStr += "}"; 
        }

        Debug.LogWarning(string.Format("Playfab Error: {0}\nHttpCode={1}, HttpStatus={2}\nErrorDetails: {3}\nErrorMessage: {4}",
            error.Error.ToString(), error.HttpCode, error.HttpStatus, errorDetailsStr, error.ErrorMessage));
    }
}
