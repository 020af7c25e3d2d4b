/*
 * Keeps the local metagame save in step with one Google Play Games saved-game slot. Loads start at
 * Start, on each authentication change and from a coroutine that retries once 60 seconds have
 * passed since the last request. Each load opens the slot with longest-playtime conflict
 * resolution, and OnSavedGameOpened compares the cloud playtime, version metadata and stored
 * social ID with local values to choose between downloading, forcing an update and marking the
 * slot for upload. Downloads pass through a validating reader delegate before they replace local
 * state and prompt a reboot. Uploads commit the serialized local state with a versioned JSON
 * description, and they only proceed once a load has cached cloudSocialID. The loadingFromCloud,
 * saveOngoing and destroyed flags stop overlapping requests and callbacks that arrive after
 * teardown.
 */
#region

using System;
using System.Collections;
using System.IO;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.SavedGame;
using LitJson;
using Semver;
using UnityEngine;
using UnityEngine.SocialPlatforms;

#endregion

public class SocialCloudSaveController : MonoBehaviour
{
	/// <summary>
	/// True while an open-for-upload request is outstanding, so SaveToCloud does not issue a second
	/// one; OnSavedGameOpened2 clears it whether the open succeeded or not.
	/// </summary>
	private bool saveOngoing;

	/// <summary>
	/// Set in OnDestroy; it ends the polling coroutine and makes pending platform callbacks return
	/// without touching state.
	/// </summary>
	private bool destroyed;

	/// <summary>
	/// True from LoadFromCloud until OnSavedGameOpened runs; while set, further load requests are
	/// ignored.
	/// </summary>
	private bool loadingFromCloud;

	/// <summary>
	/// An opened slot handle waiting for a commit; AttemptSave takes it and nulls it before any
	/// check, so each handle is used for at most one write.
	/// </summary>
	private ISavedGameMetadata savedGameReadyForWrite;

	private CancellationToken curtainToken = new CancellationToken();

	private readonly bool isCloudSavePlatform = true;

	/// <summary>
	/// Starts far in the past so the first poll passes the 60-second test at once; for example, a
	/// load at 10 s makes the next poll-driven load wait until after 70 s.
	/// </summary>
	private float timeLastCloudLoad = -9999f;

	/// <summary>
	/// Empty until a load decides the local save should win; SaveToCloud does nothing while it is
	/// empty, and AttemptSave refuses to write when it differs from the current user's ID.
	/// </summary>
	private string cloudSocialID = string.Empty;

	private static bool s_isDebugLoggingEnabled = true;

	private static readonly string FileName = "AlphaBearSave.bin";

	/// <summary>
	/// Cancelled and reset at the start of each download, then cancelled again when the data
	/// arrives.
	/// </summary>
	private CancellationToken whileLoading = new CancellationToken();

	/// <summary>
	/// Raised in the order HeaderRequested, HeaderRecieved, FileRequested, FileReceived; the last
	/// two occur only when a download was chosen.
	/// </summary>
	public event Action<SocialCloudSaveController.DownloadStep> DownloadProgressed;

	/// <summary>
	/// Raised with the new save ID as soon as the commit is issued, before its result is known.
	/// </summary>
	public event Action<string> SaveAttempted;

	/// <summary>
	/// Raised with the save ID read back from the committed slot's description.
	/// </summary>
	public event Action<string> SaveAcknowledged;

	/// <summary>
	/// Records the required minimum version and engages the handbrake with a fresh token, which
	/// makes later loads and saves return early. It then shows a blocking store dialog that does
	/// not close on input.
	/// </summary>
	public static void ForceUpdateForCloudSave(string newMinVersion)
	{
		MetaGameService.Instance.SetMinCVersion(newMinVersion);
		AlphaGame.Instance.ApplyHandbrakeWhile(new CancellationToken(), "cloud save from newer version");
		string message = "A cloud save with more progress has been found, but it's from a newer version of the game. Loading it may corrupt your game.\n\nPlease go to the store and update Alphabear to continue!";
		new PopUpDialogRequest("cloud-save-min-version", message, PopUpPriority.Blocker).WithYesLabel("GO TO STORE", PopUpIcon.Check).WithCallback(new Action(AlphaGame.Instance.appStore.OpenAppStore)).WithModifiers(PopUpDialog.Modifiers.DoNotCloseOnInput | PopUpDialog.Modifiers.ShowUserID).Commit();
	}

