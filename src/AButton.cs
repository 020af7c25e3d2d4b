/*
 * Drives a clickable button from mouse callbacks on its collider, switching between the enabled
 * and disabled objects. A click fires only when the press and release both happen on it while it
 * is interactable and no scroll starts in between. Click itself runs onClick only while
 * InputManager allows input.
 */
using UnityEngine;
using UnityEngine.Events;

public class AButton : MonoBehaviour
{
    public GameObject disabledButton;

    public GameObject enabledButton;

    public UnityEvent onClick;

    private bool interactable;

    private bool isDown;

    public bool isScrollingIgnored;
    
    void Awake()
    {
        SetInteractable(true);
    }

    public void SetInteractable(bool interactable)
    {
        if (disabledButton != null)
        {
            disabledButton.SetActive(!interactable);
        }
        if (enabledButton != null)
        {
            enabledButton.SetActive(interactable);
        }

        this.interactable = interactable;
    }

    public bool Interactable
    {
        get { return interactable; }
    }
    
    void Update()
    {
        // A scroll that starts during a press cancels it, unless isScrollingIgnored is set.
        if (isDown && !isScrollingIgnored && InputManager.instance.StartedScrolling)
        {
            isDown = false;
        }
    }

    void OnMouseDown()
    {
        isDown = true;
    }

    void OnMouseUp()
    {
        if (isDown && interactable)
        {
            Click();
        }
        isDown = false;
    }

    void OnMouseExit()
    {
        isDown = false;
    }

    public void Click()
    {
        if (InputManager.instance.IsInputAllowed)
        {
            onClick.Invoke();
        }
    }
}
