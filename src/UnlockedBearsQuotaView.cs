/*
 * Shows the number of unlocked bears against the visible total, such as 12 and /40. The counts
 * refresh on Awake, on every enable, when the bear database updates and when a bear unlocks, and
 * the labels are left unchanged while the database is not valid.
 */
using UnityEngine;
using UnityEngine.UI;

internal class UnlockedBearsQuotaView : MonoBehaviour
{
    [SerializeField]
    private Text unlockedLabel = null;
    [SerializeField]
    private Text totalLabel = null;

    private void Awake()
    {
        AlphaGame.Instance.bearDB.BearsUpdated += OnNewBears;
        MetaGameService.Instance.NewBearUnlocked += OnBearUnlocked;
        OnNewBears();
    }

    private void OnEnable()
    {
        // Refreshes counts that may have changed while the view was disabled.
        OnNewBears();
    }

    private void OnDestroy()
    {
        // The singletons may already be gone at teardown, so each unsubscribe is guarded.
        if(AlphaGame.HasInstance)
        {
            AlphaGame.Instance.bearDB.BearsUpdated -= OnNewBears;
        }
        if(MetaGameService.HasInstance)
        {
            MetaGameService.Instance.NewBearUnlocked -= OnBearUnlocked;
        }
    }

    private void OnBearUnlocked(UnlockedBear newBear)
    {
        OnNewBears();
    }

    private void OnNewBears()
    {
        if(AlphaGame.Instance.bearDB.IsValid)
        {
            unlockedLabel.text = MetaGameService.Instance.UnlockedBears.Count.ToString();
            totalLabel.text = "/" + AlphaGame.Instance.bearDB.CalculateVisibleBearCount();
        }
    }
}
