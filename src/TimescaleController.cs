using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Decides Time.timeScale from the live requests: the one with the highest priority wins, the
/// newest among equals. A request lives until its token is cancelled; with none left the scale is
/// back to 1.
/// </summary>
public class TimescaleController : MonoBehaviour
{
    class Request
    {
        public TimescaleRequestPriority Priority;
        public float Timescale;
        public CancellationToken Releaser;
        public System.Action Release;
    }

    readonly List<Request> requests = new List<Request>();
    bool isDestroyed;

    /// <summary>
    /// Holds Time.timeScale at timescale until releaser is cancelled, unless a request of higher
    /// priority is live. An already cancelled token makes no request.
    /// </summary>
    public void MakeRequest(TimescaleRequestPriority priority, float timescale, CancellationToken releaser)
    {
        if (releaser.IsCancelled || isDestroyed)
        {
            return;
        }

        // A token used again (after a Reset dropped its handlers) replaces its earlier request.
        for (int i = requests.Count - 1; i >= 0; --i)
        {
            if (requests[i].Releaser == releaser)
            {
                releaser.OnCancel -= requests[i].Release;
                requests.RemoveAt(i);
            }
        }

        var request = new Request { Priority = priority, Timescale = timescale, Releaser = releaser };
        request.Release = () => Release(request);
        releaser.OnCancel += request.Release;
        requests.Add(request);
        Apply();
    }

    void Release(Request request)
    {
        request.Releaser.OnCancel -= request.Release;
        if (requests.Remove(request))
        {
            Apply();
        }
    }

    void Apply()
    {
        if (isDestroyed)
        {
            return;
        }

        Request winner = null;
        for (int i = 0; i < requests.Count; ++i)
        {
            if (winner == null || requests[i].Priority >= winner.Priority)
            {
                winner = requests[i];
            }
        }
        Time.timeScale = winner != null ? winner.Timescale : 1f;
    }

    void OnDestroy()
    {
        for (int i = 0; i < requests.Count; ++i)
        {
            requests[i].Releaser.OnCancel -= requests[i].Release;
        }
        requests.Clear();
        isDestroyed = true;
        Time.timeScale = 1f;
    }
}
