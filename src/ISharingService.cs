using UnityEngine;

/// <summary>
/// Hands text, or an image with text, to the platform's share sheet.
/// </summary>
public interface ISharingService
{
    void Share(string text);
    void Share(Texture2D imageToShare, string text);
}
