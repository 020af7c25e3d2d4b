/*
 * Populates a match's bear details dialog with the event name, its description and one cloned
 * entry per selected bear. Each entry shows the bear's name and two description lines, and a line
 * is coloured when its text matches a levelled modifier of the match. While the dialog is showing,
 * a cancellation token keeps the match from ending and blocks input, and hiding the dialog cancels
 * it. Any input press while the dialog is visible cancels it.
 */
using UnityEngine;
using UnityEngine.UI;

internal class BearDetailsMenu : MonoBehaviour
{
	[SerializeField]
	private Text EventNameText;

	[SerializeField]
	private Text EventDescriptionText;

	[SerializeField]
	private GameObject BearEntryPrefab;

	private GenericDialog dialog;

	private CancellationToken token = new CancellationToken();

	private void Start()
	{
		// The handlers are added here and removed on the same dialog in OnDestroy.
		dialog = GetComponent<GenericDialog>();
		dialog.Showing += OnShown;
		dialog.FullyHidden += OnHidden;
	}

	public void SetMatchDefinition(AlphaMatchDefinition def)
	{
		EventNameText.text = def.EventName;
		EventDescriptionText.text = def.EventDesc;
		BearDatabase bearDB = AlphaGame.Instance.bearDB;
		foreach (string bearName in def.SelectedBearNames)
		{
			BearDefinition bearDefinition = bearDB.FindBearDefinitionNamed(bearName);
			// Names that are not found are resolved through FindReplacementBear.
			if (bearDefinition == null)
			{
				bearDefinition = bearDB.FindReplacementBear(bearName);
			}
			GameObject entryObject = Object.Instantiate(BearEntryPrefab);
			entryObject.SetActive(value: true);
			// Clones become siblings of the template prefab, and worldPositionStays false keeps
			// their local layout values.
			entryObject.transform.SetParent(BearEntryPrefab.transform.parent, worldPositionStays: false);
			entryObject.GetComponent<BearDetailsEntry>().BearNameText.text = bearDefinition.DisplayName;
			UnlockedBear unlockedBear = MetaGameService.Instance.FindExistingUnlockedBear(bearDefinition);
			// Bears the player does not own are described at level 1. Owned bears use their level
			// modified against the event's weak affinity.
			int bearLevel = ((unlockedBear != null) ? AffinityUtils.GetAffinityModifiedLevel(unlockedBear, def.EventWeakAffinity) : 1);
			float cachedFinalScoreMultiplier = def.cachedFinalScoreMultiplier;
			BearDetailsEntry entry = entryObject.GetComponent<BearDetailsEntry>();
			SetDescription(bearLevel, 1, cachedFinalScoreMultiplier, bearDefinition, def, entry.desc1);
			SetDescription(bearLevel, 2, cachedFinalScoreMultiplier, bearDefinition, def, entry.desc2);
		}
	}

	private void SetDescription(int level, int descIndex, float scoreMultiplier, BearDefinition bearDef, AlphaMatchDefinition def, Text descLabel)
	{
		descLabel.text = bearDef.GetDescriptionLineAtLevel(level, descIndex, scoreMultiplier);
		// The lookup matches on the rendered text, and no match leaves the line white.
		AlphaMatchDefinition.LevelledModifier levelledModifier = def.FindLevelledModifierWithDescription(descLabel.text);
		UIConstants uiConstants = SingletonBehaviour<AlphaMenu>.Instance.uiConstants;
		descLabel.color = ((!levelledModifier.IsValid) ? Color.white : uiConstants.GetColorForModifier(levelledModifier));
	}

	private void OnDestroy()
	{
		dialog.Showing -= OnShown;
		dialog.FullyHidden -= OnHidden;
	}

	private void OnShown()
	{
		// Cancelling and resetting the shared token releases holds from any earlier showing before
		// new ones are registered.
		token.EnsureCancelled();
		token.Reset();
		SingletonBehaviour<AlphaMatch>.Instance.RequestDontEnd(token);
		InputManager.instance.DisallowInputUntil(token, "bear details");
	}

	private void OnHidden()
	{
		token.EnsureCancelled();
	}

	private void Update()
	{
		if (dialog.IsVisible && PlatformSpecifics.GetInputDown(0))
		{
			dialog.Cancel();
		}
	}
}
