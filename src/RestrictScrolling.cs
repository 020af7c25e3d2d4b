/*
 * Restricts scrolling through InputManager while a token stays uncancelled. Each restriction
 * cancels and resets the token first, and allowing scroll, disabling or destroying the object
 * cancels it and lifts the restriction.
 */
using UnityEngine;


public class RestrictScrolling : MonoBehaviour
{
    [SerializeField] bool isRestrictedWhenActive;
    CancellationToken dragBan = new CancellationToken();
    public void RestrictScroll()
    {
        if (InputManager.instance != null)
        {
            // Ends any earlier restriction before the token is reused, so only one restriction is
            // active at a time.
            dragBan.EnsureCancelled();
            dragBan.Reset();
            InputManager.instance.RestrictScrollingUntil(dragBan);
        }
    }

    public void AllowScroll()
    {
        dragBan.EnsureCancelled();
    }

    void OnEnable()
    {
        if (isRestrictedWhenActive)
            RestrictScroll();
    }

    void OnDisable()
    {
        dragBan.EnsureCancelled();
    }

    void OnDestroy()
    {
        dragBan.EnsureCancelled();
    }
}
