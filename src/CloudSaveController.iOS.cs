/*
 * Returns the iCloud service name that matches the running iOS major version.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using Semver;

[Serializable]
public class iOSCloudSaveService : ScriptableObject
{
	public static string GetICloudServiceName()
	{
		// Captures the trailing version number, for example "iPhone OS 7.1.2" gives 7.1.2, major
		// 7, so the older name is used. With no match, the newer name is returned.
		Match match = Regex.Match(SystemInfo.operatingSystem, @".*\s+(\d+(\.\d+)*)(\s+.*)?");
		if (match.Success)
		{
			var semver = Semver.SemVersion.Parse(match.Groups[1].Value);
			// http://developer.apple.com/library/ios/#documentation/General/Reference/InfoPlistKeyReference/Articles/iCloudServices.html
			if (semver.Major < 8) return "iCloud Documents and Data";
		}
		// https://developer.apple.com/library/ios/#documentation/General/Conceptual/iCloudDesignGuide/Chapters/iCloudFundametals.html#//apple_ref/doc/uid/TP40012094-CH6-SW35
		return "iCloud Drive";
	}

}
