/*
 * Downloads a set of text files from a server, stores them encrypted in PlayerPrefs and offers
 * them to listeners together with a version number. TryRefresh runs on Awake and at each match
 * start, and checks at most once per checkHoursInterval. RefreshCache reads a header JSON for the
 * remote version and, if that version is newer, downloads every file as an unsaved candidate.
 * TryUseCachedFiles then raises CandidateFilesAvailable, and listeners call TryGetContents.
 * Candidates are persisted only when no listener throws; otherwise the stored copy is tried, and
 * as a last resort the bundled Resources fallbacks (public version -1).
 */
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

[System.Serializable]
public class RemoteFileCacher : MonoBehaviour
{
	[SerializeField] bool isBadDownloadSimulated;
	[SerializeField] int checkHoursInterval;
	[SerializeField] RemoteCacheConfig defaultConfig;
	RemoteCacheConfig config;
	bool alwaysLoadLocal;
	EncryptionService encrypter;
	bool isRefreshing;
	/// <summary>
	/// -1 means neither a download nor a stored copy was accepted, so TryGetContents serves the
	/// bundled fallbacks.
	/// </summary>
	int publicVersion = -1;
	/// <summary>
	/// Downloaded texts keyed by file ID. They wait here until listeners accept them, and are
	/// cleared at the start of each refresh and after adoption.
	/// </summary>
	Dictionary<string, string> candidateCaches = new Dictionary<string, string>();
	/// <summary>
	/// Version read from the header in the latest refresh; it is 0 when the header failed to
	/// download or parse.
	/// </summary>
	int candidateVersion = -1;

	public event System.Action<RemoteFileCacher> CandidateFilesAvailable;
	public event System.Action<int> FileRefreshCompleted;
	
	/// <summary>
	/// Picks the source that matches the version being offered. With -1 it uses the Resources
	/// fallback. While candidates are being adopted (candidate version equals the public version
	/// and candidates are still held) it uses the candidate text. Otherwise it uses the stored copy
	/// with its stored version. The validator receives the contents and that version.
	/// </summary>
	public void TryGetContents (string fileID, System.Action<string,int> validator)
	{
		if (PublicVersion == -1)
		{
			validator(GetFallback(fileID), PublicVersion);
		}
		else if (candidateVersion == PublicVersion && candidateCaches.Count > 0)
		{
			validator (candidateCaches[fileID], PublicVersion);
		}
		else
		{
			validator (GetCache(fileID), GetCacheVersion());
		}
	}

	public int PublicVersion
	{
		get
		{
			return publicVersion;
		}
	}

	public void TryRefresh ()
	{
		// isRefreshing stops overlapping refresh coroutines, and local-only mode never contacts
		// the server.
		if (!isRefreshing && !alwaysLoadLocal)
		{
			StartCoroutine(RefreshCache());
		}
	}
	
	public void SetRemoteConfig (RemoteCacheConfig newConfig)
	{
		config = newConfig;
		alwaysLoadLocal = config.alwaysLoadLocal;
		// Cleared so that the next use of Encrypter builds a service with the new config's key.
		encrypter = null;
	}

	/// <summary>
	/// Shape of the header JSON as mapped by JsonMapper. Only release_version is used as the
	/// version.
	/// </summary>
	struct FileMetadata
	{
		public int release_version;
		public int debug_version;

		public int Version
		{
			get
			{
				return release_version;
			}
		}
	}

	void Awake ()
	{
		// The config must be set before CleanUpOldPrefs and the refresh, because both read it.
		if (config == null)
			SetRemoteConfig(defaultConfig);
		CleanUpOldPrefs();
		SingletonBehaviour<AlphaGame>.Instance.StartedMatch += OnMatchStarted;

		// The refresh runs synchronously until its first yield. TryUseCachedFiles then offers the
		// stored copy or the fallbacks at once, so listeners have content before any download
		// finishes.
		TryRefresh();
		TryUseCachedFiles();
	}

	void OnDestroy ()
	{
		if (SingletonBehaviour<AlphaGame>.HasInstance)
			SingletonBehaviour<AlphaGame>.Instance.StartedMatch -= OnMatchStarted;
	}