	public static void Log(string msg)
	{
		if (SocialCloudSaveController.s_isDebugLoggingEnabled)
		{
			Debug.Log(msg);
		}
	}

	/// <summary>
	/// Returns silently unless the user is signed in, cloudSocialID has been cached and the
	/// handbrake is off; otherwise it reuses a handle a load already opened, or opens the slot
	/// first.
	/// </summary>
	public void SaveToCloud()
	{
		if (!this.isCloudSavePlatform || !Social.localUser.authenticated || this.cloudSocialID == string.Empty || AlphaGame.Instance.IsHandbrakeEnabled)
		{
			return;
		}
		// Requires the active social platform to be PlayGamesPlatform; any other platform makes
		// this cast throw.
		ISavedGameClient savedGame = ((PlayGamesPlatform)Social.Active).SavedGame;

        SocialCloudSaveController.Log("CLOUD SaveToCloud");

        if (this.savedGameReadyForWrite != null)
		{
            SocialCloudSaveController.Log("CLOUD already have game to write to:");
            this.AttemptSave();
		}
		else if (!this.saveOngoing)
		{
            SocialCloudSaveController.Log("CLOUD OpenWithAutomaticConflictResolution for upload");
            savedGame.OpenWithAutomaticConflictResolution(SocialCloudSaveController.FileName, DataSource.ReadCacheOrNetwork, ConflictResolutionStrategy.UseLongestPlaytime, this.OnSavedGameOpened2);
			this.saveOngoing = true;
		}
    }

    /// <summary>
    /// Layout is two length-prefixed strings, the metagame file contents followed by an empty
    /// string; SetLocalSaveState and GetMetagameFromState read the same layout.
    /// </summary>
    private byte[] GetLocalSaveState()
	{
		MemoryStream memoryStream = new MemoryStream();
		BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
		string fileContents = MetaGameService.Instance.GetFileContents();
		binaryWriter.Write(fileContents);
		binaryWriter.Write(string.Empty);
		return memoryStream.ToArray();
	}

	/// <summary>
	/// Reads only the first string. Malformed data, such as a length prefix longer than the array,
	/// is logged and yields null.
	/// </summary>
	private string GetMetagameFromState(byte[] state)
	{
		try
		{
			MemoryStream memoryStream = new MemoryStream(state);
			BinaryReader binaryReader = new BinaryReader(memoryStream);
			return binaryReader.ReadString();
		}
		catch (Exception ex)
		{
			Debug.LogWarning("error parsing cloud save " + ex);
		}
		return null;
	}

	/// <summary>
	/// An empty array leaves everything untouched. Otherwise the metagame contents are replaced,
	/// the second string is read and discarded to match the layout, and then all persisted save
	/// games are cleared.
	/// </summary>
	private void SetLocalSaveState(byte[] state)
	{
		if (state.Length > 0)
		{
			MemoryStream memoryStream = new MemoryStream(state);
			BinaryReader binaryReader = new BinaryReader(memoryStream);
			string contents = binaryReader.ReadString();
			MetaGameService.Instance.SetFileContents(contents);
			binaryReader.ReadString();
			PersistenceService.Instance.ClearAllSaveGames();
		}
	}

	/// <summary>
	/// Fades the curtain and waits a frame before sending OnApplicationQuit to every object so they
	/// can flush state, then restarts the whole game from scene 0 with the applied save.
	/// </summary>
	private IEnumerator ResetGame()
	{
		yield return AlphaGame.Instance.LowerCurtain(Curtain.Drop.Fade, this.curtainToken, true);
		yield return null;
        SocialCloudSaveController.Log("**RESETTING ALPHABEAR**");
        Console.WriteLine("RESETTING ALPHABEAR (BACKUP LOG)");
		foreach (GameObject gameObject in UnityEngine.Object.FindObjectsOfType(typeof(GameObject)))
		{
			gameObject.SendMessage("OnApplicationQuit", SendMessageOptions.DontRequireReceiver);
		}
		AlphaGame.Instance.RebootEntireGame();
	}

