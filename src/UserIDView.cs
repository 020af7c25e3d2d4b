/*
 * Puts the game's user ID into this object's Text once, at Start.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
class UserIDView : MonoBehaviour
{
    void Start()
    {
        var text = GetComponent<Text>();
        text.text = AlphaGame.Instance.Info.UserID;
    }
}