	void CleanUpOldPrefs ()
	{
		// For each expired prefix, deletes its version key and the cache key of every configured
		// file ID under that prefix.
		for (int prefIndex = 0; prefIndex < config.expiredPrefs.Length; ++ prefIndex)
		{
			string key = GetCacheVersionPref(config.expiredPrefs[prefIndex]);
			if (PlayerPrefs.HasKey(key))
				PlayerPrefs.DeleteKey(key);

			for (int fileIndex = 0; fileIndex < config.remoteFiles.Length; ++ fileIndex)
			{
				string key2 = GetCachePref(config.remoteFiles[fileIndex].ID, config.expiredPrefs[prefIndex]);
				if (PlayerPrefs.HasKey(key2))
				{
					Debug.Log("removing cache key " + key2);
					PlayerPrefs.DeleteKey(key2);
				}
			}
		}
	}

	void OnMatchStarted (AlphaMatch newMatch)
	{
		TryRefresh();
	}
	
	EncryptionService Encrypter
	{
		get
		{
			if (encrypter == null)
				encrypter = new EncryptionService(config.encryptKey);
			return encrypter;
		}
	}

	string HeaderURL
	{
		get
		{
			return Path.Combine((string)config.remoteRootURL, config.remoteHeaderFilename);
		}
	}

	string RemoteFileDir
	{
		get
		{
			string remoteDir = config.remoteReleaseDir;
			return Path.Combine((string)config.remoteRootURL, remoteDir);
		}
	}

	IEnumerator RefreshCache ()
	{
		// With no stored timestamp the hours come back as int.MaxValue, so the first run always
		// checks. For example, with an interval of 6 and a last check 5 hours ago, the refresh
		// ends here without setting isRefreshing.
		int hoursSinceLastCheck = GetHoursSinceLastCheck();
		if (hoursSinceLastCheck < checkHoursInterval)
			yield break;

		isRefreshing = true;

		// A random query value on every URL keeps intermediate HTTP caches from returning an old
		// copy.
		string cacheBusterSuffix = SingletonBehaviour<AlphaGame>.Instance.internet.CreateRandomSuffix();
		// When a bad download is simulated, the header URL gets an extra suffix and every
		// downloaded text is replaced, which exercises the failure paths.
		string badDownloadSuffix = isBadDownloadSimulated ? "xxx" : string.Empty;
		WWW headerLoader = new WWW (HeaderURL + badDownloadSuffix + "?rnd=" + cacheBusterSuffix);
		yield return headerLoader;
		candidateVersion = GetRemoteVersion(headerLoader);

		int cachedVersion = GetCacheVersion();
		// A failed header (version 0) still forces a download. Otherwise files are fetched only
		// when the remote version is newer: cached 12 and remote 13 fetches, while cached 12 and
		// remote 12 does not.
		bool isNewVersionToFetch = candidateVersion == 0 || cachedVersion < candidateVersion;
		Debug.Log("CACHE is fetching: " + isNewVersionToFetch + " on local/remote " + cachedVersion + "/" + candidateVersion);
		
		// Cleared so that leftovers from an earlier round are never adopted under the new version.
		candidateCaches.Clear();

		if (isNewVersionToFetch)
		{
			string remoteDir = RemoteFileDir;
			// kick off all loads first
			WWW[] requests = new WWW[config.remoteFiles.Length];
			for (int requestIndex = 0; requestIndex < requests.Length; requestIndex ++)
			{
				string remoteFileURL = Path.Combine(remoteDir, config.remoteFiles[requestIndex].ServerFilename);
				// Path.Combine may insert backslashes, which are invalid in a URL.
				remoteFileURL = remoteFileURL.Replace("\\", "/");
				requests[requestIndex] = new WWW(remoteFileURL + "?rnd=" + cacheBusterSuffix);
			}

			// wait for loads to be done
			bool isAllComplete = false;
			// All requests run in parallel; they are polled once per frame until every one reports
			// done.
			while (!isAllComplete) 
			{
				yield return null;
				isAllComplete = true;
				
				for (int requestIndex = 0; requestIndex < requests.Length; requestIndex ++)
				{
					isAllComplete = isAllComplete && requests[requestIndex].isDone;
				}
			}
			
			// check for errors
			bool isAllOK = true;
			// A single failed file discards the whole set, so files are only ever adopted together
			// under one version.
			for (int requestIndex = 0; requestIndex < requests.Length; requestIndex ++)
			{
				bool isThisError = !string.IsNullOrEmpty(requests[requestIndex].error);
				if (isThisError)
				{
					SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError("error loading cached file " + config.remoteFiles[requestIndex].ID, requests[requestIndex].error);
					
					isAllOK = false;
				}
			}
			
			if (isAllOK)
			{
				Debug.Log ("CACHE got cache " + gameObject.name);
				for (int requestIndex = 0; requestIndex < requests.Length; requestIndex ++)
				{
					string candidateID = config.remoteFiles[requestIndex].ID;
					candidateCaches[candidateID] = isBadDownloadSimulated ? "xxx" : requests[requestIndex].text;
				}
				
			}
		}
		
		// Stamped even when nothing was fetched or a download failed, so the next check waits a
		// full interval.
		StampLastCheckTime();
		
		if (candidateCaches.Count > 0)
		{
			// Unless the menu exists and is idle, adoption waits until the curtain is fully down,
			// so content swaps while hidden.
			if (!SingletonBehaviour<AlphaMenu>.HasInstance || !SingletonBehaviour<AlphaMenu>.Instance.IsIdleInMenu)
			{
				while (!SingletonBehaviour<AlphaGame>.Instance.curtain.IsCurtainFullyDown)
					yield return null;
			}

			Debug.Log ("CACHE processing");
			var parsingFiles = new CancellationToken();
			// The overlay stays up while the token is live. The one-frame yield lets it appear
			// before the synchronous TryUseCachedFiles runs.
			SingletonBehaviour<AlphaGame>.Instance.pleaseWaitOverlay.ActivateWhile(parsingFiles);
			yield return null;
			TryUseCachedFiles();
			parsingFiles.Cancel();
		}

		isRefreshing = false;
	}
	
