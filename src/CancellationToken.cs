/// <summary>
/// A one-shot flag with a cancel event: Cancel fires OnCancel on every call, EnsureCancelled fires
/// it only the first time, and Reset clears both the flag and the subscribers.
/// </summary>
public class CancellationToken {

    public event System.Action OnCancel;
    public bool IsCancelled { get; private set; }

	public CancellationToken() {
		this.IsCancelled = false;
	}
    public void EnsureCancelled() {
        if (!this.IsCancelled) {
            this.Cancel();
        }
    }
    public void Cancel() {
        this.IsCancelled = true;

        if (this.OnCancel != null) {
            this.OnCancel();
        }
    }
    public void Reset() {
		this.IsCancelled = false;
        this.OnCancel = null;
    }
}
