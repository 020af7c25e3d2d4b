using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Keeps the running match across a quit: when the app goes to the background or quits, the
/// listeners write the match into a store saved in the data folder; the next match start loads it
/// back through the same listeners.
/// </summary>
public class PersistenceService : SingletonBehaviour<PersistenceService>
{
	public event Action<IPersistentStore> SaveGame;
	public event Action<IPersistentStore> LoadGame;
	public event Action LoadCompleted;

	static string FilePath { get { return Path.Combine(Application.persistentDataPath, "match-save.json"); } }

	public bool IsSaveGameAvailableForCurrentMatch
	{
		get { return File.Exists(FilePath); }
	}

	/// <summary>
	/// Raises LoadGame with the saved store before it returns, then LoadCompleted.
	/// </summary>
	public void RequestLoadGame()
	{
		var store = new ReadStore(File.ReadAllText(FilePath));
		if (LoadGame != null) LoadGame(store);
		if (LoadCompleted != null) LoadCompleted();
	}

	public void ClearAllSaveGames()
	{
		if (File.Exists(FilePath)) File.Delete(FilePath);
	}

	void Save()
	{
		// Only a match in play is saved: its listeners are subscribed while it exists, and one
		// that has finished was cleared by its completion. So is the playtime it has added.
		if (SaveGame == null || !AlphaMatch.HasInstance || AlphaMatch.Instance.CurrentState != AlphaMatch.State.Playing) return;
		MetaGameService.Instance.EnsureSavedNoCloud();
		var store = new WriteStore();
		SaveGame(store);
		File.WriteAllText(FilePath, store.WriteToString());
	}

	void OnApplicationPause(bool paused)
	{
		if (paused) Save();
	}

	void OnApplicationQuit()
	{
		Save();
	}
}
