using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// A menu that stands between the player and a match until its condition is met, whichever way
/// (a rewarded video, the remove-ads purchase, an exchange), and the player may cancel.
/// </summary>
public abstract class PaywallMenu : MonoBehaviour
{
	static readonly string s_removeAdsItemID = "no_ads";

	public bool finished;
	public bool canceled;

	/// <summary>
	/// Raised when the menu is prepared, with whether a video ad can be watched.
	/// </summary>
	public event Action<bool> ShownWithAvailableAds;

	protected VideoAdManager adManager;

	protected virtual void Awake()
	{
		adManager = FindObjectOfType<VideoAdManager>();
	}

	void Update()
	{
		if (!finished) finished = IsCompleted();
	}

	protected abstract void OnRewardGiven();
	protected abstract bool IsCompleted();

	public void PrepareForShow()
	{
		canceled = false;
		finished = IsCompleted();
		if (adManager == null) adManager = FindObjectOfType<VideoAdManager>();
		bool adsAvailable = adManager != null && adManager.GetAdAvailability() != VideoAdAvailability.None;
		if (ShownWithAvailableAds != null) ShownWithAvailableAds(adsAvailable);
	}

	public void Cancel()
	{
		canceled = true;
	}

	/// <summary>
	/// The video button's call.
	/// </summary>
	public void WatchVideo()
	{
		StartCoroutine(ShowVideoAd());
	}

	public IEnumerator ShowVideoAd()
	{
		if (adManager == null) yield break;
		bool rewarded = false;
		adManager.ShowAd(() => rewarded = true, GetType().Name);
		while (adManager.IsShowingAd) yield return null;
		if (rewarded)
		{
			OnRewardGiven();
		}
	}

	public IEnumerator PurchaseIAPRemoveAds()
	{
		var iap = AlphaGame.Instance.IAP_Managing;
		bool done = false;
		Action<string, string, bool> onSuccess = (productID, transactionID, isRestoring) => done |= productID == s_removeAdsItemID;
		Action<string> onCancel = productID => done = true;
		Action<string, string, string, bool> onError = (message, productID, transactionID, isRestore) => done = true;
		iap.PurchaseSuccessful += onSuccess;
		iap.PurchaseCancelled += onCancel;
		iap.PurchaseError += onError;
		iap.BuyItem(s_removeAdsItemID);
		while (!done) yield return null;
		iap.PurchaseSuccessful -= onSuccess;
		iap.PurchaseCancelled -= onCancel;
		iap.PurchaseError -= onError;
	}
}
