/*
 * Drives a full-screen UI image that fades down while any request token is held and fades back up
 * once all requests lapse. Requests collect in a reference counter. Each frame, Update moves a
 * timer toward the duration or back to zero using unscaled time, so the fade still runs while game
 * time is frozen, and maps the normalised timer through a curve to the image alpha. A drop that
 * starts from fully up freezes time and blocks input until the curtain is fully up again.
 */
using UnityEngine;
using UnityEngine.UI;

public class Curtain : MonoBehaviour
{
    public enum Drop
    {
        Fade,
        Instant
    }

    RefCounter curtainRequests = new RefCounter();
    Image cloth;
    float transitionTimer;
    [SerializeField]
    float transitionDuration = 1;
    [SerializeField]
    AnimationCurve normalisedTimerToAlpha;
    Drop lastDropType;

    public void RequestCurtainDownUntil(CancellationToken raiser, Drop dropType)
    {
        curtainRequests.RequestService(raiser);
        // Instant ranks above Fade, so one instant request among fade requests makes the whole
        // drop instant. The type falls back to Fade once no request remains.
        if (dropType > lastDropType)
        {
            lastDropType = dropType;
        }
    }

    public bool IsCurtainFullyDown
    {
        // Exact float equality works because Update clamps the timer to exactly 0 or
        // transitionDuration at the ends.
        get { return transitionTimer == transitionDuration; }
    }

    public bool IsCurtainFullyUp
    {
        get { return transitionTimer == 0; }
    }

    void Awake()
    {
        cloth = GetComponentInChildren<Image>();
    }

    CancellationToken unpauser = new CancellationToken();
    bool IsCurtainDownRequested
    {
        get { return curtainRequests.IsRequested; }
    }

    void Update()
    {
        if (IsCurtainDownRequested && IsCurtainFullyUp)
        {
            // The same token is reused for each drop, so it is reset before it is handed out; the
            // freeze and input lock hold until the token is cancelled once the curtain is fully
            // up.
            unpauser.Reset();
            AlphaGame.Instance.timescaler.MakeRequest(TimescaleRequestPriority.Curtain, 0, unpauser);
            InputManager.instance.DisallowInputUntil(unpauser, "curtain");
        }
        // float.MaxValue reaches fully down in one frame after clamping. In a fade with duration
        // 1, each 0.016 s frame adds 0.016, so the drop takes about 63 frames.
        float timerChange = 
            IsCurtainDownRequested && lastDropType == Drop.Instant ? float.MaxValue :
            IsCurtainDownRequested && lastDropType == Drop.Fade ? Time.unscaledDeltaTime :
            -Time.unscaledDeltaTime;
        transitionTimer += timerChange;
        transitionTimer = Mathf.Clamp(transitionTimer, 0, transitionDuration);

        cloth.gameObject.SetActive(!IsCurtainFullyUp);
        float normalisedTimer = transitionTimer / transitionDuration;
        float newAlpha = normalisedTimerToAlpha.Evaluate(normalisedTimer);
        Color color = cloth.color;
        color.a = newAlpha;
        cloth.color = color;

        if (!IsCurtainDownRequested)
        {
            lastDropType = Drop.Fade;
        }
        if (IsCurtainFullyUp)
        {
            unpauser.EnsureCancelled();
        }
    }
}
