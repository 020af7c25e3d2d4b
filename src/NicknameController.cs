/*
 * Collects a nickname, asks the player to confirm it, then submits it through AlphaClient while
 * the please-wait overlay is tied to whileSubmitting. On OK the nickname is stored in
 * MetaGameService and the dialog advances; duplicate, banned and unknown failures each show their
 * own message and keep the dialog open.
 */
using UnityEngine;
using UnityEngine.UI;

public class NicknameController : MonoBehaviour
{
    [SerializeField] Text nicknameInput;

    [SerializeField] Text errorLabel;

    CancellationToken whileSubmitting = new CancellationToken();

    public void Show()
    {
        GetComponent<GenericDialog>().Show();
    }

    public void Submit()
    {
        // Only empty text is rejected here; duplicate and banned names come back in the submit
        // result.
        if(string.IsNullOrEmpty(nicknameInput.text))
        {
            ShowError("Please enter a nickname");
            return;
        }

        string msg = "Are you sure you want to be called this?\n\n" + nicknameInput.text;

        new PopUpDialogRequest("nickname-confirm",
            msg,
            PopUpPriority.Info).WithYesLabel("YES PLEASE", PopUpIcon.Check).WithNoLabel("NO THANKS", PopUpIcon.Cross)
            .WithCallback(OnNickConfirmation).Commit();
    }

    void OnEnable()
    {
        HideError();

        // Prefills the field with the platform user name when signed in, replacing any earlier
        // entry.
        if(Social.localUser.authenticated)
        {
            Debug.Log("detected nickname: " + Social.localUser.userName);
            nicknameInput.text = Social.localUser.userName;
        }
    }

    void HideError()
    {
        errorLabel.gameObject.SetActive(false);
    }

    void ShowError(string msg)
    {
        errorLabel.text = msg;
        errorLabel.gameObject.SetActive(true);
    }

    void OnNickConfirmation(bool isConfirmed)
    {
        if(isConfirmed)
        {
            // The token is cancelled and reset before reuse, so this submission gets a fresh wait.
            whileSubmitting.EnsureCancelled();
            whileSubmitting.Reset();
            HideError();
            SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(whileSubmitting);
            var submit = new AlphaClient().SetPlayerNickname(nicknameInput.text, OnSubmitResult);
            StartCoroutine(submit);
        }
    }

    void OnSubmitResult(AlphaClient.PlayerNickStatus result)
    {
        // Cancelled on every result, success or failure, ending the wait the overlay was activated
        // with.
        whileSubmitting.Cancel();
        switch(result)
        {
        case AlphaClient.PlayerNickStatus.OK:
            MetaGameService.Instance.Nickname = nicknameInput.text;
            GetComponent<GenericDialog>().Next();
            break;
        case AlphaClient.PlayerNickStatus.ErrorDuplicateNickname:
            ShowError("Username already taken, please choose another.");
            break;
        case AlphaClient.PlayerNickStatus.ErrorBannedName:
            ShowError("Please choose another username.");
            break;
        case AlphaClient.PlayerNickStatus.ErrorUnknown:
            ShowError("An unknown error occurred, please try again.");
            break;
        }
    }
}
