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
#if UNITY_IOS
        Sprite platformImage = iOSImage;
#elif UNITY_WEBGL
        Sprite platformImage = webImage;
#else
        Sprite platformImage = androidImage;
#endif
        Sprite imageToUse = platformImage != null ? platformImage : imageComp.sprite;

        imageComp.sprite = imageToUse;
    }
}
