/*
 * Base class for reward presentation screens. InitPresentation resets the open token and pushes
 * this screen onto the menu stack until that token is cancelled. It also restores input on the
 * whole screen and stores the tier and reward; subclasses supply StartPresentation. ExitMatch
 * cancels the token and quits to the menu, and disabling the screen ensures it is cancelled.
 */
using Random = UnityEngine.Random;
using UnityEngine;

public abstract class RewardScreen : MonoBehaviour
{
    [SerializeField]
    private CanvasGroup wholeScreenGroup;
    [SerializeField]
    private PolaroidController polaroidController;

    private CancellationToken whileOpen = new CancellationToken();

    public MatchRewardTier RewardTier { get; private set; }
    public MatchRewardsCard.Reward Reward { get; private set; }

    public virtual void InitPresentation(MatchRewardTier rewardTier, MatchRewardsCard.Reward reward) {
        // Resetting before the push lets a token cancelled by an earlier showing hold this new
        // stack entry.
        whileOpen.Reset();
        SingletonBehaviour<AlphaMenu>.Instance.OpenScreens.PushUntil(gameObject, ScreenStack.Type.ChildMenu, whileOpen);

        wholeScreenGroup.interactable = true;
        wholeScreenGroup.blocksRaycasts = true;
        RewardTier = rewardTier;
        Reward = reward;
    }

    public abstract void StartPresentation();

    public PolaroidController Polaroid {
        get {
            return polaroidController;
        }
    }

    public void ExitMatch() {
        whileOpen.Cancel();
        SingletonBehaviour<AlphaGame>.Instance.QuitToMenu(AlphaGame.QuitFlag.None);
    }

    protected virtual void OnDisable() {
        whileOpen.EnsureCancelled();
    }
}
