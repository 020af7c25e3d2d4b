using UnityEngine;

public class Log
{
	/// <summary>
	/// Global switch that stays off unless code sets it at runtime.
	/// </summary>
	public static bool LogSpawns = false;

}
