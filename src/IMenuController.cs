using System.Collections;

/// <summary>
/// A menu step that AlphaMenu runs in sequence: Execute runs until the step is done or cancelled,
/// then Hide takes it off screen.
/// </summary>
public interface IMenuController
{
    IEnumerator Execute();
    bool IsCanceled();
    void Cancel();
    void Hide();
    /// <summary>
    /// Whether cancelling the step after this one may step back to this one.
    /// </summary>
    bool CanCancelBackToThis { get; }
}
