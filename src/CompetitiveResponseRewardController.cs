/*
 * Finishes a responder's competitive flow. With no reward tier it quits to the menu. Otherwise it
 * fades down a curtain, builds a challenger reward screen from a prefab beside this object, fills
 * it from the cached reward, runs its menu and then destroys itself.
 */
using System.Collections;
using UnityEngine;

class CompetitiveResponseRewardController : MonoBehaviour
{
    [SerializeField] RewardScreen rewardCache;
    [SerializeField] GameObject rewardScreenPrefab;

    public void ShowReward()
    {
        if (rewardCache.RewardTier == MatchRewardTier.None)
        {
            AlphaGame.Instance.QuitToMenu(AlphaGame.QuitFlag.Default);
        }
        else
        {
            StartCoroutine(ShowRewardScreen());
        }
    }

    IEnumerator ShowRewardScreen()
    {
        var whileFading = new CancellationToken();
        // The token is held while the curtain falls and is cancelled once the fade coroutine has
        // finished.
        var curtainer = AlphaGame.Instance.LowerCurtain(Curtain.Drop.Fade, whileFading, true);

        yield return StartCoroutine(curtainer);

        whileFading.Cancel();

        // Create new competitive reward screen
        GameObject newRewardScreenObj = Instantiate(rewardScreenPrefab);
        newRewardScreenObj.transform.SetParent(this.transform.parent);

        // Reset transform
        var rewardRect = newRewardScreenObj.GetComponent<RectTransform>();
        // Zero offsets stretch the rect to fill its anchors, and unit scale undoes any scale
        // picked up when it was reparented.
        rewardRect.offsetMin = new Vector2(0, 0);
        rewardRect.offsetMax = new Vector2(0, 0);
        newRewardScreenObj.transform.localScale = Vector3.one;

        // Populate new screen with challenger reward
        var newRewardScreen = newRewardScreenObj.GetComponent<CompetitiveChallengerRewardView>();
        newRewardScreen.SetReward(rewardCache.RewardTier, rewardCache.Reward);

        // The menu runs on the match instance because this object is destroyed next, and that
        // would stop coroutines started on it.
        AlphaMatch.Instance.StartCoroutine(newRewardScreen.Menu.Execute());

        // finally remove responders screen
        Destroy(gameObject);
    }
}
