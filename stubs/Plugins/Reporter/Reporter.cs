// Log-viewer stand-in for the Reporter debug SDK (written for this project): a MonoBehaviour that shows the viewer on doShow() until the back key (Escape) closes it.
using UnityEngine;

public class Reporter : MonoBehaviour
{
    public bool isShowing { get; private set; }

    public void doShow() { isShowing = true; }

    void Update()
    {
        if (isShowing && Input.GetKeyDown(KeyCode.Escape)) isShowing = false;
    }
}