	/// <summary>
	/// Subscribing calls OnAuthenticationChanged immediately; if the first LoadFromCloud is already
	/// pending, loadingFromCloud makes that call return.
	/// </summary>
	private void Start()
	{
		if (this.isCloudSavePlatform)
		{
            SocialCloudSaveController.Log("CLOUD attempt load cload. Start function");
            this.LoadFromCloud();
			AlphaGame.Instance.socialControl.AuthenticationChanged += this.OnAuthenticationChanged;
			this.StartCoroutine(this.CloudLoaderProcess());
		}
	}

	/// <summary>
	/// Checks every frame; timeLastCloudLoad only moves when a load passes its guards, so while
	/// signed out the call happens each frame and returns at once.
	/// </summary>
	private IEnumerator CloudLoaderProcess()
	{
		while (!this.destroyed)
		{
			if (Time.realtimeSinceStartup > this.timeLastCloudLoad + 60f)
			{
				this.LoadFromCloud();
			}
			yield return null;
		}
		yield break;
	}

	private void OnDestroy()
	{
		this.destroyed = true;
		if (AlphaGame.HasInstance && AlphaGame.Instance.socialControl != null)
		{
			AlphaGame.Instance.socialControl.AuthenticationChanged -= this.OnAuthenticationChanged;
		}
	}

	private void OnAuthenticationChanged(bool isAuthenticated)
	{
        SocialCloudSaveController.Log("CLOUD attempt load cload. OnAuthenticationChanged with ID " + Social.localUser.id);
        this.LoadFromCloud();
	}

	private void ShowSelectUI()
	{
		if (!Social.localUser.authenticated)
		{
			return;
		}
		uint maxDisplayed = 5u;
		bool showCreateSaveUI = true;
		bool showDeleteSaveUI = true;
		ISavedGameClient savedGame = PlayGamesPlatform.Instance.SavedGame;
		savedGame.ShowSelectSavedGameUI("Select saved game", maxDisplayed, showCreateSaveUI, showDeleteSaveUI, this.OnSavedGameSelected);
	}

	private void OnSavedGameSelected(SelectUIStatus status, ISavedGameMetadata game)
	{
	}

	private void LoadFromCloud()
	{
		if (this.destroyed)
		{
			return;
		}
		if (!Social.localUser.authenticated || this.loadingFromCloud)
		{
			return;
		}
		if (AlphaGame.Instance.IsHandbrakeEnabled)
		{
			return;
		}

        SocialCloudSaveController.Log("CLOUD OpenWithAutomaticConflictResolution for download check");
        if (this.DownloadProgressed != null)
		{
			this.DownloadProgressed(SocialCloudSaveController.DownloadStep.HeaderRequested);
		}
		this.loadingFromCloud = true;
		// Stamped when the request is issued, so the 60-second poll interval counts from the
		// request, not from its answer.
		this.timeLastCloudLoad = Time.realtimeSinceStartup;
		ISavedGameClient savedGame = ((PlayGamesPlatform)Social.Active).SavedGame;
        
        savedGame.OpenWithAutomaticConflictResolution(SocialCloudSaveController.FileName, DataSource.ReadCacheOrNetwork, ConflictResolutionStrategy.UseLongestPlaytime, this.OnSavedGameOpened);
	}

