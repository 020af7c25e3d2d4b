// Sign-in stand-in for the Google Play Games SDK (written for this project): the saved-game API, each saved game kept as one file in the account's cloud folder.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GooglePlayGames.BasicApi.SavedGame
{
    /// <summary>
    /// The SDK's status enum also has TimeoutError; no call here can return that value.
    /// </summary>
    public enum SavedGameRequestStatus { Success, AuthenticationError, BadInputError, InternalError }
    /// <summary>
    /// The SDK's SelectUIStatus also has InternalError, TimeoutError and BadInputError, so here a
    /// configuration without saved games answers UserClosedUI.
    /// </summary>
    public enum SelectUIStatus { SavedGameSelected, UserClosedUI, AuthenticationError }
    /// <summary>
    /// This is only one of the SDK's strategies, which also include UseOriginal, UseUnmerged,
    /// UseManual, UseLastKnownGood and UseMostRecentlySaved.
    /// </summary>
    public enum ConflictResolutionStrategy { UseLongestPlaytime }

    /// <summary>
    /// The SDK's metadata also exposes IsOpen, Filename, LastModifiedTimestamp and CoverImageURL;
    /// none of them is here, and whether a handle is open is kept only inside the client's own
    /// class.
    /// </summary>
    public interface ISavedGameMetadata
    {
        string Description { get; }
        TimeSpan TotalTimePlayed { get; }
    }

    public struct SavedGameMetadataUpdate
    {
        internal string description;
        internal TimeSpan? playedTime;

        /// <summary>
        /// Unlike the SDK's builder, this one cannot set a cover image.
        /// </summary>
        public struct Builder
        {
            string description;
            TimeSpan? playedTime;

            public Builder WithUpdatedDescription(string description) { this.description = description; return this; }
            public Builder WithUpdatedPlayedTime(TimeSpan playedTime) { this.playedTime = playedTime; return this; }
            public SavedGameMetadataUpdate Build() { return new SavedGameMetadataUpdate { description = description, playedTime = playedTime }; }
        }
    }

    public interface ISavedGameClient
    {
        /// <summary>Opens the saved game, creating it empty if it does not exist. source is the game's DataSource
        /// (declared in the game's own code, so taken here as any enum); it makes no difference to local files.</summary>
        void OpenWithAutomaticConflictResolution(string filename, Enum source, ConflictResolutionStrategy resolutionStrategy, Action<SavedGameRequestStatus, ISavedGameMetadata> completedCallback);
        void ReadBinaryData(ISavedGameMetadata metadata, Action<SavedGameRequestStatus, byte[]> completedCallback);
        void CommitUpdate(ISavedGameMetadata metadata, SavedGameMetadataUpdate updateForMetadata, byte[] updatedBinaryData, Action<SavedGameRequestStatus, ISavedGameMetadata> callback);
        /// <summary>No UI: answers with the first saved game by file name, or UserClosedUI when there is none.</summary>
        void ShowSelectSavedGameUI(string uiTitle, uint maxDisplayedSavedGames, bool showCreateSaveUI, bool showDeleteSaveUI, Action<SelectUIStatus, ISavedGameMetadata> callback);
        void Delete(ISavedGameMetadata metadata);
    }

    /// <summary>File layout: played-time ticks (Int64), description (BinaryWriter string), then the data bytes to the end.
    /// Open hands out an open handle; reading needs one, and a commit closes it.</summary>
    internal sealed class FileSavedGameClient : ISavedGameClient
    {
        sealed class Metadata : ISavedGameMetadata
        {
            internal string filename;
            internal bool isOpen;
            public string Description { get; internal set; }
            public TimeSpan TotalTimePlayed { get; internal set; }
        }

        readonly PlayGamesPlatform platform;

        internal FileSavedGameClient(PlayGamesPlatform platform) { this.platform = platform; }

        internal static string Folder { get { return StandIn.Plugins.AccountCloud.Folder("playgames", "saved-games"); } }

        SavedGameRequestStatus Check()
        {
            if (!platform.configuration.savedGamesEnabled) { Debug.LogError("PlayGamesPlatform: saved games were not enabled in the configuration"); return SavedGameRequestStatus.InternalError; }
            return platform.IsAuthenticated ? SavedGameRequestStatus.Success : SavedGameRequestStatus.AuthenticationError;
        }

        static bool IsValidName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length <= 100 && name.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "-._~".IndexOf(c) >= 0);
        }

        static Metadata ReadHeader(string filename, out byte[] data)
        {
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(Folder, filename))))
            {
                var meta = new Metadata { filename = filename, TotalTimePlayed = TimeSpan.FromTicks(reader.ReadInt64()), Description = reader.ReadString() };
                data = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
                return meta;
            }
        }

        static void Write(string filename, TimeSpan played, string description, byte[] data)
        {
            var path = Path.Combine(Folder, filename);
            var temp = Path.Combine(Folder, "#" + filename);
            using (var writer = new BinaryWriter(File.Create(temp)))
            {
                writer.Write(played.Ticks);
                writer.Write(description ?? "");
                writer.Write(data);
            }
            File.Move(temp, path, true);
        }

        /// <summary>
        /// resolutionStrategy is ignored here, since one local file per name never has conflicting
        /// versions; the SDK uses it to pick between conflicting cloud versions.
        /// </summary>
        public void OpenWithAutomaticConflictResolution(string filename, Enum source, ConflictResolutionStrategy resolutionStrategy, Action<SavedGameRequestStatus, ISavedGameMetadata> completedCallback)
        {
            var status = Check();
            Metadata meta = null;
            if (status == SavedGameRequestStatus.Success && !IsValidName(filename)) status = SavedGameRequestStatus.BadInputError;
            if (status == SavedGameRequestStatus.Success)
            {
                try
                {
                    if (!File.Exists(Path.Combine(Folder, filename))) Write(filename, TimeSpan.Zero, "", new byte[0]);
                    meta = ReadHeader(filename, out _);
                    meta.isOpen = true;
                }
                catch (Exception ex) { Debug.LogError("PlayGamesPlatform: cannot open saved game " + filename + ": " + ex.Message); status = SavedGameRequestStatus.InternalError; meta = null; }
            }
            Callbacks.Post(completedCallback, status, (ISavedGameMetadata)meta);
        }

        public void ReadBinaryData(ISavedGameMetadata metadata, Action<SavedGameRequestStatus, byte[]> completedCallback)
        {
            var status = Check();
            byte[] data = null;
            var meta = metadata as Metadata;
            if (status == SavedGameRequestStatus.Success && (meta == null || !meta.isOpen)) status = SavedGameRequestStatus.BadInputError;
            if (status == SavedGameRequestStatus.Success)
            {
                try { ReadHeader(meta.filename, out data); }
                catch (Exception ex) { Debug.LogError("PlayGamesPlatform: cannot read saved game " + meta.filename + ": " + ex.Message); status = SavedGameRequestStatus.InternalError; data = null; }
            }
            Callbacks.Post(completedCallback, status, data);
        }

        public void CommitUpdate(ISavedGameMetadata metadata, SavedGameMetadataUpdate updateForMetadata, byte[] updatedBinaryData, Action<SavedGameRequestStatus, ISavedGameMetadata> callback)
        {
            var status = Check();
            Metadata result = null;
            var meta = metadata as Metadata;
            if (status == SavedGameRequestStatus.Success && (meta == null || !meta.isOpen || updatedBinaryData == null)) status = SavedGameRequestStatus.BadInputError;
            if (status == SavedGameRequestStatus.Success)
            {
                result = new Metadata
                {
                    filename = meta.filename,
                    Description = updateForMetadata.description ?? meta.Description,
                    TotalTimePlayed = updateForMetadata.playedTime ?? meta.TotalTimePlayed,
                };
                try { Write(result.filename, result.TotalTimePlayed, result.Description, updatedBinaryData); meta.isOpen = false; }
                catch (Exception ex) { Debug.LogError("PlayGamesPlatform: cannot write saved game " + meta.filename + ": " + ex.Message); status = SavedGameRequestStatus.InternalError; result = null; }
            }
            Callbacks.Post(callback, status, (ISavedGameMetadata)result);
        }

        public void ShowSelectSavedGameUI(string uiTitle, uint maxDisplayedSavedGames, bool showCreateSaveUI, bool showDeleteSaveUI, Action<SelectUIStatus, ISavedGameMetadata> callback)
        {
            var status = Check();
            if (status != SavedGameRequestStatus.Success) { Callbacks.Post(callback, status == SavedGameRequestStatus.AuthenticationError ? SelectUIStatus.AuthenticationError : SelectUIStatus.UserClosedUI, (ISavedGameMetadata)null); return; }
            Metadata first = null;
            foreach (var name in Directory.GetFiles(Folder).Select(Path.GetFileName).Where(IsValidName).OrderBy(n => n, StringComparer.Ordinal))
            {
                try { first = ReadHeader(name, out _); break; }
                catch (Exception ex) { Debug.LogWarning("PlayGamesPlatform: skipping unreadable saved game " + name + ": " + ex.Message); }
            }
            Callbacks.Post(callback, first != null ? SelectUIStatus.SavedGameSelected : SelectUIStatus.UserClosedUI, (ISavedGameMetadata)first);
        }

        public void Delete(ISavedGameMetadata metadata)
        {
            var meta = metadata as Metadata;
            if (Check() != SavedGameRequestStatus.Success || meta == null) { Debug.LogError("PlayGamesPlatform: cannot delete that saved game"); return; }
            File.Delete(Path.Combine(Folder, meta.filename));
        }
    }
}
