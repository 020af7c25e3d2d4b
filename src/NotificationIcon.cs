/*
 * Shows the attached Image while news is unread and hides it when news is read, using events on
 * the game's news object. It starts hidden and subscribes only if a game instance exists.
 */
using UnityEngine;
using UnityEngine.UI;

public class NotificationIcon : MonoBehaviour
{
    void Awake()
    {
        SetIcon(false);
        if (AlphaGame.HasInstance)
        {
            AlphaGame.Instance.news.OnNewsArrived += OnNewsArrived;
            AlphaGame.Instance.news.OnNewsRead += OnNewsRead;
        }
    }

    void OnDestroy()
    {
        if (AlphaGame.HasInstance)
        {
            AlphaGame.Instance.news.OnNewsArrived -= OnNewsArrived;
            AlphaGame.Instance.news.OnNewsRead -= OnNewsRead;
        }
    }

    void SetIcon(bool state)
    {
        Image image = GetComponent<Image>();
        // Without an Image the news events still arrive but change nothing.
        if (image)
        {
            image.enabled = state;
        }
    }

    void OnNewsArrived()
    {
        SetIcon(true);
    }

    void OnNewsRead()
    {
        SetIcon(false);
    }
}
