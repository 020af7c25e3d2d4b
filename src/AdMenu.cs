/*
 * Paywall menu that offers either a video ad or a remove-ads purchase. A granted reward adds an
 * ad-free play credit, and the menu counts as completed once a free entry is available.
 */
using UnityEngine;
using UnityEngine.UI;

public class AdMenu : PaywallMenu {
	public GameObject WatchVideoButton;
	public GameObject RemoveAdsButton;

	void Start() {
		WatchVideoButton.GetComponent<Button>().onClick.AddListener(() => {
			StartCoroutine(ShowVideoAd());
		});

		RemoveAdsButton.GetComponent<Button>().onClick.AddListener(() => {
			StartCoroutine(PurchaseIAPRemoveAds());
		});
	}

	/// <summary>
	/// Runs the base class's show preparation again.
	/// </summary>
	public void Reset() {
		PrepareForShow();
	}

	protected override void OnRewardGiven() {
		MetaGameService.Instance.AddAdFreePlayCredit();
	}

	protected override bool IsCompleted() {
		return MetaGameService.Instance.IsFreeEntryAvailable();
	}
}
