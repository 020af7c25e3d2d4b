/*
 * Redeems a typed code. Submit rejects empty input and asks for confirmation. Confirming locks
 * input and shows a wait overlay while the server request runs. The result either shows the
 * returned text as an error or grants the gifts and lists them in a popup. One token,
 * whileSubmitting, ties the overlay and the input lock to the request.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using System.Collections;

public class CodeRedemptionController : MonoBehaviour
{
	[SerializeField]
	Text codeInput;
	[SerializeField]
	Text errorLabel;

	CancellationToken whileSubmitting = new CancellationToken();

	/// <summary>
	/// Shape of a successful response, mapped field by field from the JSON by LitJson.
	/// </summary>
	public struct JSONGifts
	{
		public int coins;
		public System.Collections.Generic.Dictionary<string, int> bears;
		public int chapter;
	}

	public void Show()
	{
		GetComponent<GenericDialog>().Show();
	}

	public void Submit()
	{
		if(string.IsNullOrEmpty(codeInput.text))
		{
			ShowError("Please enter a code");
			return;
		}

		string msg = "Are you sure you want to be redeem this code?\n\n" + codeInput.text;
		new PopUpDialogRequest("redeem-confirm", msg, PopUpPriority.Info)
			.WithYesLabel("YES PLEASE", PopUpIcon.Check)
			.WithNoLabel("NO THANKS", PopUpIcon.Cross)
			.WithCallback(OnCodeConfirmation)
			.Commit();
	}
	
	void OnEnable()
	{
		HideError();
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

	void OnCodeConfirmation(bool isConfirmed)
	{
		if(isConfirmed)
		{
			// Ends any earlier overlay or lock still tied to the token before the new ones attach
			// to it.
			whileSubmitting.EnsureCancelled();
			whileSubmitting.Reset();
			
			HideError();
			AlphaGame.Instance.pleaseWaitOverlay.ActivateWhile(whileSubmitting);
			InputManager.instance.DisallowInputUntil(whileSubmitting, "redeeming code");

			AlphaClient client = new AlphaClient();
			IEnumerator request = client.RequestRedeemCode(codeInput.text, OnCodeResult);
			StartCoroutine(request);
		}
	}

	void OnCodeResult(bool isValid, string content)
	{
		// Cancelling first releases the overlay and input lock on both success and failure.
		whileSubmitting.Cancel();
		if(isValid)
		{
			JSONGifts gifts = LitJson.JsonMapper.ToObject<JSONGifts>(content);
			StringBuilder message = new StringBuilder();
			if(gifts.coins > 0)
			{
				message.Append(gifts.coins);
				message.AppendLine(" coins");
			}

			// The chapter is a zero-based league index, and one not past the current maximum
			// becomes 0, meaning no skip. For example, gift chapter 3 with maximum 1 shows "Skip
			// to chapter 4" and sets MinLeagueIndex 3. Gift chapter 1 with maximum 1 gives 0.
			bool alreadyReached = gifts.chapter <= AlphaGame.Instance.events.MaxUnlockedLeagueIndex;
			int chapter = alreadyReached ? 0 : gifts.chapter;
			if(chapter > 0)
			{
				message.AppendLine("Skip to chapter " + (chapter + 1));
			}

			MetaGameService.Gifts apiGifts = new MetaGameService.Gifts
											 {
												 Coins = gifts.coins,
												 Bears = new System.Collections.Generic.Dictionary<BearDefinition, int>(),
												 MinLeagueIndex = chapter,
											 };

			if(gifts.bears != null && gifts.bears.Count > 0) {
				BearDatabase db = AlphaGame.Instance.bearDB;
				foreach(var kv in gifts.bears) {
					BearDefinition def = db.FindBearDefinitionNamed(kv.Key);
					// Unknown bear names are logged and left out of both the message and the
					// granted bears. A value of 1 reads as a plain new bear, and any other value
					// is shown as its level.
					if(def == null) Debug.LogError("unknown gift bear " + kv.Key);
					else {
						if(kv.Value == 1) message.AppendLine("A new " + def.DisplayName);
						else {
							message.AppendFormat("A new level {0} {1}", kv.Value, def.DisplayName);
							message.AppendLine();
						}
						apiGifts.Bears[def] = kv.Value;
					}
				}
			}

			MetaGameService.Instance.ReceiveGifts(codeInput.text, apiGifts);

			new PopUpDialogRequest("gift-result", "You've received the following:\n\n" + message, PopUpPriority.Info)
				.WithYesLabel("THANKS", PopUpIcon.Check)
				.WithModifiers(PopUpDialog.Modifiers.ShowBear)
				.Commit();

			GetComponent<GenericDialog>().Next();
		}
		else
		{
			// On failure the server's text is shown to the player as-is.
			ShowError(content);
		}
	}
}
