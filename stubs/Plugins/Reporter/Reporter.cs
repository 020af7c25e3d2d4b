// Log-viewer stand-in for the Reporter debug SDK (written for this project): a MonoBehaviour that keeps the log the game writes and shows it on doShow() until the back key (Escape) closes the viewer.
using System.Collections.Generic;
using UnityEngine;

public class Reporter : MonoBehaviour
{
    /// <summary>The log lines kept, the latest last (at most 1000).</summary>
    readonly List<string> logs = new List<string>();

    public bool isShowing { get; private set; }

    public void doShow() { isShowing = true; }

    void OnEnable() { Application.logMessageReceived += Keep; }
    void OnDisable() { Application.logMessageReceived -= Keep; }

    void Keep(string condition, string stackTrace, LogType type)
    {
        logs.Add("[" + type + "] " + condition);
        if (logs.Count > 1000) logs.RemoveAt(0);
    }

    void Update()
    {
        if (isShowing && Input.GetKeyDown(KeyCode.Escape)) isShowing = false;
    }
}
