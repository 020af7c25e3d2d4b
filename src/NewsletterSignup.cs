/*
 * Runs the newsletter signup dialog: Execute reports and advances any due automatic request,
 * clears the error, shows the dialog and waits until it closes. Send trims and validates the
 * entered address, posts it as JSON, advances the dialog, raises EmailSubmitted and shows a
 * thank-you popup; invalid input only shows an error and leaves the dialog open.
 */
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using LitJson;
using UnityEngine;
using UnityEngine.UI;
using System;

[RequireComponent(typeof(GenericDialog))]
class NewsletterSignup : MonoBehaviour, IMenuController
{
    [SerializeField] Text emailLabel;
    [SerializeField] Text errorLabel;

    public event Action<string> EmailSubmitted;

    GenericDialog dialog;

    /// <summary>
    /// Case-insensitive pattern; Send rejects any trimmed address that does not match it in full.
    /// </summary>
    static Regex s_emailValidator = new Regex(@"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9])$", RegexOptions.IgnoreCase);

    public void Send()
    {
        var email = emailLabel.text.Trim();
        Debug.Log("got email " + email);
        if(string.IsNullOrEmpty(email))
        {
            ShowError("No email address found, please try again.");
            return;
        }

        var match = s_emailValidator.Match(email);

        if(!match.Success)
        {
            ShowError("Invalid email address, please try again.");
            return;
        }

        SendToMailchimp(email);
        // The dialog advances without waiting for the post to answer.
        dialog.Next();

        if(EmailSubmitted != null)
        {
            EmailSubmitted(email);
        }

        var msg = "Thanks for subscribing! You'll receive an email asking you to confirm your subscription. Once you've confirmed, just reload Alphabear and you'll receive your 300 coin gift!";

        new PopUpDialogRequest("newsletter-submitted", msg, PopUpPriority.Info)
            .WithYesLabel("OK", PopUpIcon.Check)
            .WithModifiers(PopUpDialog.Modifiers.ShowBear)
            .Commit();
    }

    class EmailRequest
    {
        public string email;
        public string source = "alphabear";
    }

    public IEnumerator Execute()
    {
        // Nonzero only when enough games have been completed since the last request; the value is
        // the stage number plus one.
        var requestIndex = MetaGameService.Instance.NewsletterController.GetDueRequest();
        // Only a due request (after a match) is a stage of the automatic requests; a manual open
        // (AlphaMenu.OpenNewsletterSignup) has reported itself and leaves the stage alone.
        if (requestIndex > 0)
        {
            SingletonBehaviour<AlphaMenu>.Instance.TriggerNewsletterSignupCallback(requestIndex);
            MetaGameService.Instance.NewsletterController.MarkAutomaticShow();
        }
        errorLabel.enabled = false;
        errorLabel.text = string.Empty;

        dialog.Show();

        // Two frames pass before IsVisible is polled, so it is not read in the frame Show ran.
        yield return null;
        yield return null;

        while(dialog.IsVisible)
        {
            yield return null;
        }

        yield break;
    }

    void SendToMailchimp(string emailAddr)
    {
        var request = new EmailRequest { email = emailAddr };
        // EmailRequest serialises to an email field plus a fixed source field.
        string json = JsonMapper.ToJson(request);
        Debug.Log("sending email " + json);
        var header = new System.Collections.Generic.Dictionary<string, string>    {
            {"CONTENT-TYPE", "application/json"}
        };
        WWW www = new WWW("http://kvs.newsletter.example/kvs/newsletter", Encoding.UTF8.GetBytes(json), header);

        // Marked given as soon as the request starts, with no reply checked; this completes the
        // automatic requests and queues the 300-coin gift that NewsletterSignupRequestController's
        // constructor pays when it is next built.
        MetaGameService.Instance.NewsletterController.MarkEmailGiven();
    }


    public void Cancel()
    {
        dialog.Cancel();
    }

    public bool IsCanceled()
    {
        return dialog.LastResult == GenericDialog.State.Cancelled;
    }

    public void Hide()
    {
    }

    public bool CanCancelBackToThis
    {
        get { return false; }
    }

    void Awake()
    {
        dialog = GetComponent<GenericDialog>();
    }

    void ShowError(string msg)
    {
        errorLabel.enabled = true;
        errorLabel.text = msg;
    }
}
