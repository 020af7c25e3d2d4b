using UnityEngine;

/// <summary>
/// Explains the first rock of a match whose event asks for it: when a letter first turns to
/// rock, the bear tells why, once.
/// </summary>
public class TutorialFirstRock : MonoBehaviour
{
	bool isExplained;

	void OnEnable()
	{
		AlphaMatch.Instance.alphaBoard.OnAlphaRocksChanged += OnRocksChanged;
	}

	void OnDisable()
	{
		if (AlphaMatch.HasInstance)
		{
			AlphaMatch.Instance.alphaBoard.OnAlphaRocksChanged -= OnRocksChanged;
		}
	}

	void OnRocksChanged(int x, int y)
	{
		if (isExplained) return;
		isExplained = true;
		var bear = AlphaMatch.Instance.notificationBear;
		bear.ShowBear(false);
		bear.ShowText("A letter you didn't use turned to rock! Use letters before their count runs out.");
	}
}