	/// <summary>
	/// Returns 0 and logs on a network error or on JSON that cannot be mapped; RefreshCache treats
	/// 0 as a reason to fetch.
	/// </summary>
	int GetRemoteVersion (WWW metaRequest)
	{
		if (!string.IsNullOrEmpty(metaRequest.error))
		{
			SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError("error downloading header for cache " + gameObject.name, metaRequest.error);
			return 0;
		}
		
		try
		{
			FileMetadata metadata = JsonMapper.ToObject<FileMetadata>(metaRequest.text);
			return metadata.Version;
		}
		catch (Exception exc)
		{
			SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError("error reading header for cache " + gameObject.name, exc.ToString() + " -- " + metaRequest.text);
			return 0;
		}
	}

	bool IsCacheAvailable	
	{
		get
		{
			return PlayerPrefs.HasKey(CacheVersionPref);
		}
	}
	
	string DebugSuffix
	{
		get
		{
			return string.Empty;
		}
	}

	string CacheVersionPref
	{
		get
		{
			return GetCacheVersionPref(config.cachePrefKey);
		}
	}

	string GetCacheVersionPref (string cachePrefOverride)
	{
		return cachePrefOverride + "_remotelastmod" + DebugSuffix;
	}

	/// <summary>
	/// 0 when no version key has been stored.
	/// </summary>
	int GetCacheVersion ()
	{
		if (IsCacheAvailable)
		{
			int lastmod = PlayerPrefs.GetInt(CacheVersionPref, 0);
			return lastmod;
		}
		else
		{
			return 0;
		}
	}
	
	string LastCheckTimestampPref
	{
		get
		{
			return config.cachePrefKey + "_timestamp" + DebugSuffix;
		}
	}
	
	/// <summary>
	/// The timestamp holds local time (see StampLastCheckTime) and the hours are floored, so 2.9
	/// hours gives 2. A missing or unparsable stamp gives int.MaxValue, which forces a check.
	/// </summary>
	int GetHoursSinceLastCheck ()
	{
		if (PlayerPrefs.HasKey(LastCheckTimestampPref))
		{
			string timestampUTC = PlayerPrefs.GetString(LastCheckTimestampPref, string.Empty);
			DateTime lastCheckUTC;
			bool didParse = DateTime.TryParse(timestampUTC, CultureInfo.InvariantCulture,
				DateTimeStyles.None, out lastCheckUTC);
			if (didParse)
			{
				return Mathf.FloorToInt((float)(DateTime.Now - lastCheckUTC).TotalHours);
			}
		}		
		return int.MaxValue;
	}
	
	void StampLastCheckTime ()
	{
		// can't use UTC because game may be created in future for testing
		string timestampLocal = DateTime.Now.ToString(CultureInfo.InvariantCulture);
		PlayerPrefs.SetString(LastCheckTimestampPref, timestampLocal);
	}
	
	string GetCachePref (string fileID)
	{
		return GetCachePref (fileID, config.cachePrefKey);
	}

	/// <summary>
	/// Key format is the prefix, a space, the file ID and then DebugSuffix. CleanUpOldPrefs uses
	/// the same format with expired prefixes.
	/// </summary>
	string GetCachePref (string fileID, string prefOverrideKey)
	{
		return prefOverrideKey + " " + fileID + DebugSuffix;
	}

