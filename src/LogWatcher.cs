/*
 * Buffers log messages from Log.Callbacks in recentLogs and uploads text reports as GitHub gists.
 * CreateLogPost builds a report from the buffered messages, the game's breadcrumbs and the
 * encrypted save file. LogEvent builds one from an event ID and extra messages. Both start
 * PostGist as a coroutine, which sends the request from MakeGist, waits for it, and hands the
 * gist's html_url, or null on failure, to a callback. The handler added in the constructor is
 * removed in OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LitJson;
using VeldeNia.Common;
using UnityEngine;

public class LogWatcher : MonoBehaviour
{
	private struct GistFile { public string content; }
	private struct GistRequest
	{
		public string description;
		public Dictionary<string, GistFile> files;
	}

	private CircularList<string> recentLogs = new CircularList<string>(500);
	private EncryptionService logEncrypter = new EncryptionService("ENCRYPTION_KEY_PLACEHOLDER", "ENCRYPTION_SALT_PLACEHOLDER");

	/// <summary>
	/// Shared scratch buffer for EnquoteForJSON, which clears it on every call, so each result must
	/// be turned into a string before the next call.
	/// </summary>
	StringBuilder jsonBuilder = new StringBuilder();

	/// <summary>
	/// Subscribes in the constructor rather than Awake; OnDestroy unsubscribes so the destroyed
	/// component stops receiving messages.
	/// </summary>
	public LogWatcher() {
		Log.Callbacks += HandleLog;
	}

	public void CreateLogPost( Action<string> logCallback ) {
		var sb = new StringBuilder();
		for ( int i = 0; i < recentLogs.Count; ++i ) {
			sb.AppendLine(EnquoteForJSON(recentLogs[i]));
		}

		var game = AlphaGame.Instance;
		sb.AppendLine("Breadcrumbs:");
		sb.Append(game.Breadcrumbs);

		// The save text becomes UTF-8 bytes, then base64, then is encrypted, and the result is
		// added as the last line of the report.
		string saveJSON = MetaGameService.Instance.GetFileContents();
		var asBytes = Encoding.UTF8.GetBytes(saveJSON);
		string base64 = Convert.ToBase64String(asBytes);
		string encrypted = logEncrypter.Encrypt(base64);
		sb.AppendLine(encrypted);

		StartCoroutine(PostGist(sb.ToString(), logCallback));
	}

	public void LogEvent( string eventID, string message, params string[] moreMessages ) {
		StringBuilder sb = new StringBuilder();
		sb.AppendLine(eventID);
		var game = AlphaGame.Instance;
		sb.AppendLine("Breadcrumbs:");
		sb.Append(game.Breadcrumbs);
		sb.AppendLine(message);
		foreach( string m in moreMessages )
			sb.AppendLine(m);

		AlphaPhantasmMediator phant = AlphaGame.Instance.Phantasm;
		// The mediator is captured now and used when the upload finishes; on failure
		// RecordDebugEvent receives a null url.
		IEnumerator gistRoutine = PostGist(sb.ToString(), (url) => {
				phant.RecordDebugEvent(eventID, url);
		});
		StartCoroutine(gistRoutine);
	}

	/// <summary>
	/// Android only: reads logcat through a static Java plugin method. Nothing in this class calls
	/// it.
	/// </summary>
	public static string GetLogcat()
	{
		var o = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin");
		var logs = o.CallStatic<string>("GetLogcat");
		return logs;
	}

	/// <summary>
	/// Yielding the WWW resumes the coroutine once the request is done; any error in reading the
	/// result is logged and the callback gets null, so callers must handle null.
	/// </summary>
	static IEnumerator PostGist( string content, Action<string> logCallback ) {
		WWW gister = MakeGist(content);
		yield return gister;
		try {
			string gistURL = GetGistURLFrom(gister);
			logCallback(gistURL);
		} catch ( Exception error ) {
			Debug.LogError(error.ToString());
			logCallback(null);
		}
	}

	static WWW MakeGist(string payload) {
		GistRequest gr = new GistRequest ();
		gr.description = "UserID: " + AlphaGame.Instance.Info.UserID;
		gr.files = new Dictionary<string, GistFile> ();
		gr.files["log"] = new GistFile () { content = payload };

		// The body carries a description with the user ID and a single file named "log" holding
		// the payload.
		string githubRequest = JsonMapper.ToJson (gr);
		byte[] rawBytes = Encoding.ASCII.GetBytes (githubRequest.ToCharArray());
		var headers = new Dictionary<string, string>();
		headers["Content-Type"] = "application/json";
		WWW gister = new WWW("https://api.github.com/gists", rawBytes, headers);
		return gister;
	}

	/// <summary>
	/// A non-empty error becomes an exception; parse failures, including a missing html_url, are
	/// wrapped with the inner exception kept.
	/// </summary>
	static string GetGistURLFrom( WWW gister ) {
		if ( !string.IsNullOrEmpty(gister.error) )
			throw new UnityException("Upload error: " + gister.error);
		try {
			var gistResults = JsonMapper.ToObject(gister.text);
			Debug.Log ("got gist " + (string)gistResults ["html_url"]);
			return (string)gistResults ["html_url"];
		} catch ( Exception e ) {
			throw (new Exception("gist url processing error", e));
		}
	}

	/// <summary>
	/// Escapes text for a JSON string body without adding quotes; null or empty input returns "".
	/// Besides backslash and quote, '&gt;' is backslash-escaped too.
	/// </summary>
	private string EnquoteForJSON (string s) {
		int strLength = s == null ? 0 : s.Length;
		if (s == null || s.Length == 0) {
			return "";
		}

		jsonBuilder.Length = 0;
		for (int i = 0; i < strLength; i++) {
			char c = s[i];

			switch (c) {
			case '\\':
			case '"':
			case '>':
				jsonBuilder.Append('\\');
				jsonBuilder.Append(c);
				break;

			case '\b':
				jsonBuilder.Append("\\b");
				break;

			case '\t':
				jsonBuilder.Append("\\t");
				break;

			case '\n':
				jsonBuilder.Append("\\n");
				break;

			case '\f':
				jsonBuilder.Append("\\f");
				break;

			case '\r':
				jsonBuilder.Append("\\r");
				break;

			default:
				if (c < ' ') {
					string t = "000" + ((int)c).ToString("X");
					jsonBuilder.Append("\\u" + t.Substring(t.Length - 4));
				} else {
					jsonBuilder.Append(c);
				}
				break;
			}
		}
		return jsonBuilder.ToString();
	}

	private void OnDestroy( ) {
		Log.Callbacks -= HandleLog;
	}

	private void HandleLog(string message, string stackTrace, LogType type) {
		this.recentLogs.Add(message);
	}
}
