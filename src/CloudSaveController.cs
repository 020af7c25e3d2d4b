using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CloudSaveController : MonoBehaviour
{
	// --
	// -- fields
	// --

	[SerializeField]
	ScriptableObject editorService;
	[SerializeField]
	ScriptableObject iOSService;
	[SerializeField]
	ScriptableObject playfabService;

	[SerializeField]
	float downloadInterval = 60f;
	[SerializeField]
	float uploadDelay = 1f;

	ICloudSaveService service;
	bool isUploading;

	float lastLoadTime = float.MinValue;
	float queuedUploadTime = float.MaxValue;

	int hightenedDownloads;
	bool isPromptingToUseDownload;
	string pendingDownloadContent;
	string pendingDownloadID;
	CancellationToken downloadPromptOpen = new CancellationToken();

	// --
	// -- properties
	// --
	
	public event Action<string> UploadAttempting;
	public event Action<string> UploadCompleted;
	public event Action<string> SaveDownloaded;
	public event Action<SocialCloudSaveController.DownloadStep> DownloadProgressed;
	public event Action<AvailabilityState> Initialised;

	public enum AvailabilityState
	{
		NotOnPlatform = 0,
		UserActionRequired = 1,
		FullyAvailable = 2
	}

	public AvailabilityState Availability
	{
		get { return enabled ? service.Availability : AvailabilityState.NotOnPlatform; }
	}

	public void ForceReadWrite()
	{
		// Skip some checks so we'll definitely grab this next frame
		lastLoadTime = float.MinValue;
		MetaGameService.Instance.ForceSave();
	}

	static readonly string s_everActiveKey = "game-prefs-notifiations";
	public bool WasEverActive
	{
		get { return PlayerPrefs.GetInt(s_everActiveKey, 0) != 0; }
	}

	public enum CloudLoadPrefType
	{
		Unknown = 0,
		Enabled = 1,
		Disabled = 2
	}

	static readonly string s_loadPrefKey = "cloud-load-pref";
	public CloudLoadPrefType CloudLoadPreference
	{
		get { return (CloudLoadPrefType)PlayerPrefs.GetInt(s_loadPrefKey, 0); }
		private set
		{
			if (CloudLoadPreference == value) return;

			PlayerPrefs.SetInt(s_loadPrefKey, (int)value);
			if (CloudLoadPreferenceUpdated != null) CloudLoadPreferenceUpdated(value);
		}
	}
	public Action<CloudLoadPrefType> CloudLoadPreferenceUpdated;

	public void EnsureEnabledCloudSaves()
	{
	    CloudLoadPreference = CloudLoadPrefType.Enabled;
		if(Availability == AvailabilityState.UserActionRequired)
		{
			service.ForceUserAction();
		}
		else if(Availability == AvailabilityState.FullyAvailable)
		{
			ForceReadWrite();
		}
	}
    
    public void DebugAvailability()
    {
        service.DebugAvailability();
    }

	// --
	// -- unity hooks
	// --

	ICloudSaveService CreateService()
	{
		#if UNITY_IOS
			return iOSService as ICloudSaveService;
		#elif UNITY_ANDROID || UNITY_WP8
			return playfabService as ICloudSaveService;
		#else
			return null;
		#endif
	}

	void Awake()
	{
		service = CreateService();
		
		enabled = (service != null);

		hightenedDownloads = 1; // startup download chance
	}

	void Start()
	{
		Debug.Log("got service " + service.GetType() );

		MetaGameService.Instance.MetaChanged += RequestUpload;

		service.ContentDownloaded += OnContentDownloaded;
		service.UploadCompleted += OnUploadCompleted;

		service.Init();
		
		if(Initialised != null) Initialised(this.Availability);
	}

	void OnDestroy()
	{
		if(MetaGameService.HasInstance)
			MetaGameService.Instance.MetaChanged -= RequestUpload;

		if(service != null)
		{
			service.ContentDownloaded -= OnContentDownloaded;
			service.UploadCompleted -= OnUploadCompleted;

			service.Shutdown();
		}
	}
	
	void Update()
	{
		if(service.Availability == AvailabilityState.FullyAvailable)
		{
			AttemptDownload();
			TrySendQueuedUpload();
		}
	}

	// --
	//
	// upload
	//
	// --

	struct CloudHeader
	{
		public string SaveID;
		public long Playtime;
		public string MinAppVersion;
		public CloudHeader(string saveID, long playtime)
		{
			this.SaveID = saveID;
			this.Playtime = playtime;
			this.MinAppVersion = InstanceInfo.PlatformIndependentVersion;
		}
	}

	public static readonly int s_currentHeaderVersion = 2;
	static readonly string s_contentDelimiter = "!$__$!";

	// delay so that it doesn't upload on every little change
	void RequestUpload()
	{
		if (service.Availability == AvailabilityState.FullyAvailable)
		{
			queuedUploadTime = Time.unscaledTime + uploadDelay;
		}
	}

	void TrySendQueuedUpload()
	{
		bool readyToSend = queuedUploadTime < Time.unscaledTime;

		if(!readyToSend || isUploading || AlphaGame.Instance.IsHandbrakeEnabled) return;

		isUploading = true;

		MetaGameService meta = MetaGameService.Instance;
		string saveID = meta.RequestNewSaveID();
		long playtime = (long)meta.GetCloudTotalPlaytime();
		meta.EnsureSavedNoCloud();

		CloudHeader header = new CloudHeader(saveID, playtime);
		string fileJson = meta.GetFileContents();
		string content = "m" + s_currentHeaderVersion.ToString() + "$" + LitJson.JsonMapper.ToJson(header)
						 + s_contentDelimiter
						 + fileJson;

		if(UploadAttempting != null) UploadAttempting(saveID);
		IEnumerator upload = service.TryUpload(content, saveID, playtime);
		StartCoroutine(upload);

		queuedUploadTime = float.MaxValue;
	}

	void OnUploadCompleted(string saveID, string error)
	{
		isUploading = false;

		bool hasSucceeded = string.IsNullOrEmpty(error);
		if(hasSucceeded)
		{
			EnsureMarkedAsEverActive();

			if(UploadCompleted != null) UploadCompleted(saveID);
		}
		else
		{
			Debug.Log("cloud save upload error: " + error);
		}
	}

	// --
	//
	// download
	//
	// --

	void AttemptDownload()
	{
		if(AlphaGame.Instance.IsHandbrakeEnabled || isPromptingToUseDownload || CloudLoadPreference == CloudLoadPrefType.Disabled) return;

		float reducedInterval = downloadInterval / (hightenedDownloads + 1f);
		float timeSinceLastDownload = Time.unscaledTime - lastLoadTime;

		bool hasPassedInterval = timeSinceLastDownload > reducedInterval;
		if(hasPassedInterval)
		{
			lastLoadTime = Time.unscaledTime;
			StartCoroutine(service.TryDownload());

			hightenedDownloads = Mathf.Max(hightenedDownloads - 1, 0);
		}
	}

	void OnContentDownloaded(string content)
	{
		if(AlphaGame.Instance.IsHandbrakeEnabled || CloudLoadPreference == CloudLoadPrefType.Disabled || isPromptingToUseDownload) return;

		try
		{
			int headerEndIndex = content.IndexOf(s_contentDelimiter);
			string headerText = content.Substring(0, headerEndIndex);

			int versionEndIndex = headerText.IndexOf('$');
			string headerJson = headerText.Substring(versionEndIndex + 1, headerText.Length - (versionEndIndex + 1));
			CloudHeader header = LitJson.JsonMapper.ToObject<CloudHeader>(headerJson);

			MetaGameService metaService = MetaGameService.Instance;
			long currentPlaytime = (long)metaService.GetCloudTotalPlaytime();

			long fudgedCurrentPlaytime = currentPlaytime + 60;
			bool hasAdequateLeniency = fudgedCurrentPlaytime < header.Playtime;

			if(hasAdequateLeniency)
			{
				int headerVersion = int.Parse(headerText.Substring(1, versionEndIndex - 1));
				if(headerVersion < 2) header.MinAppVersion = "0";
				
				Semver.SemVersion minSave = Semver.SemVersion.Parse(header.MinAppVersion);
				bool hasValidMinVersion = minSave <= AlphaGame.Instance.Info.SemanticVersion;
				if(!hasValidMinVersion)
				{
					SocialCloudSaveController.ForceUpdateForCloudSave(header.MinAppVersion);
					return;
				}

				int metagameContentStartIndex = headerEndIndex + s_contentDelimiter.Length;
				string metagameContent = content.Substring(metagameContentStartIndex, content.Length - metagameContentStartIndex);

				bool isValidMetagame = metaService.PrevalidateFileContents(metagameContent);
				if(!isValidMetagame)
				{
					service.AttemptClearUpload();
					return;
				}

				if(CloudLoadPreference == CloudLoadPrefType.Enabled)
				{
					ApplyMetagameAndReset(metagameContent, header.SaveID);
				}
				else
				{
					PromptToApplyDownload(metagameContent, header.SaveID);
				}
			}
		}
		catch(Exception e)
		{
			service.AttemptClearUpload();
			string info = e + "\n\"" + content.Substring(0, Mathf.Min(content.Length, 50)) + "\"";
			AlphaGame.Instance.Raygunner.LogError("exception parsing cloud download", info);
		}
	}

	void PromptToApplyDownload(string metagameContent, string saveID)
	{
		isPromptingToUseDownload = true;

		downloadPromptOpen.EnsureCancelled();
		downloadPromptOpen.Reset();
		AlphaGame.Instance.ApplyHandbrakeWhile(downloadPromptOpen, "maybe applying cloud download");

		pendingDownloadID = saveID;
		pendingDownloadContent = metagameContent;

		if(PlatformSpecifics.IsFacebook())
		{
			UpdateLoadPrefAndContinue(true);
		}
		else
		{
			new PopUpDialogRequest(
				"loading-cloud-pref",
				"A cloud save with more progress has been found. Would you like to load it and enable cloud saves in the future?",
				PopUpPriority.Blocker
			).WithYesLabel("RESTORE MY CLOUD SAVE", PopUpIcon.Check)
			.WithNoLabel("NEVER LOAD CLOUD SAVES", PopUpIcon.Cross)
			.WithCallback(UpdateLoadPrefAndContinue)
			.WithModifiers(PopUpDialog.Modifiers.ShowBear)
			.Commit();
		}
	}

	void UpdateLoadPrefAndContinue(bool isLoadingEnabled)
	{
		CloudLoadPreference = isLoadingEnabled ? CloudLoadPrefType.Enabled : CloudLoadPrefType.Disabled;

		if(isLoadingEnabled)
		{
			ApplyMetagameAndReset(pendingDownloadContent, pendingDownloadID);
		}

		pendingDownloadContent = null;
		pendingDownloadID = null;
		isPromptingToUseDownload = false;
		downloadPromptOpen.Cancel();
	}

	void ApplyMetagameAndReset(string metagameContent, string saveID)
	{
		try
		{
			MetaGameService.Instance.SetFileContents(metagameContent);
			EnsureMarkedAsEverActive();

			if(SaveDownloaded != null) SaveDownloaded(saveID);
			if(DownloadProgressed != null) DownloadProgressed(SocialCloudSaveController.DownloadStep.FileReceived);

			new PopUpDialogRequest(
				"loading-cloud-save",
				"A cloud save with more progress has been found. Loading now!",
				PopUpPriority.Blocker
			).WithYesLabel("OK", PopUpIcon.Check)
			.WithCallback(ResetGame)
			.WithModifiers(PopUpDialog.Modifiers.ShowUserID)
			.Commit();
		}
		catch(Exception e)
		{
			service.AttemptClearUpload();
			string info = e + "\n\"" + metagameContent.Substring(0, Mathf.Min(metagameContent.Length, 50)) + "\"";
			AlphaGame.Instance.Raygunner.LogError("exception implementing cloud download", info);
		}
	}
	
	void ResetGame()
	{
		PersistenceService.Instance.ClearAllSaveGames();
		AlphaGame.Instance.RebootEntireGame();
	}

	// --
	//
	// played record
	//
	// --
	
	void EnsureMarkedAsEverActive()
	{
		PlayerPrefs.SetInt(s_everActiveKey, 1);
	}

	void OnApplicationPause(bool pauseStatus)
	{
		hightenedDownloads = 2;
	}

	void OnApplicationFocus(bool focusStatus)
	{
		hightenedDownloads = 2;
	}
}