	private void OnSavedGameOpened(SavedGameRequestStatus status, ISavedGameMetadata game)
	{
		// Cleared before the early returns so that a destroyed or handbraked callback cannot leave
		// loads blocked.
		this.loadingFromCloud = false;
		if (this.destroyed)
		{
			return;
		}
		if (AlphaGame.Instance.IsHandbrakeEnabled)
		{
			return;
		}
		if (this.DownloadProgressed != null)
		{
			this.DownloadProgressed(SocialCloudSaveController.DownloadStep.HeaderRecieved);
		}
		if (status == SavedGameRequestStatus.Success)
		{
            SocialCloudSaveController.Log("CLOUD OpenWithAutomaticConflictResolution for download success");
                double totalSeconds = game.TotalTimePlayed.TotalSeconds;
			// The cloud copy must lead the local one by more than 120 seconds; for example, local
			// 1000 s gives 1120, so cloud 1100 s is kept local and 1121 s downloads.
			double downloadThreshold = MetaGameService.Instance.GetCloudTotalPlaytime() + 120.0;
            SocialCloudSaveController.Log("CLOUD cloudgame:" + game.TotalTimePlayed.TotalSeconds + " , localgame:" + MetaGameService.Instance.GetCloudTotalPlaytime());
            SocialCloudSaveController.Log("CLOUD download threshold(local + 120): " + downloadThreshold);
            SocialCloudSaveController.SaveMetadata metaFromDescription = this.GetMetaFromDescription(game.Description);
            SocialCloudSaveController.Log("CLOUD (alt cloud playtime) " + metaFromDescription.Playtime);
            SocialCloudSaveController.Log("CLOUD download min version " + metaFromDescription.MinAppVersion);
            // A missing or legacy description yields "0", which any app version satisfies.
            SemVersion minVer = SemVersion.Parse(metaFromDescription.MinAppVersion, false);
			bool isVersionSupported = minVer <= AlphaGame.Instance.Info.SemanticVersion;
			if (!isVersionSupported)
			{
                SocialCloudSaveController.Log("CLOUDERROR found version from newer app");
                SocialCloudSaveController.ForceUpdateForCloudSave(metaFromDescription.MinAppVersion);
			}
			else if (totalSeconds > downloadThreshold || (MetaGameService.Instance.GetSocialID() != string.Empty && MetaGameService.Instance.GetSocialID() != Social.localUser.id))
			{
				Debug.Log("CLOUD will apply cloud save because:");
				if (totalSeconds > downloadThreshold)
				{
					Debug.Log("CLOUD ... longer cloud playtime");
				}
				else if (MetaGameService.Instance.GetSocialID() != string.Empty && MetaGameService.Instance.GetSocialID() != Social.localUser.id)
				{
					string storedID = MetaGameService.Instance.GetSocialID();
					Debug.Log("CLOUD ... different social id. stored id: " + storedID + " player id: " + Social.localUser.id);
					// For example, stored "123" and current "g456" is a handover: the stored ID is
					// rewritten and nothing is downloaded.
					bool isFreeGIDHandover = Social.localUser.id[0] == 'g' && (string.IsNullOrEmpty(storedID) || storedID[0] != 'g');
					if (isFreeGIDHandover)
					{
						Debug.Log("doing free gID handover");
						MetaGameService.Instance.SetSocialID(Social.localUser.id);
						return;
					}
				}
				LoadGameData(game);
			}
			else if (this.cloudSocialID != Social.localUser.id)
			{
                SocialCloudSaveController.Log("CLOUD caching social id to local:" + Social.localUser.id);
                this.cloudSocialID = Social.localUser.id;
                SocialCloudSaveController.Log("CLOUD decided to overwrite cloud save with local save");
					this.savedGameReadyForWrite = game;
				this.SaveToCloud();
			}
			else
			{
                SocialCloudSaveController.Log("CLOUD already have local social id:" + this.cloudSocialID);
            }
		}
		else
		{
            SocialCloudSaveController.Log("CLOUDERROR OpenWithAutomaticConflictResolution for download:" + status.ToString());
        }
    }

	/// <summary>
	/// Upload-side open callback; on success the handle is stored and written at once, and on
	/// failure the attempt is simply dropped.
	/// </summary>
	private void OnSavedGameOpened2(SavedGameRequestStatus status, ISavedGameMetadata game)
	{
		if (this.destroyed)
		{
			return;
		}
		if (status == SavedGameRequestStatus.Success)
		{
            SocialCloudSaveController.Log("CLOUD OpenWithAutomaticConflictResolution for upload success");
            this.savedGameReadyForWrite = game;
			this.AttemptSave();
		}
		else
		{
            SocialCloudSaveController.Log("CLOUDERROR OpenWithAutomaticConflictResolution for upload:" + status.ToString());
        }
        this.saveOngoing = false;
	}

