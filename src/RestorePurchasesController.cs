/*
 * Runs a purchase restore while blocking input and showing the please-wait overlay, and reports
 * the outcome in an optional text box. A single token ties the steps together: cancelling it
 * unsubscribes the handlers and ends the input block and overlay. A verification starting during
 * the restore marks that something was found, which separates "no purchases" from success.
 */
using UnityEngine;
using UnityEngine.UI;

class RestorePurchasesController : MonoBehaviour
{
    [SerializeField] Text optionalErrorBox;
    bool isAnythingRestored;

    CancellationToken restoring = new CancellationToken();

    public void RestorePurchases ()
    {
        // Any restore still in progress is cancelled first, which unsubscribes its handlers, and
        // then the token is reset for reuse.
        restoring.EnsureCancelled();
        restoring.Reset();
        isAnythingRestored = false;
        if (optionalErrorBox != null)
            optionalErrorBox.enabled = false;
        InputManager.instance.DisallowInputUntil(restoring, "restore purch");
        IAPEvents.RestoreFinished += OnRestoreFinished;
        SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.VerificationStarted += OnVerifyStarted;
        // Handlers are subscribed for each call and removed when the token is cancelled, so they
        // never stack across repeated restores.
        restoring.OnCancel += () =>
        {
            IAPEvents.RestoreFinished -= OnRestoreFinished;
            SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.VerificationStarted -= OnVerifyStarted;
        };
        SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(restoring);
        SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.RestorePurchases();
    }

    void OnEnable ()
    {
        if (optionalErrorBox != null)
        {
            SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.PurchaseError += OnPurchaseError;
        }
    }

    void OnDisable ()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.PurchaseError -= OnPurchaseError;
        }
    }

    void OnVerifyStarted (string productID, string transactionID)
    {
        isAnythingRestored = true;
    }

    void OnRestoreFinished (bool isSuccess)
    {
        if (optionalErrorBox != null)
        {
            // A failure takes priority over the empty case; a successful restore that found
            // something leaves the box hidden.
            if (!isSuccess)
            {
                optionalErrorBox.enabled = true;
                optionalErrorBox.text = "Error restoring purchases";
            }
            else if (!isAnythingRestored)
            {
                optionalErrorBox.enabled = true;
                optionalErrorBox.text = "No purchases found";
            }
        }

        // Cancelled on every outcome, which ends the wait and unsubscribes the handlers.
        restoring.EnsureCancelled();
    }

    void OnPurchaseError (string errorMessage, string productID, string transactionID, bool isRestore)
    {
        // Only restore errors are shown. This handler is subscribed only when the box exists, so
        // the box is never null here.
        if (isRestore)
        {
            optionalErrorBox.enabled = true;
            optionalErrorBox.text = errorMessage;
        }
    }
}
