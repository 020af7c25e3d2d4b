/*
 * Measures frame times each Update: a moving mean and standard deviation over the last 45 frames,
 * plus an estimate of garbage collections and their frame cost. It also cycles the displayed
 * resource and opens the Reporter log viewer. While the viewer is open, input is blocked and the
 * please-wait overlay is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VeldeNia.Common;


public class ResourcesMonitor : MonoBehaviour
{
    enum DisplayedResource
    {
        CPU, Memory, GC, Playtime
    }
    [SerializeField] Image resourceMonitor;
    [SerializeField] Text resourceLabel;
    [SerializeField] RectTransform logsRoot;
    [SerializeField] Image logsMonitor;
    [SerializeField] Text logsLabel;
    float lastGCTime;
    float lastFrameUsedHeap;
    float smoothedGCTime;
    [Range(0f, 1f)]
    [SerializeField] float gcSmoothing;
    DisplayedResource currentResource;
    Reporter reporter;
    CircularList<float> timeBuffer = new CircularList<float>(s_timeHistorySize);

    public float FrameTimeSmoothed { get; private set; }
    public float FrameTimeStandardDev { get; private set; }
    public float GCFrameCost { get; private set; }

    static readonly int s_timeHistorySize = 45;

    public void ToggleResourceShown ()
    {
        // Steps through the four values and wraps from Playtime back to CPU.
        currentResource = (DisplayedResource)(((int)currentResource + 1) % 4);
    }

    public void ToggleLogsShown ()
    {
        reporter.doShow();
        StartCoroutine(WaitLogsShown());
    }

    IEnumerator WaitLogsShown ()
    {
        var waiting = new CancellationToken();
        InputManager.instance.DisallowInputUntil(waiting, "waiting logs viewer");
        SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(waiting);
        while (reporter.isShowing)
            yield return null;
        waiting.Cancel();
    }

    void Awake ()
    {
        GCFrameCost = 0f;
        reporter = FindObjectOfType<Reporter>();
    }

    void Update ()
    {
        // Milliseconds: a frame of 0.0167 s gives 16.7.
        float t = 1000f * Time.unscaledDeltaTime;
        timeBuffer.Add(t);

        float sum = 0f;
        for (int sampleIndex = 0; sampleIndex < timeBuffer.Count; sampleIndex++)
        {
            float sample = timeBuffer[sampleIndex];
            sum += sample;
        }
        FrameTimeSmoothed = sum / timeBuffer.Count;

        float sumSqrErrors = 0f;
        for (int sampleIndex = 0; sampleIndex < timeBuffer.Count; sampleIndex++)
        {
            float sample = timeBuffer[sampleIndex];
            float sampleError = sample - FrameTimeSmoothed;
            sumSqrErrors += sampleError * sampleError;
        }
        // Population standard deviation, dividing by the sample count rather than the count minus
        // one.
        FrameTimeStandardDev = Mathf.Sqrt(sumSqrErrors / timeBuffer.Count);

        var usedHeap = GC.GetTotalMemory(false);
        // A drop in the managed heap since the last frame is taken as a collection. smoothedGCTime
        // is an exponential average of the seconds between collections: with smoothing 0.9, a
        // previous value of 10 and a new gap of 20, it becomes 11. GCFrameCost is how far this
        // frame exceeds the mean.
        if (usedHeap < lastFrameUsedHeap)
        {
            var gcTime = Time.unscaledTime - lastGCTime;
            smoothedGCTime = gcSmoothing * smoothedGCTime + (1f - gcSmoothing) * gcTime;
            lastGCTime = Time.unscaledTime;
            GCFrameCost = t - FrameTimeSmoothed;
        }
        lastFrameUsedHeap = usedHeap;
    }
}