	/// <summary>
	/// Every abort below discards the handle, so the next SaveToCloud reopens the slot.
	/// </summary>
	private void AttemptSave()
	{
		ISavedGameMetadata game = this.savedGameReadyForWrite;
		this.savedGameReadyForWrite = null;
		if (!Social.localUser.authenticated)
		{
			return;
		}
		if (AlphaGame.Instance.IsHandbrakeEnabled)
		{
            SocialCloudSaveController.Log("CLOUD upload aborted; handbrake on");
            return;
		}
		if (this.cloudSocialID != Social.localUser.id)
		{
            SocialCloudSaveController.Log("CLOUD upload aborted; mismatched local social ID. cached:" + this.cloudSocialID + " actual:" + Social.localUser.id);
            return;
		}
		// Local progress tagged with another account is not written into this account's slot; an
		// empty stored ID passes.
		if (MetaGameService.Instance.GetSocialID() != string.Empty && MetaGameService.Instance.GetSocialID() != this.cloudSocialID)
		{
            SocialCloudSaveController.Log("CLOUD upload aborted; mismatched meta social ID. cached:" + this.cloudSocialID + " meta:" + MetaGameService.Instance.GetSocialID());
            return;
		}
		double cloudTotalPlaytime = MetaGameService.Instance.GetCloudTotalPlaytime();
            SocialCloudSaveController.Log(string.Format("CLOUD AttemptUpload {0}, {1}", cloudTotalPlaytime, game.TotalTimePlayed.TotalSeconds));
            SocialCloudSaveController.Log("CLOUD writing social id to meta:" + this.cloudSocialID);
            // Written before serializing, so the uploaded state carries this account's ID for the
            // check on a later load.
            MetaGameService.Instance.SetSocialID(this.cloudSocialID);
		byte[] localSaveState = this.GetLocalSaveState();
		if (localSaveState.Length == 0)
		{
			Debug.LogError("CLOUDERROR saving empty cloud save!");
		}
		string saveID = MetaGameService.Instance.RequestNewSaveID();
		MetaGameService.Instance.EnsureSavedNoCloud();
        SocialCloudSaveController.Log("CLOUD AttemptSave byteslength " + localSaveState.Length + " id " + saveID);
        // The header playtime is the local cloud total, the same value that loads compare against.
        TimeSpan totalPlaytime = TimeSpan.FromSeconds(cloudTotalPlaytime);
        this.SaveGame(game, localSaveState, totalPlaytime, saveID);
	}

	/// <summary>
	/// The description takes the form of the version, "$" and the JSON metadata. Playtime is
	/// truncated to whole seconds, so 3600.7 s is stored as 3600.
	/// </summary>
	private void  SaveGame(ISavedGameMetadata game, byte[] savedData, TimeSpan totalPlaytime, string saveID)
	{
		ISavedGameClient savedGame = PlayGamesPlatform.Instance.SavedGame;

        SocialCloudSaveController.Log("CLOUD building CommitUpdate metadata");
        SavedGameMetadataUpdate.Builder builder = new SavedGameMetadataUpdate.Builder();
        SocialCloudSaveController.SaveMetadata metadata = default(SocialCloudSaveController.SaveMetadata);
        metadata.SaveID = saveID;
        metadata.Playtime = (long)totalPlaytime.TotalSeconds;
        metadata.MinAppVersion = InstanceInfo.PlatformIndependentVersion;

        string description = metadata.ToMetaDesc();

        builder = builder.WithUpdatedPlayedTime(totalPlaytime).WithUpdatedDescription(description);

        SavedGameMetadataUpdate update = builder.Build();
        SocialCloudSaveController.Log("CLOUD CommitUpdate");
        savedGame.CommitUpdate(game, update, savedData, this.OnSavedGameWritten);
		if (this.SaveAttempted != null)
		{
			this.SaveAttempted(saveID);
		}
	}

