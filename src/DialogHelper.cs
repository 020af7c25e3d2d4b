/*
 * Exposes methods that open the coin store, with an empty argument, or the event details menu.
 */
using UnityEngine;

public class DialogHelper : MonoBehaviour
{
    public void OpenCoinStore()
    {
        AlphaMenu.Instance.OpenCoinStore("");
    }

    public void OpenEventDetailsMenu()
    {
        AlphaMenu.Instance.eventDetailsMenu.Show();
    }
}
