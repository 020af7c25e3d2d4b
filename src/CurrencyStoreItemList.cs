using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using VeldeNia;
using Soomla.Store;


internal class CurrencyStoreItemList : MonoBehaviour
{
	/// <summary>
	/// Idle accepts a buy. PreBuyPause and Buying block new buys until ShutDownBuy returns to Idle.
	/// </summary>
	enum State { Idle, PreBuyPause, Buying }
	
	[SerializeField] Sprite popularBadgeSprite;
	[SerializeField] Sprite valueBadgeSprite;
	[SerializeField] Sprite videoIcon;

	[SerializeField] Text errorBox;
	[SerializeField] Text title;
	
	private State m_state = State.Idle;
	/// <summary>
	/// One token is reused for each purchase: Reset starts it, and ShutDownBuy cancels it to
	/// release the overlay, input lock and screen push.
	/// </summary>
	private CancellationToken m_buying = new CancellationToken();
	private VideoAdManager adManager;
	
	[SerializeField] int coinsForVid = 40;
	[SerializeField] int dailyAdLimit = 1;
	
	IList<CurrencyStoreItem> itemInstances  = new List<CurrencyStoreItem>();

	void Awake()
	{
		adManager = GameObject.FindObjectOfType<VideoAdManager>();
		
		// The first child serves as the template for all currency buttons.
		GameObject prefab = transform.GetChild(0).gameObject;
		
		// The first button reuses the template itself; the rest are clones. When ads are on, the
		// ad button takes index 0.
		bool isFirstButton = true;
		if(PlatformSpecifics.DoesAds())
		{
			CreateCurrencyButtonNamed("Store Ad", OnRequestAd, isFirstButton, prefab);
			isFirstButton = false;
		}
		
		var currencyStoreItemIDs = SingletonBehaviour<AlphaGame>.Instance.storeAssets.DetailedCurrencyPacks;
		for (int i = 0; i < currencyStoreItemIDs.Count; i++)
		{
			var itemContents = currencyStoreItemIDs[i];
			string itemName = "Store " + itemContents.Quantity; // Game likely does not require different names for its gameobjects.
			
			// itemContents is declared inside the loop, so each lambda captures its own pack.
			UnityEngine.Events.UnityAction clickCallback = () => {StartCoinBuy(itemContents.ID);};
			CreateCurrencyButtonNamed(itemName, clickCallback, isFirstButton, prefab);
			isFirstButton = false;
		}
		
		var dialog = base.GetComponentInParent<GenericDialog>();
		dialog.Showing += OnShowing;
		dialog.FullyHidden += OnHidden;
	}

	void CreateCurrencyButtonNamed(string name, UnityEngine.Events.UnityAction clickCallback, bool isFirst, GameObject prefab)
	{
		// Reparenting keeps world position and scale is reset to one, so clones match the
		// template's size.
		var instanceGO = isFirst ? prefab : GameObject.Instantiate(prefab);
		instanceGO.transform.SetParent(base.transform, true);
		instanceGO.transform.localScale = Vector3.one;
		instanceGO.name = name;
			
		CurrencyStoreItem csi = instanceGO.GetComponent<CurrencyStoreItem>();
		itemInstances.Add(csi);
			
		Button button = instanceGO.GetComponent<Button>();
		button.onClick.AddListener(clickCallback);
	}
		
	void OnDestroy()
	{
		var dialog = base.GetComponentInParent<GenericDialog>();
		if (dialog != null)
		{
			dialog.Showing -= OnShowing;
			dialog.FullyHidden -= OnHidden;
		}
	}
	
	/// <summary>
	/// Ad availability is only listened to while shown; the subscription is added in OnShowing.
	/// </summary>
	void OnHidden()
	{
		adManager.AdAvailabilityChanged -= UpdateAdButtonActive;
	}
	
	void OnRequestAd()
	{
		StartCoroutine(ShowAd());
	}
	
	IEnumerator ShowAd()
	{
		// A half-second unscaled pause before showing the ad. Availability is checked again
		// afterwards since it may have changed.
		float initialPauseEndTime = Time.unscaledTime + 0.5f;
		while (Time.unscaledTime < initialPauseEndTime)
		{
			yield return null;
		}
		
		if (adManager.GetAdAvailability() != VideoAdAvailability.None)
		{
			// The reward is granted only from the ad manager's callback.
			adManager.ShowAd(OnAdRewardDue, "currencystore");
		}
	}
	
	void OnAdRewardDue()
	{
		//Bump ad-watched count
		MetaGameService.Instance.PayForItem(MetaGameService.BoughtItem.VideoReward, -coinsForVid);
		MetaGameService.Instance.TrackNewCoinAdWatched();
	}
		
