/*
 * Init hooks the static store events and the verifier before starting the mediator, and Shutdown
 * unhooks the same handlers. A finished store purchase becomes a receipt, and a coroutine on the
 * game object verifies it. Its result comes back through the verifier's status event, where it is
 * granted or reported as an error. The restore flag is shared state between the restore events and
 * every purchase made in between.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs in-app purchases: asks the store mediator to buy, has each bought receipt verified, and
/// grants a verified purchase (coins of a pack, or ads removed) before reporting it successful.
/// </summary>
public class IAP_Manager
{
	public event Action StoreInitialized;
	public event Action<string> StoreError;
	public event Action<string> PurchaseStarted;
	public event Action<string> PurchaseCancelled;
	public event Action<string, string> VerificationStarted;
	public event Action<string, string, bool> PurchaseVerified;
	public event Action<string, string, VerificationStatus> VerificationError;
	public event Action<string, string> PurchaseReverifyAborted;
	public event Action<string, string, bool> PurchaseSuccessful;
	public event Action<string, string, string, bool> PurchaseError;

	readonly IIAPMediator mediator = new SoomlaIAPMediator();
	readonly IReceiptVerifier verifier = ReceiptVerifierFactory.Create();
	/// <summary>
	/// Set between RestoreStarted and RestoreFinished, and stamped onto each purchase, so listeners
	/// can tell restored purchases from new ones.
	/// </summary>
	bool isRestoring;

	public void Init()
	{
		// The store events are static delegates, so calling Init twice would subscribe each
		// handler twice and grant each purchase twice.
		IAPEvents.StoreInitialized += OnStoreInitialized;
		IAPEvents.RestoreStarted += OnRestoreStarted;
		IAPEvents.RestoreFinished += OnRestoreFinished;
		IAPEvents.PurchaseError += OnStoreError;
		IAPEvents.PurchaseDone += OnPurchaseDone;
		IAPEvents.PurchaseCancelled += OnPurchaseCancelled;
		verifier.VerificationStatusChanged += OnVerificationStatusChanged;
		mediator.Init();
	}

	public void Shutdown()
	{
		IAPEvents.StoreInitialized -= OnStoreInitialized;
		IAPEvents.RestoreStarted -= OnRestoreStarted;
		IAPEvents.RestoreFinished -= OnRestoreFinished;
		IAPEvents.PurchaseError -= OnStoreError;
		IAPEvents.PurchaseDone -= OnPurchaseDone;
		IAPEvents.PurchaseCancelled -= OnPurchaseCancelled;
		verifier.VerificationStatusChanged -= OnVerificationStatusChanged;
		mediator.Shutdown();
	}

	public void BuyItem(string itemID)
	{
		if (PurchaseStarted != null) PurchaseStarted(itemID);
		mediator.BuyItem(itemID);
	}

	public void RestorePurchases()
	{
		mediator.RestoreTransactions();
	}

	void OnStoreInitialized()
	{
		if (StoreInitialized != null) StoreInitialized();
	}

	void OnRestoreStarted()
	{
		isRestoring = true;
	}

	void OnRestoreFinished(bool success)
	{
		isRestoring = false;
	}

	void OnStoreError(string message)
	{
		if (StoreError != null) StoreError(message);
		// A store error has no product or transaction, hence the two nulls.
		if (PurchaseError != null) PurchaseError(message, null, null, isRestoring);
	}

	void OnPurchaseCancelled(string itemID)
	{
		if (PurchaseCancelled != null) PurchaseCancelled(itemID);
	}

	void OnPurchaseDone(string itemID, Dictionary<string, string> extra)
	{
		// A missing info dictionary becomes an empty one, so the verifier always gets a dictionary
		// to read.
		var purchase = verifier.CreatePurchase(itemID, extra ?? new Dictionary<string, string>());
		purchase.IsRestoring = isRestoring;
		if (VerificationStarted != null) VerificationStarted(purchase.ProductID, purchase.TransactionID);
		// The coroutine runs on the game object because this class is not a MonoBehaviour; the
		// outcome arrives later in OnVerificationStatusChanged.
		AlphaGame.Instance.StartCoroutine(verifier.Verify(purchase));
	}

	void OnVerificationStatusChanged(UnverifiedPurchase purchase, VerificationStatus status)
	{
		// Every status other than Verified is reported and grants nothing.
		if (status != VerificationStatus.Verified)
		{
			if (VerificationError != null) VerificationError(purchase.ProductID, purchase.TransactionID, status);
			if (PurchaseError != null) PurchaseError("purchase not verified: " + status, purchase.ProductID, purchase.TransactionID, purchase.IsRestoring);
			return;
		}
		if (PurchaseVerified != null) PurchaseVerified(purchase.ProductID, purchase.TransactionID, purchase.IsRestoring);
		var store = AlphaGame.Instance.storeAssets;
		// A product that is not a currency pack records 0 coins; the no-ads product records
		// removed ads.
		int coins = store.IsCurrencyPack(purchase.ProductID) ? store.GetQuantityInPack(purchase.ProductID) : 0;
		MetaGameService.Instance.RecordPurchase(purchase.ProductID == AlphaBearStoreAssets.NO_ADS_ID, coins);
		if (PurchaseSuccessful != null) PurchaseSuccessful(purchase.ProductID, purchase.TransactionID, purchase.IsRestoring);
	}
}