    /// <summary>
    /// "2${...}" parses as version 2 with its JSON. Without a "$" the result is default, with
    /// MinAppVersion "0". Versions below 2 carry no usable minimum, so it is forced to "0". A
    /// non-numeric prefix makes int.Parse throw.
    /// </summary>
    private SocialCloudSaveController.SaveMetadata GetMetaFromDescription(string metaDesc)
	{
		int separatorIndex = metaDesc.IndexOf('$');
		int metaVersion = (separatorIndex >= 0) ? int.Parse(metaDesc.Substring(0, separatorIndex)) : -1;
		if (metaVersion < 0)
		{
            SocialCloudSaveController.SaveMetadata result= default(SocialCloudSaveController.SaveMetadata);
            result.MinAppVersion="0";
			return result;
		}
		string json = metaDesc.Substring(separatorIndex + 1);
        SocialCloudSaveController.SaveMetadata metadata = JsonMapper.ToObject<SocialCloudSaveController.SaveMetadata>(json);
		if (metaVersion < 2)
		{
			metadata.MinAppVersion = "0";
		}
		return metadata;
	}

	private void OnSavedGameWritten(SavedGameRequestStatus status, ISavedGameMetadata game)
	{
		if (status == SavedGameRequestStatus.Success)
		{
            SocialCloudSaveController.Log("CLOUD Commit upload success");
            if (!this.destroyed)
			{
                // The save ID comes from the description returned with the committed metadata, not
                // from the one that was sent.
                SocialCloudSaveController.SaveMetadata metaFromDescription = this.GetMetaFromDescription(game.Description);
                if (this.SaveAcknowledged != null)
				{
					this.SaveAcknowledged(metaFromDescription.SaveID);
				}
                SocialCloudSaveController.Log(string.Concat(new object[]
				{
					"CLOUD successfully uploaded save with playtime ",
					game.TotalTimePlayed,
					" (alt)",
					metaFromDescription.Playtime
				}));
			}
		}
		else
		{
            SocialCloudSaveController.Log("CLOUDERROR Commit upload:" + status.ToString());
        }
    }

	/// <summary>
	/// Resetting after cancelling makes the token live again for this download; the header playtime
	/// is kept so the reader can cross-check the contents.
	/// </summary>
	private void LoadGameData(ISavedGameMetadata game)
	{
		if (this.DownloadProgressed != null)
		{
			this.DownloadProgressed(SocialCloudSaveController.DownloadStep.FileRequested);
		}
		this.whileLoading.EnsureCancelled();
		this.whileLoading.Reset();
		ISavedGameClient savedGame = PlayGamesPlatform.Instance.SavedGame;
		double totalSeconds = game.TotalTimePlayed.TotalSeconds;
        SocialCloudSaveController.Log("CLOUD ReadBinaryData");
        savedGame.ReadBinaryData(game, this.CreateDownloadReader(totalSeconds, game));
    }