	void OnShowing()
	{
		if (SingletonBehaviour<AlphaMenu>.HasInstance)
		{
			title.text = SingletonBehaviour<AlphaMenu>.Instance.coinStoreTitle;
		}
		
		// When ads are on, the pack buttons start at index 1, after the ad button.
		int adButtonRaiseItemsBy = 0;
		if(PlatformSpecifics.DoesAds())
		{
			adButtonRaiseItemsBy = 1;
			// Configure button
			CurrencyStoreItem item = itemInstances[0];
			item.SetQuantity(coinsForVid);
			item.SetBadge(null);
			item.SetLabel("WATCH ADVERT");
			item.SetIcon(videoIcon);
			
			// Listen for availability
			adManager.AdAvailabilityChanged += UpdateAdButtonActive;

			// Ad Button may be present but inactive
			// -> initiating the show can involve HTTP calls and animations but does not guarantee anything
			//  concrete on its own.
			bool isInitialAvailability = (adManager.GetAdAvailability() != VideoAdAvailability.None);
			bool isAdButtonActive = SetIsAdButtonActive(isInitialAvailability);
			
			SingletonBehaviour<AlphaMenu>.Instance.InvokeCoinStoreShownWithAds(isAdButtonActive);
		}
		
		
		// The order must match Awake, since buttons are matched to packs by index.
		var currencyStoreItemIDs = SingletonBehaviour<AlphaGame>.Instance.storeAssets.DetailedCurrencyPacks;
		for (int i = 0; i < currencyStoreItemIDs.Count; i++)
		{
			var itemContents = currencyStoreItemIDs[i];
			CurrencyStoreItem item = itemInstances[i + adButtonRaiseItemsBy];
			item.SetQuantity(itemContents.Quantity);
			// Falls back to the default price when the store has no market details.
			if (itemContents.MarketDetails == null)
			{
				item.SetValue(itemContents.DefaultPrice);
			}
			else
			{
				item.SetValue(itemContents.MarketDetails);
			}

			item.SetIcon(itemContents.Icon);
			Sprite badgeImg = (itemContents.Badge == AlphaBearStoreAssets.BadgeType.Popular) ? popularBadgeSprite :
												(itemContents.Badge == AlphaBearStoreAssets.BadgeType.Value) ? valueBadgeSprite : null;
			item.SetBadge(badgeImg);
		}
		
		errorBox.enabled = false;
	}
	
	void UpdateAdButtonActive(bool isAdAvailable)
	{
		SetIsAdButtonActive(isAdAvailable);
	}
	
	bool SetIsAdButtonActive(bool isAdAvailable)
	{
		// Implies that the server did not modify the number of ads that was provided.
		bool buttonNotMaxedOut = MetaGameService.Instance.CoinAdsWatchedToday < dailyAdLimit;
		
		// Kind of unexpected for an action to rewrite a bunch of stuff.
		// But since we have complex behavior of two independent conditions:
		// 1) local per-day pseudo-maximum and 2) live check for ad providers have availablity,
		// it seems like this _is_ the one interface to update button availablity.
		itemInstances[0].IsActive = buttonNotMaxedOut && isAdAvailable;
		
		// And confirmation to our caller on what actually happened in the rewrite.
		return itemInstances[0].IsActive;
	}

	void StartCoinBuy(string packID)
	{
		// Clicks during an active purchase are ignored.
		if (m_state == State.Idle)
		{
			StartCoroutine(BuyCoins(packID));
		}
	}

	IEnumerator BuyCoins(string packID)
	{
		Debug.Log("Buy Coins: " + packID);
		
		if (!PlatformSpecifics.DoesIAP())
		{
			// On platforms without IAP the dialog closes and the upsell is shown instead.
			GetComponentInParent<GenericDialog>().Cancel();
			SingletonBehaviour<AlphaGame>.Instance.upselling.Upsell(null);
			yield break;
		}

		m_state = State.PreBuyPause;
		errorBox.enabled = false;

		// Force a 500ms pause before allowing the purchase call, in order to allow
		// the dialog to close cleanly.
		float initialPauseEndTime = Time.unscaledTime + 0.5f;
		while (Time.unscaledTime < initialPauseEndTime)
		{
			yield return null;
		}

		m_state = State.Buying;

		m_buying.Reset();

		// The overlay, input lock and screen push all use m_buying, so cancelling the token
		// releases all three together.
		SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(m_buying);

		// Handlers are attached per purchase and detached in ShutDownBuy, so they do not pile up.
		SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.PurchaseCancelled += OnPurchaseCancelled;
		SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.PurchaseError += OnPurchaseError;
		SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.PurchaseSuccessful += OnPurchase;
		
		InputManager.instance.DisallowInputUntil(m_buying, "buying coin pack");
		SingletonBehaviour<AlphaMenu>.Instance.OpenScreens.PushUntil("Buying-" + packID, ScreenStack.Type.Dialog, m_buying);
		
		SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.BuyItem(packID);
	}

	void OnPurchase(string productID, string transactionID, bool isRestoring)
	{
		// Only a currency pack finishing during Buying ends this purchase; other product events
		// are ignored.
		if (m_state == State.Buying && SingletonBehaviour<AlphaGame>.Instance.storeAssets.IsCurrencyPack(productID))
		{
			ShutDownBuy();
		}
	}

	void OnPurchaseCancelled(string cancelledItem)
	{
		// HACK: Can't trust that this is the right purchase. who cares.
		ShutDownBuy();
	}

	void OnPurchaseError(string errorMessage, string productID, string transactionID, bool isRestore)
	{
		errorBox.text = string.IsNullOrEmpty(errorMessage) ? "An unknown error occured" : errorMessage;
		errorBox.enabled = true;

		// HACK: Can't trust that this is the right purchase. who cares.
		ShutDownBuy();
	}

	/// <summary>
	/// Every purchase outcome ends here. It guards against AlphaGame or IAP_Managing being gone
	/// during teardown and always returns to Idle.
	/// </summary>
	void ShutDownBuy()
	{
		m_buying.EnsureCancelled();

		if (SingletonBehaviour<AlphaGame>.HasInstance)
		{
			var game = SingletonBehaviour<AlphaGame>.Instance;
			if (game.IAP_Managing != null)
			{
				game.IAP_Managing.PurchaseCancelled -= OnPurchaseCancelled;
				game.IAP_Managing.PurchaseError -= OnPurchaseError;
				game.IAP_Managing.PurchaseSuccessful -= OnPurchase;
			}
		}
		
		m_state = State.Idle;
	}
}
