/*
 * A single currency store button whose setters fill in the quantity, price text, icon and optional
 * badge, plus an IsActive switch that dims and disables the item.
 */
using System;

using UnityEngine;
using UnityEngine.UI;



internal class CurrencyStoreItem : MonoBehaviour
{
	[SerializeField] Text quantityLabel;
	[SerializeField] Text valueLabel;
	[SerializeField] Image icon;
	[SerializeField] Image badge;
	
	[SerializeField] CanvasGroup group;
	[SerializeField] Text disabledLabel;
	
	public void SetQuantity(int quantity)
	{
		quantityLabel.text = quantity.ToString();
	}
	
	public void SetLabel(string label)
	{
		valueLabel.text = label;
	}

	public void SetValueCents( int valueCents )
	{
		// The cents are split into dollars and two-digit cents, so 1999 becomes "$19.99" and 500
		// becomes "$5.00".
		string label = String.Format("${0}.{1:D2}", Mathf.FloorToInt(valueCents / 100.0f), (valueCents % 100));
		SetLabel(label);
	}
	
	public void SetValue(Soomla.Store.MarketItem marketDetails)
	{
		SetLabel(marketDetails.MarketPriceAndCurrency);
	}
	
	public void SetValue(double value)
	{
		valueLabel.text = string.Format("${0:0.00}", value);
	}
	
	public void SetIcon(Sprite iconSprite)
	{
		icon.sprite = iconSprite;
	}
	
	public void SetBadge(Sprite badgeSprite)
	{
		// A null sprite hides the badge rather than showing an empty image.
		badge.enabled = badgeSprite != null;
		badge.sprite = badgeSprite;
	}
	
	/// <summary>
	/// Inactive items fade to half alpha, stop taking input, and show the disabled label in place
	/// of the icon and price; the getter reads back interactability.
	/// </summary>
	public bool IsActive
	{
		set
		{
			group.alpha = value ? 1.0f : 0.5f;
			group.interactable = value;
			
			icon.enabled = value;
			disabledLabel.enabled = !value;
			valueLabel.enabled = value;
		}
		get
		{
			return group.interactable;
		}
	}
	
	void Awake()
	{
		IsActive = true;
	}
}