	/// <summary>
	/// The returned callback applies the data only if it is non-empty, has a parseable playtime, is
	/// not behind the local playtime and is within 120 s of the header. A failed status only logs.
	/// </summary>
	private Action<SavedGameRequestStatus, byte[]> CreateDownloadReader(double headerPlaytime, ISavedGameMetadata cloudSave)
	{
		return delegate(SavedGameRequestStatus status, byte[] data)
		{
			SocialCloudSaveController socialCloudSaveController = AlphaGame.Instance.socialCloudSaveController;
			if (socialCloudSaveController.destroyed)
			{
				return;
			}
			if (DownloadProgressed != null)
			{
				DownloadProgressed(SocialCloudSaveController.DownloadStep.FileReceived);
			}
                    SocialCloudSaveController.Log("CLOUD ReadBinaryData result " + status);
            socialCloudSaveController.whileLoading.EnsureCancelled();
			if (status == SavedGameRequestStatus.Success)
			{
				if (data.Length == 0)
				{
					Debug.LogError("CLOUDERROR load error: 0 bytes");
					this.TryDeleteSave(cloudSave);
					return;
				}
				string metagameFromState = socialCloudSaveController.GetMetagameFromState(data);
				double cloudPlaytimeFromSave = MetaGameService.GetCloudPlaytimeFromSave(metagameFromState);
				if (cloudPlaytimeFromSave < 0.0)
				{
					Debug.LogError("CLOUDERROR could not parse playtime from downloaded save");
					this.TryDeleteSave(cloudSave);
					return;
				}
				double cloudTotalPlaytime = MetaGameService.Instance.GetCloudTotalPlaytime();
				if (cloudPlaytimeFromSave < cloudTotalPlaytime)
				{
					Debug.LogError("CLOUDERROR downloaded old playtime save");
					Debug.Log("CLOUD downloaded " + cloudPlaytimeFromSave + " but current " + cloudTotalPlaytime);
					this.TryDeleteSave(cloudSave);
				}
				else
				{
					// For example, header 5000 s and contents 4850 s give a difference of 150, so
					// the save is rejected.
					double playtimeDifference = Math.Abs(headerPlaytime - cloudPlaytimeFromSave);
					if (playtimeDifference > 120.0)
					{
						Debug.LogError("CLOUDERROR downloaded disagreeable save");
						Debug.Log(string.Concat(new object[]
						{
							"CLOUD save content has playtime ",
							cloudPlaytimeFromSave,
							" but header has ",
							headerPlaytime
						}));
						this.TryDeleteSave(cloudSave);
					}
					else
					{
                        SocialCloudSaveController.Log("CLOUD downloaded playtime: " + cloudPlaytimeFromSave);
                                // Local state is replaced before the dialog, so the reboot started
                                // from it picks up the downloaded data.
                                socialCloudSaveController.SetLocalSaveState(data);
						socialCloudSaveController.ShowDialog();
						return;
					}
				}
			}
		};
	}

	/// <summary>
	/// Deletion only happens once local total playtime exceeds 600 seconds; below that a rejected
	/// cloud save is left in place.
	/// </summary>
	private void TryDeleteSave(ISavedGameMetadata saveToDelete)
	{
		if (MetaGameService.Instance.GetTotalPlaytime() > 600.0)
		{
			Debug.LogError("CLOUDERROR deleting cloud save");
			PlayGamesPlatform.Instance.SavedGame.Delete(saveToDelete);
		}
	}

	/// <summary>
	/// Blocking notice whose OK callback starts ResetGame.
	/// </summary>
	private void ShowDialog()
	{
		string info = "A cloud save with more progress has been found. Loading now!";
		new PopUpDialogRequest("loading-cloud-save", info, PopUpPriority.Blocker).WithYesLabel("OK", PopUpIcon.Check).WithCallback(new Action(delegate
		{
			this.StartCoroutine(this.ResetGame());
		})).WithModifiers(PopUpDialog.Modifiers.ShowUserID).Commit();
	}

	private void ResetNowWithoutChangingLocalSaveState()
	{
		this.StartCoroutine(this.ResetGame());
	}

	/// <summary>
	/// Sends the current state through SetLocalSaveState, which also clears the persisted save
	/// games, before rebooting.
	/// </summary>
	private void ResetNow()
	{
		this.SetLocalSaveState(this.GetLocalSaveState());
		this.StartCoroutine(this.ResetGame());
	}

	/// <summary>
	/// Serialized through LitJson; ToMetaDesc and GetMetaFromDescription must agree on the field
	/// names.
	/// </summary>
	[Serializable]
	private struct SaveMetadata
	{
		internal static readonly int s_version = 2;

		public string SaveID;

		public long Playtime;

		public string MinAppVersion;

		public string ToMetaDesc()
		{
			return SocialCloudSaveController.SaveMetadata.s_version + "$" + JsonMapper.ToJson(this);
		}
	}

	public enum DownloadStep
	{
		HeaderRequested,
		HeaderRecieved,
		FileRequested,
		FileReceived
	}
}
