/*
 * Mirrors the meta-game currency in a label, shows a floating negative delta with an animation
 * when currency is spent, and turns the text to the danger color at zero.
 */
using VeldeNia;

using UnityEngine;
using UnityEngine.UI;

internal class CurrencyLabel : MonoBehaviour
{
	[SerializeField] Text label;
	[SerializeField] Text floater;
	
	/// <summary>
	/// Starts at 0, so the first update can never be a decrease and shows no floater.
	/// </summary>
	int lastValue = 0;
	
	void Start()
	{
		MetaGameService mgs = MetaGameService.Instance;
		OnCurrencyUpdated(mgs.Currency);
		mgs.CurrencyUpdated += OnCurrencyUpdated;
		
		if (floater != null)
		{
			floater.color = Color.white;
		}
	}
	
	void OnDestroy()
	{
		if (MetaGameService.HasInstance)
		{
			MetaGameService.Instance.CurrencyUpdated -= OnCurrencyUpdated;
		}
	}
	
	void OnCurrencyUpdated(int newValue)
	{
		int delta = newValue - lastValue;
		
		// Only decreases animate; going from 50 to 30 shows "-20".
		if (delta < 0 && floater != null && base.gameObject.activeInHierarchy)
		{
			floater.text = delta.ToString();
			base.GetComponent<Animator>().SetTrigger("on-spend");
		}
		
		label.text = newValue.ToString();
		lastValue = newValue;

		label.color = (newValue == 0) ? SingletonBehaviour<AlphaMenu>.Instance.uiConstants.dangerTextColor : Color.white;
	}
}
