using UnityEngine;

//immediately and synchronously pauses the game when it becomes active and unpauses when it is disabled

class PauseGameWhenActive : MonoBehaviour
{
    private TimescaleController timescaler;
    private CancellationToken unpauser = new CancellationToken();

    void Awake()
    {
        // Begins cancelled so no pause is held before the first enable.
        unpauser.Cancel();
    }

    void OnEnable()
    {
        if (timescaler == null)
        {
            timescaler = AlphaGame.Instance.timescaler;
        }
        // The same token is reused: reset on enable to hold the pause, cancelled on disable to
        // drop it.
        unpauser.Reset();
        timescaler.MakeRequest(TimescaleRequestPriority.Pause, 0f, unpauser);
    }

    void OnDisable()
    {
        unpauser.Cancel();
    }

    void OnDestroy()
    {
        unpauser.EnsureCancelled();
    }
}
