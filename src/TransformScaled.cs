using UnityEngine;

/// <summary>
/// Scales this object by scaler relative to the local scale it started with.
/// </summary>
public class TransformScaled : MonoBehaviour
{
    [SerializeField]
    float currentScaler = 1f;

    Vector3 baseScale;
    bool hasBaseScale;

    public float scaler
    {
        get { return currentScaler; }
        set
        {
            currentScaler = value;
            Apply();
        }
    }

    void Awake()
    {
        CaptureBaseScale();
        Apply();
    }

    void CaptureBaseScale()
    {
        if (!hasBaseScale)
        {
            baseScale = transform.localScale;
            hasBaseScale = true;
        }
    }

    void Apply()
    {
        CaptureBaseScale();
        transform.localScale = baseScale * currentScaler;
    }
}
