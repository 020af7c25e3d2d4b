/*
 * Fills a bear info panel's labels in one of three ways: from a bare BearDefinition shown as
 * undiscovered, from an UnlockedBear with its level, or from an unlocked bear's stats recomputed
 * at an affinity-boosted level. Each path writes the level label and the two-line description,
 * then SetGenericDescription writes the name, rarity and affinity. The rarity, level and affinity
 * labels are optional and null-checked, while bearName and desc are used directly.
 */
using UnityEngine;
using UnityEngine.UI;

public class BearDescription : MonoBehaviour
{
	public Text bearName;

	public Text desc;

	[Header("Optional Labels")]
	public Text rarity;

	public Text levelDesc;

	public AffinityView affinityLabel;

	public GameObject affinityRoot;

	public void SetBearDefinition(BearDefinition def)
	{
		if (levelDesc != null)
		{
			levelDesc.text = "(Undiscovered)";
		}
		string line1 = ((def.Line1 != null) ? def.Line1 : string.Empty);
		string line2 = ((def.Line2 != null) ? def.Line2 : string.Empty);
		desc.text = string.Format("{0}\n{1}", line1, line2);
		// Trim drops the joining newline when one line is empty, so Line1 "Hi" with an empty Line2
		// shows just "Hi".
		desc.text = desc.text.Trim();
		SetGenericDescription(def);
	}

	public void SetBearDefinition(UnlockedBear bear)
	{
		if (levelDesc != null)
		{
			// At max level the label reads "Max Level". Otherwise it reads, for example, "Level
			// 5/100".
			levelDesc.text = ((!bear.IsMaxLevel) ? string.Format("Level {0}/{1}", bear.Level, bear.Definition.MaxLevel) : "Max Level");
		}
		string line1 = ((bear.Line1 != null) ? bear.Line1 : string.Empty);
		string line2 = ((bear.Line2 != null) ? bear.Line2 : string.Empty);
		desc.text = string.Format("{0}\n{1}", line1, line2);
		desc.text = desc.text.Trim();
		SetGenericDescription(bear.Definition);
	}

	public void SetStrongBearDefinitionAgainstAffinity(UnlockedBear bear, Affinity weakAffinity)
	{
		int affinityModifiedLevel = AffinityUtils.GetAffinityModifiedLevel(bear, weakAffinity);
		if (levelDesc != null)
		{
			levelDesc.text = string.Format("Level {0}/{1} ({2}x against {3} bears)", affinityModifiedLevel, bear.Definition.MaxLevel, AffinityUtils.StrongAffinityLevelMultiplier, weakAffinity.ToString().ToUpper());
		}
		// With at most two modifiers, both lines are regenerated at the modified level, using the
		// multiplier from that same level. With more modifiers, the definition's stored Line1 and
		// Line2 are shown instead.
		if (bear.Definition.Modifiers.Count <= 2)
		{
			float scoreMultiplier = bear.Definition.ComputeScoreMultiplierForBearAtLevel(affinityModifiedLevel);
			string descriptionLineAtLevel = bear.Definition.GetDescriptionLineAtLevel(affinityModifiedLevel, 1, scoreMultiplier);
			string descriptionLineAtLevel2 = bear.Definition.GetDescriptionLineAtLevel(affinityModifiedLevel, 2, scoreMultiplier);
			desc.text = string.Format("{0}\n{1}", descriptionLineAtLevel, descriptionLineAtLevel2);
		}
		else
		{
			desc.text = string.Format("{0}\n{1}", bear.Definition.Line1, bear.Definition.Line2);
		}
		desc.text = desc.text.Trim();
		SetGenericDescription(bear.Definition);
	}

	private void SetGenericDescription(BearDefinition def)
	{
		bearName.text = def.DisplayName.ToUpper();
		if (rarity != null)
		{
			rarity.text = def.Rarity.ToString().ToUpper();
		}
		if (affinityLabel != null)
		{
			affinityLabel.Affinity = def.Affinity;
			// The affinity row is shown only while the new-meta test is on.
			affinityRoot.SetActive(AlphaGame.Instance.Tests.IsNewMetaEnabled());
		}
	}

	public void Clear()
	{
		if (rarity != null)
		{
			rarity.text = string.Empty;
		}
		bearName.text = string.Empty;
		desc.text = string.Empty;
		if (levelDesc != null)
		{
			levelDesc.text = string.Empty;
		}
		// Like the optional labels, affinityRoot is null-checked here.
		if (affinityRoot != null)
		{
			affinityRoot.SetActive(value: false);
		}
	}
}
