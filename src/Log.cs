using UnityEngine;

public class Log
{
	/// <summary>
	/// Global switch that stays off unless code sets it at runtime.
	/// </summary>
	public static bool LogSpawns = false;

	/// <summary>
	/// Every message the engine logs.
	/// </summary>
	public static event Application.LogCallback Callbacks
	{
		add { Application.logMessageReceived += value; }
		remove { Application.logMessageReceived -= value; }
	}

}