	string GetCache (string fileID)
	{
		string contents = PlayerPrefs.GetString(GetCachePref(fileID), string.Empty);
		
		// Nothing stored gives an empty string rather than a decryption attempt.
		if (string.IsNullOrEmpty(contents))
		{
			return string.Empty;
		}
		else
		{		
			string contentsDecrypted = Encrypter.Decrypt(contents);
			// Reverses SetCache by dropping as many trailing characters as the salt has: with a
			// 4-character salt, 104 decrypted characters give the first 100.
			string withoutSalt = contentsDecrypted.Substring(0, contentsDecrypted.Length - config.salt.Length);
			return withoutSalt;
		}
	}

	void SetCache (string fileID, string newCacheContents)
	{
		// The salt is appended before encryption; Save flushes the prefs to disk immediately.
		string encrypted = Encrypter.Encrypt(newCacheContents + config.salt);
		PlayerPrefs.SetString(GetCachePref(fileID), encrypted);
		PlayerPrefs.Save();
	}
	
	/// <summary>
	/// Loads the TextAsset at the entry's Resources path; returns null for an ID not in the config.
	/// </summary>
	string GetFallback (string fileID)
	{
		for (int fileIndex = 0; fileIndex < config.remoteFiles.Length; fileIndex ++)
		{
			var settings = config.remoteFiles[fileIndex];
			if (settings.ID == fileID)
			{
				string resPath = settings.LocalFallbackPath;
				var assetText = Resources.Load(resPath) as TextAsset;
				return assetText.text;
			}
		}

		return null;
	}
	
	bool IsValidFileID (string fileID)
	{
		for (int fileIndex = 0; fileIndex < config.remoteFiles.Length; fileIndex ++)
		{
			if (config.remoteFiles[fileIndex].ID == fileID)
				return true;
		}
		return false;
	}
	
	void TryUseCachedFiles ()
	{
		// Local-only mode skips both the candidates and the stored copy and goes straight to the
		// fallbacks.
		if (!alwaysLoadLocal)
		{
			// Candidates are adopted only if someone listens, because acceptance is signalled by
			// the listeners not throwing.
			if (candidateCaches.Count > 0 && CandidateFilesAvailable != null)
			{
				// Set before raising the event so that TryGetContents serves the candidate texts
				// to the listeners.
				publicVersion = candidateVersion;

				try
				{
					CandidateFilesAvailable(this);
					Debug.Log("CACHE adopted candidates v" + candidateVersion);
					
					// Reached only when every listener accepted the texts. They are then persisted
					// and the version is recorded, so a later start can use the stored copy.
					foreach (var pair in candidateCaches)
						SetCache(pair.Key, pair.Value);

					PlayerPrefs.SetInt(CacheVersionPref, candidateVersion);	

					candidateCaches.Clear();
				}
				catch (System.Exception exc)
				{
					SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError("trouble validating candidates " + publicVersion, exc.ToString());
					// On rejection the candidates are neither saved nor versioned, and the stored
					// copy below is tried instead.
					publicVersion = -1;
				}
			}

			if (publicVersion == -1 && IsCacheAvailable)
			{
				publicVersion = GetCacheVersion();
				
				try
				{
					if (publicVersion >= 0 && CandidateFilesAvailable != null)
						CandidateFilesAvailable(this);
				}
				catch (System.Exception exc)
				{
					SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError("trouble validating cache " + publicVersion, exc.ToString());
					publicVersion = -1;
					// For this specific failure, the device log and the stored events file are
					// sent as an event. Any error while doing so is logged separately, so the
					// fallback still runs.
					if (exc.ToString().Contains("MatchEventCard.IsCompleted ()"))
					{
						try
						{
							string logs = LogWatcher.GetLogcat();
							string eventsFile = GetCache("events");
							SingletonBehaviour<AlphaGame>.Instance.Logger.LogEvent ("events_lost_progress", eventsFile, new string[] { logs });
						}
						catch (System.Exception exc2)
						{
							SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError("can't log lost progress", exc2.ToString());
						}
					}
				}
			}
		}

		// Final fallback: listeners are raised again and TryGetContents now returns the bundled
		// Resources texts.
		if (publicVersion == -1 && CandidateFilesAvailable != null)
			CandidateFilesAvailable(this);
		
		Debug.Log ("CACHE content cache v" + publicVersion);


		// Reports the version in use, or -1 for fallbacks, after every attempt, including ones
		// that adopted nothing new.
		if (FileRefreshCompleted != null)
			FileRefreshCompleted (publicVersion);
	}
}
