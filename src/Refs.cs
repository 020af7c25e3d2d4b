/*
 * Keeps a target object active while any registered cancellation token is live. Each ActivateWhile
 * counts a request, and when the count falls back to zero RefCounter raises ServiceReleased, which
 * deactivates the target.
 */
using UnityEngine;

public class RefCountedGameObjectActivation : MonoBehaviour
{
	[SerializeField] GameObject target;

	RefCounter activationRequests = new RefCounter();


	public void ActivateWhile(CancellationToken activator)
	{
		target.SetActive(true);
		activationRequests.RequestService(activator);
	}

	void Awake()
	{
		activationRequests.ServiceReleased += Hide;
	}

	void OnDestroy()
	{
		activationRequests.ServiceReleased -= Hide;
	}

	void Hide()
	{
		target.SetActive(false);
	}
}

internal class RefCounter
{
    public event System.Action ServiceReleased;

    public bool IsRequested
    {
        get { return this.requestCount > 0; }
    }

    public void RequestService(CancellationToken token)
    {
        this.requestCount++;
        // The count drops each time this token fires OnCancel, and ServiceReleased fires only when
        // the count reaches exactly zero.
        token.OnCancel += this.AttemptReleaseService;
    }

    public int Count 
	{
        get { return this.requestCount; }
    }

    void AttemptReleaseService()
    {
        this.requestCount--;

        if (this.requestCount == 0 && this.ServiceReleased != null)
        {
            this.ServiceReleased();
        }
    }

	int requestCount = 0;
}
