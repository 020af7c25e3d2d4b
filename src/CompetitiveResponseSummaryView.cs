/*
 * Fills one row that is used both for a challenge response and for a leaderboard entry. The
 * response form picks a win or loss icon and names the row. It also caches the challenge and
 * index, so tapping the row opens the details screen through the submenu. The leaderboard form
 * shows a one-based rank instead.
 */
using UnityEngine;
using UnityEngine.UI;

class CompetitiveResponseSummaryView : MonoBehaviour
{
    [SerializeField] Text victoryLabel;

    [SerializeField] Image victoryIcon;
    [SerializeField] Sprite winSprite;
    [SerializeField] Sprite lossSprite;

    [SerializeField] Text nameLabel;
    [SerializeField] Text scoreLabel;

    [SerializeField] CompetitiveModeSubmenuController submenu;

    AlphaClient.CompetitiveChallengeInstance cachedChallenge;
    int cachedResponseIndex;

    public void Set(AlphaClient.CompetitiveChallengeInstance challenge, int responseIndex)
    {
        var ourScore = challenge.Score;
        var response = challenge.ResponseList.Responses[responseIndex];

        // The icon is from the responder's side: a responder score at or above ours shows the win
        // sprite, as a tie is the responder's win.
        var isChallengerLoser = response.Score >= ourScore;
        victoryIcon.sprite = isChallengerLoser ? winSprite : lossSprite;

        // The local player's own response shows "YOUR SCORE" in place of a nickname.
        var isUs = response.RespondingPlayerID == AlphaGame.Instance.Info.UserID;
        nameLabel.text = isUs ? "YOUR SCORE" : response.RespondingPlayerNickname;
        SetScoreLabel(response.Score);

        cachedChallenge = challenge;
        cachedResponseIndex = responseIndex;
    }

    public void Set(int rank, string nickname, int score)
    {
        // The rank is zero-based here, so rank 0 shows "1".
        victoryLabel.text = (rank + 1).ToString();
        nameLabel.text = nickname;
        SetScoreLabel(score);
    }

    /// <summary>
    /// This relies on the cache set by the response form of Set; the leaderboard form leaves that
    /// cache unchanged.
    /// </summary>
    public void TransitionToDetails()
    {
        submenu.TransitionToDetailsScreen(cachedChallenge, cachedResponseIndex);
    }

    void SetScoreLabel(int score)
    {
        scoreLabel.text = score.ToString("n0");
    }
}
