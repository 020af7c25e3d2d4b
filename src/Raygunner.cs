using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The error reporter: each logged error is raised to listeners (the analytics mediator sends it
/// on) with its call stack, tags and key-values.
/// </summary>
public class Raygunner
{
	public event Action<string, string, IList<string>, Dictionary<string, string>> ErrorSent;

	public void LogError(string message, string details)
	{
		Debug.LogWarning("error report: " + message);
		var tags = new List<string> { "error" };
		var keyValues = new Dictionary<string, string> { { "details", details ?? string.Empty } };
		if (ErrorSent != null)
		{
			ErrorSent(message, Environment.StackTrace, tags, keyValues);
		}
	}
}
