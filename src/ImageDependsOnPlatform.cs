using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
internal class ImageDependsOnPlatform : MonoBehaviour
{
    [SerializeField]
    private Sprite iOSImage = null;

    [SerializeField]
    private Sprite androidImage = null;

    [SerializeField]
    private Sprite webImage = null;

    private void Awake()
    {
        var imageComp = GetComponent<Image>();
        Sprite imageToUse = androidImage != null ? androidImage : imageComp.sprite;

        imageComp.sprite = imageToUse;
    }
}
