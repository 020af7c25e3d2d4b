using System;
using System.Collections;

/// <summary>
/// A platform's store for the cloud copy of the save file, driven by CloudSaveController.
/// </summary>
public interface ICloudSaveService
{
    /// <summary>
    /// Raised with the downloaded save contents.
    /// </summary>
    event Action<string> ContentDownloaded;
    /// <summary>
    /// Raised with the save ID and, when the upload failed, an error (null on success).
    /// </summary>
    event Action<string, string> UploadCompleted;

    void Init();
    void Shutdown();
    CloudSaveController.AvailabilityState Availability { get; }
    void DebugAvailability();
    IEnumerator TryDownload();
    IEnumerator TryUpload(string contents, string saveID, long playtime);
    void AttemptClearUpload();
    void ForceUserAction();
}
