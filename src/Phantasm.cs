using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Debug = UnityEngine.Debug;

/// All identifiers for keys in dictionaries in this file should be lower-cased.
public class Phantasm : MonoBehaviour {
  /// <summary>
  /// Order matters: each log helper passes when Verbosity is at or above its level, so Trace also
  /// shows warnings and errors, and Silent shows nothing.
  /// </summary>
  public enum LogLevel {
    Silent,
    Error,
    Warning,
    Trace
  }

  // static vars: Configure phantasm
  public static int MaxQueuedEvents = 1000;
  /// <summary>
  /// FlushQueuedEvents stops starting requests once this many payloads are in flight.
  /// </summary>
  public static int MaxConcurrentRequests = 4;
  public static bool PauseRequests = false;
  /// <summary>
  /// Seconds of unscaled time, so a zero Time.timeScale does not stop heartbeats.
  /// </summary>
  public static int HeartbeatPeriod = 90;
  public static string HeartbeatEventName = "heartbeats";
  /// <summary>
  /// Seconds of Time.time. An event tracked within this long of the last request start is sent at
  /// once. Otherwise it waits for the next heartbeat, pause or finished request.
  /// </summary>
  public static int HeartbeatBurstTimeout = 2;
  public static LogLevel Verbosity = LogLevel.Warning;
  public static string DebugSplitApiUrl = "https://phantasm-test.telemetry.example/a";
  public static string SplitApiUrl = "https://phantasm.telemetry.example/a";
  public static string PrefKey_UserId = "Phantasm_User_id";
  public static string PrefKey_QueuedRequests = "Phantasm_Queued";
  public static string QueuedRequestsFilename = "phantasm_queue.dat";

  const string c_sdkVersion = "u3";
  /// <summary>
  /// An event missing any of these keys waits in m_incompleteEvents instead of the send queue.
  /// user_id comes only from Identify, and utc_client only from Track.
  /// </summary>
  static readonly string[] c_requiredProperties = {
    "user_id",
    "app_id",
    "proc_id",
    "utc_client",
    "sdk",
    "version"
  };

  // Implement this to get event telemetry. This mostly structured the way you
  // expect, except here,* means any number of elements:
  //
  // {
  //   "app_id":"<app-id>*",
  //   "sdk":"u3*",
  //   "event":{
  //     "user_id":"userID*",
  //     "proc_id":"procID*",
  //     "test_version":"v1.2.3d*",
  //     "utc_client":1440216441.48534,
  //     "name":"eventName*",
  //     "property_name*":"<simple string or number>*"
  //   }
  // }
  public static Action<Event> SendCallback;
  public static Func<string> MachineIdGenerator;
  public static Func<Dictionary<string, object>> HeartbeatParamsGenerator;

  static Dictionary<string, object> m_sessionProperties = new Dictionary<string, object>();
  static readonly DateTime m_timestampEpoch = new DateTime(1970, 1, 1);

  /// <summary>
  /// Keyed by the base64 payload itself, so identical payloads count as one request.
  /// </summary>
  static HashSet<string> m_activeRequests = new HashSet<string>();
  /// <summary>
  /// Base64 payloads, oldest first. An entry leaves only after a response or when the cap trims it.
  /// </summary>
  static List<string> m_queuedEvents = new List<string>();
  static List<Event> m_incompleteEvents = new List<Event>();
  static float m_lastSendTime;

  static bool m_useAsserts = false;

  static Phantasm m_component;
  /// <summary>
  /// Seeded once per process. GenerateRandomId steps it after every id.
  /// </summary>
  static ushort m_clockSeq = CreateInitialClockSeq();
  static string m_fileQueuePath;
  static bool m_isShutdown = false;
  static Coroutine m_heartbeatCoroutine;

  // Phantasm.Init can be called whenever -- if you call it multiple times, it
  // just reinitialized the sdk to the new parameters.
  public static void Init (
    string appId,
    string appVersion,
    bool useAsserts = false,
    LogLevel verbosity = LogLevel.Error
  ) {
    try {
      // Set first because SaveQueuedEvents writes to this path.
      m_fileQueuePath = Path.Combine(Application.persistentDataPath, QueuedRequestsFilename);
      m_useAsserts = useAsserts;
      Verbosity = verbosity;
      Assert(!String.IsNullOrEmpty(appId), "appId empty");
      Assert(!String.IsNullOrEmpty(appVersion), "appVersion empty");

      LogTrace("Init with appId = ", appId);
      LogTrace("     appVersion = ", appVersion);

      if (MachineIdGenerator == null) {
        MachineIdGenerator = DefaultMachineId;
      }

      // These tell us who we are, and these are required iff you add the event
      // to the queue of things to send.
      m_sessionProperties["app_id"] = appId;
      // Each Init gets a new proc_id, so a re-init reports as a new process.
      m_sessionProperties["proc_id"] = GenerateRandomId();
      m_sessionProperties["version"] = appVersion;
      m_sessionProperties["sdk"] = c_sdkVersion;
      m_sessionProperties["device"] = SystemInfo.deviceModel;

      // The file replaces the in-memory queue. Events queued before this and never saved are
      // dropped.
      m_queuedEvents.Clear();
      if (File.Exists(m_fileQueuePath)) {
        using (BinaryReader reader = new BinaryReader(File.Open(m_fileQueuePath, FileMode.Open))) {
          // Layout matches SaveQueuedEvents: an Int32 count, then that many length-prefixed
          // strings.
          var numUnsent = reader.ReadInt32();
          for (int i = 0; i < numUnsent; ++i) {
            m_queuedEvents.Add(reader.ReadString());
          }
        }
      }

      // PHANTASM Deprecated (Lasciate ogne speranza voi ch'intrate)
      if (PlayerPrefs.HasKey(PrefKey_QueuedRequests)) {
        string notSent = PlayerPrefs.GetString(PrefKey_QueuedRequests);
        // Older newline-separated store. It is merged without duplicates, then deleted so it
        // migrates only once.
        string[] queue = notSent.Split(new char[]{'\n'}, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < queue.Length; ++i) {
          if (!m_queuedEvents.Contains(queue[i])) {
            m_queuedEvents.Add(queue[i]);
          }
        }
        PlayerPrefs.DeleteKey(PrefKey_QueuedRequests);
        PlayerPrefs.Save();
      }

      // Reloaded events go out before the first heartbeat, which is HeartbeatPeriod seconds away.
      FlushQueuedEvents();
      if (m_heartbeatCoroutine != null) {
        m_component.StopCoroutine(m_heartbeatCoroutine);
      }
      m_heartbeatCoroutine = m_component.StartCoroutine(HeartbeatCoroutine());
    } catch (Exception) {
      // Totally eat all exceptions. Much defensive. Very hard-coded.
    }
  }

  public static void Identify(string userId) {
    try {
      Assert(!String.IsNullOrEmpty(userId), "userId empty");

      // Later events get user_id from the session properties. Only the held events need patching
      // here.
      m_sessionProperties["user_id"] = userId;

      // Here, we add the identifier to events that were held for the sake of
      // identification.
      for (int i = 0; i < m_incompleteEvents.Count; ++i) {
        Event evt = m_incompleteEvents[i];
        evt["user_id"] = userId;
        // user_id alone may not complete an event, for example one tracked before Init set app_id.
        // Such events stay held.
        if (evt.IsComplete()) {
          LogTrace("Moving event from incomplete queue to complete queue " + evt);
          if (SendCallback != null) {
            SendCallback(evt);
          }
          QueueSerialized(evt.ToJson64());
          m_incompleteEvents.RemoveAt(i);
          // Steps back so the entry shifted into slot i after the removal is not skipped.
          i--;
        }
      }
    } catch (Exception) {
      // Totally eat all exceptions. Much defensive. Very hard-coded.
    }
  }

  // Use this for session-persistent (not game or machine specific) tracking.
  // This is relevant when users belong to some global set, e.g. a step in a
  // funnel, AB test group, streaming event cookie. That is, something that isn't
  // per-save-game. Set variables are written into every subsequent event's
  // properties.
  public static void Set(string key, object value) {
    try {
      // Keys are lower-cased, so "Group" and "group" are the same property.
      m_sessionProperties[key.ToLower()] = value;
    } catch (Exception) { }
  }

  public static void Unset(string key) {
    try {
      m_sessionProperties.Remove(key.ToLower());
    } catch (Exception) { }
  }

  // Things at the event level can override session level things in the case of
  // a conflict, e.g. device properties stored at the session level can be
  // overridden by properties in the "parameters" argument.
  public static void Track(
    string name,
    Dictionary<string, object> parameters = null
  ) {
    try {
      // Starts from a copy of the session properties. Parameters override them, and utc_client and
      // name are written last, so they win over parameters with the same key.
      Event evt = new Event(m_sessionProperties);
      if (parameters != null) {
        foreach (var kvPair in parameters) {
          evt[kvPair.Key.ToLower()] = kvPair.Value;
        }
      }
      evt["utc_client"] = UnixTimestamp();
      evt["name"] = name.ToLower();

      // Basic properties
      SendEvent(evt);
      // After quit no later save runs, so each event is written to disk as it is tracked.
      if (m_isShutdown) {
        SaveQueuedEvents();
      }
    } catch (Exception) {
      // Totally eat all exceptions. Much defensive. Very hard-coded.
    }
  }

  static IEnumerator HeartbeatCoroutine() {
    while (true) {
      float nextBeatTime = Time.unscaledTime + HeartbeatPeriod;
      while (Time.unscaledTime < nextBeatTime) {
        yield return null;
      }
      var beatParams = (
        HeartbeatParamsGenerator == null ?
        null :
        HeartbeatParamsGenerator()
      );
      Track(HeartbeatEventName, beatParams);
      FlushQueuedEvents();
    }
  }

  // Time since unix epoch in UTC. Yes, fractions of a second.
  public static double UnixTimestamp() {
    // Fractional seconds, e.g. 1440216441.48534.
    return (DateTime.UtcNow - m_timestampEpoch).TotalSeconds;
  }

  // Event is enqueued as base64, then flushed.
  static void SendEvent(Event evt) {
    // SendCallback sees only complete events, once each, when they are first queued.
    if (evt.IsComplete()) {
      if (SendCallback != null) {
        SendCallback(evt);
      }

      string base64 = evt.ToJson64();
      QueueSerialized(base64);
      // m_lastSendTime starts at 0, so in the first HeartbeatBurstTimeout seconds of game time
      // every event flushes at once.
      if (Time.time - m_lastSendTime <= HeartbeatBurstTimeout) {
        // send normally
        FlushQueuedEvents();
      }
    } else {
      m_incompleteEvents.Add(evt);
    }
  }
  static void QueueSerialized(string payload) {
    // At the cap the oldest entry goes. With MaxQueuedEvents 1000, event 1001 pushes out event 1.
    if (m_queuedEvents.Count < MaxQueuedEvents) {
      m_queuedEvents.Add(payload);
    } else {
      LogWarning(String.Format("Dropping oldest event because MaxQueuedEvents exceeded: {0}", MaxQueuedEvents));
        m_queuedEvents.RemoveAt(0);
        m_queuedEvents.Add(payload);
    }
  }
  // This sends actual HTTP requests
  public static void FlushQueuedEvents() {
    // The active count is checked on every pass. In-flight entries return early from
    // SendSerialized, so the loop walks past them to unsent ones.
    for (int i = 0; i < m_queuedEvents.Count && m_activeRequests.Count < MaxConcurrentRequests; ++i) {
      string base64 = m_queuedEvents[i];
      SendSerialized(base64);
    }
  }
  static void SendSerialized(string payload) {
    // Ignore if in progress
    if (m_activeRequests.Contains(payload)) {
      return;
    }

    // Set only when a request really starts, not when an in-flight payload is skipped.
    m_lastSendTime = Time.time;

    // Send it
    string body;
    string url = SplitApiUrl;
    // Request form is SplitApiUrl/app_id?payload.
    body = url + "/" + m_sessionProperties["app_id"] + "?" + payload;

    var www = new WWW(body);
    LogTrace("Phantasm: Requesting ", www.url);
    // Marked before the coroutine starts, so a flush in the meantime does not send it twice.
    m_activeRequests.Add(payload);
    m_component.StartCoroutine(WaitForSendURL(www, payload));
  }

  // Called by SendSerialized to wait for, check, and handle the response
  static IEnumerator WaitForSendURL(WWW www, string payload) {
    yield return www;

    // A payload missing from the active set is removed from the queue whatever the response was.
    if (!m_activeRequests.Contains(payload)) {
      if (www.error != null) {
        LogWarning("Phantasm: Request " + www.url + " was cancelled and now has error: " + www.error);
      } else {
        LogWarning("Phantasm: Request " + www.url + " was cancelled but completed successfully -- possibly duplicating telemetry");
      }
      m_queuedEvents.Remove(payload);
      SaveQueuedEvents();
      FlushQueuedEvents();
    } else {
      m_activeRequests.Remove(payload);
      if (www.error != null) {
        // Leave it in the queue
        LogWarning("Phantasm: Error sending to " + www.url + ": " + www.error + "; queueing for later");
      } else {
        LogTrace("Phantasm: Finished " + www.url);
        // remove from retry list
        m_queuedEvents.Remove(payload);
        SaveQueuedEvents();
        FlushQueuedEvents();
      }
    }
  }

  public static void SaveQueuedEvents() {
    // Trims the oldest entries so the file never holds more than MaxQueuedEvents.
    int numToDrop = m_queuedEvents.Count - MaxQueuedEvents;
    if (numToDrop > 0) {
      LogError("excess phantasm events");
      m_queuedEvents.RemoveRange(0, numToDrop);
    }

    // FileMode.Create truncates, so the file always mirrors the current queue.
    using (BinaryWriter writer = new BinaryWriter(File.Open(m_fileQueuePath, FileMode.Create))) {
      writer.Write(m_queuedEvents.Count);
      for (int i = 0; i < m_queuedEvents.Count; ++i) {
        writer.Write(m_queuedEvents[i]);
      }
    }
  }

  // URL-safe base64 of a byte array. Notes of ugliness:
  // - Equals signs will trim off the end, as they're only for padding in this form
  // - We did long ago decide on dashes and underscores, respectively, for 62nd and 63rd digits.
  // We can do this because we never use these encoded forms in custom data like file paths.
  public static string ToUrlsafeBase64(byte[] bytes) {
    return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_");
  }

  // We're skimping on headers. We just use the UUIDv1 template (nonsecure form).
  // This has as a field the node field (host and pid, normally, but our "machine
  // id" is really an accumulation of seemingly distinguishing characteristics).
  // That's not something anyone would otherwise brute force because there aren't
  // and secrets here and no value in having predictably random clocks.
  public static string GenerateRandomId() {
    // Time part -- member names from RFC 4122
    ulong nowUnixTimeMilliseconds = (ulong)Math.Floor((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
    // Milliseconds times 10000 gives 100 ns intervals. The constant moves the count from the Unix
    // epoch to the UUID epoch.
    ulong nowGregorianTimeIntervals = (nowUnixTimeMilliseconds * 10000) + 122192928000000000;
    // The 60-bit count is split into low 32, mid 16 and high bits.
    UInt32 timeLow = (UInt32)(nowGregorianTimeIntervals & 0x00000000FFFFFFFF);
    UInt16 timeMid = (UInt16) ((nowGregorianTimeIntervals & 0x0000FFFF00000000) >> 32);
    UInt16 timeHiAndVersion = (UInt16) (nowGregorianTimeIntervals >> 48);
    // NB: Version 1
    timeHiAndVersion = (ushort) ((timeHiAndVersion & 0x0FFF) | 0x1000);

    byte[] bTimeLow = BitConverter.GetBytes(timeLow);
    byte[] bTimeMid = BitConverter.GetBytes(timeMid);
    byte[] bTimeHiAndVersion = BitConverter.GetBytes(timeHiAndVersion);

    // UUID fields are stored big-endian, but BitConverter follows the host order.
    if (BitConverter.IsLittleEndian) {
      Array.Reverse(bTimeLow);
      Array.Reverse(bTimeMid);
      Array.Reverse(bTimeHiAndVersion);
    }

    // Node part
    string machineId = MachineIdGenerator();
    // The node bytes depend only on the machine id's string hash, so the same id and hash give the
    // same six bytes.
    System.Random rnd = new System.Random(machineId.GetHashCode());
    byte[] macAddress = new byte[6];
    rnd.NextBytes(macAddress);

    // Clock sequence part
    byte bClockSeqLow = (byte) (m_clockSeq & 0xFF);
    byte bSequenceHigh = (byte) (m_clockSeq >> 8);
    // Example: m_clockSeq 0xABCD gives 0xAB >> 2 = 0x2A, and with 0x80 that is 0xAA. The low byte
    // is 0xCD. 0x80 sets the top variant bit.
    byte clockSeqHiRes = (byte) ((bSequenceHigh >> 2) | 0x80);

    // Stepped after each use, so ids made in the same millisecond still differ.
    WraparoundIncrementClockSeq();

    // Assembly
    // UUIDv1: time-low (4 bytes) | time-mid(2 bytes) | time-hi-and-version(2
    //  bytes) | clock_seq_hi_and_reserved (1 bytes) | clock_seq_low(1 bytes) |
    // node (6 bytes).
    byte[] uUID = new byte[16];
    Buffer.BlockCopy(bTimeLow, 0, uUID, 0, 4);
    Buffer.BlockCopy(bTimeMid, 0, uUID, 4, 2);
    Buffer.BlockCopy(bTimeHiAndVersion, 0, uUID, 6, 2);
    uUID[8] = clockSeqHiRes;
    uUID[9] = bClockSeqLow;

    Buffer.BlockCopy(macAddress, 0, uUID, 10, 6);

    // 16 bytes encode to 24 characters ending in "==". After the trim there are 22.
    string base64 = ToUrlsafeBase64(uUID).Trim('=');
    return base64;
  }

  static void WraparoundIncrementClockSeq() {
    if (m_clockSeq == 0xFFFF) {
      m_clockSeq = 0;
    } else {
      m_clockSeq++;
    }
  }

  static ushort CreateInitialClockSeq() {
    int tickCount = Environment.TickCount;
    ulong nowUnixTimeMilliseconds = (ulong)Math.Floor((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
    // Example: tick low bits 0x0010 << 4 = 0x100, plus millisecond low bits 0x0200, gives seed
    // 0x300.
    int rndSeed = ((tickCount & 0xFFFF) << 4) + (int) (nowUnixTimeMilliseconds & 0xFFFF);

    System.Random rnd = new System.Random(rndSeed);
    byte[] clockSeq = new byte[2];
    rnd.NextBytes(clockSeq);

    ushort initialClockSeq = BitConverter.ToUInt16(clockSeq, 0);
    return initialClockSeq;
  }

  static string DefaultMachineId() {
    // We use the same method as the default system for fetching a bunch of
    // increasingly hard-to-predict parameters. The built-in way is incomplete
    // and added a few more in case anything changes (md versions, sub-devices),
    // though this method will be worse if one component is ever a falsely
    // infrequent differentiator when it was upgraded / replaced but others
    // remained the same.
    System.Text.StringBuilder builder = new System.Text.StringBuilder();
    builder.Append(SystemInfo.systemMemorySize);
    builder.Append(SystemInfo.supportedRenderTargetCount);
    builder.Append(SystemInfo.processorType);
    builder.Append(SystemInfo.processorCount);
    builder.Append(SystemInfo.operatingSystem);
    builder.Append(SystemInfo.graphicsShaderLevel);
    builder.Append(SystemInfo.graphicsMemorySize);
    builder.Append(SystemInfo.graphicsDeviceVersion);
    builder.Append(SystemInfo.graphicsDeviceVendorID);
    builder.Append(SystemInfo.graphicsDeviceVendor);
    builder.Append(SystemInfo.graphicsDeviceID);
    builder.Append(SystemInfo.graphicsDeviceName);
    builder.Append(SystemInfo.deviceType);
    builder.Append(SystemInfo.deviceName);
    builder.Append(SystemInfo.deviceModel);
    throw new NotImplementedException("DefaultMachineId() is deprecated, please replace.");
  }

  // Logging
  static void LogTrace(object s) {
    if (Verbosity >= LogLevel.Trace) {
      Debug.Log(s);
    }
  }
  static void LogTrace(object s, object s2) {
    if (Verbosity >= LogLevel.Trace) {
      Debug.Log(s + " " + s2);
    }
  }
  static void LogWarning(object s) {
    if (Verbosity >= LogLevel.Warning) {
      Debug.LogWarning(s);
    }
  }
  static void LogError(object s) {
    if (Verbosity >= LogLevel.Error) {
      Debug.LogError(s);
    }
  }
  static void Assert(bool statement, string message) {
    if (m_useAsserts && !statement) {
      // Outside play mode in the editor it throws. Otherwise it logs and pauses the editor player.
      if (Application.isEditor && !Application.isPlaying) {
        throw new UnityException(message);
      } else {
        Debug.LogError(message);
        Debug.Break();
      }
    }
  }

  // The basic event properties
  public class Event : Dictionary<string, object> {
    public Event() { }
    /// <summary>
    /// Copies the parent's entries, so writing to the event leaves the session properties
    /// unchanged.
    /// </summary>
    public Event(Dictionary<string, object> parent) : base(parent) { }

    [SuppressMessage(
      "Microsoft.Reliability",
      "CA2000:DisposeObjectsBeforeLosingScope",
      Justification = "Dispose is worse."
    )]
    public override string ToString () {
      var builder = new System.Text.StringBuilder();
      builder.Append("Event {");
      bool firstTime = true;
      foreach (var kvp in this) {
        if (firstTime) {
          firstTime = false;
        } else {
          builder.Append(", ");
        }
        builder.Append(kvp.Key);
        builder.Append(": ");
        builder.Append(kvp.Value);
      }
      builder.Append("}");
      return builder.ToString();
    }

    /// <summary>
    /// Checks only that the keys exist. A null value still counts.
    /// </summary>
    public bool IsComplete() {
      bool isComplete = true;
      for (int i = 0; i < Phantasm.c_requiredProperties.Length; ++i) {
        if (!ContainsKey(c_requiredProperties[i])) {
          isComplete = false;
        }
      }
      return isComplete;
    }
    public string ToJson() {
      return LitJson.JsonMapper.ToJson(this);
    }
    public string ToJson64() {
      // UTF-8 JSON in URL-safe base64. Padding is kept here, unlike in GenerateRandomId.
      var bytes = System.Text.Encoding.UTF8.GetBytes(ToJson());
      return ToUrlsafeBase64(bytes);
    }
  }

  // Setup
  void Awake() {
    Assert(m_component == null, "Creating a second Phantasm Component");
    m_component = this;
  }

  void OnApplicationPause(bool pause) {
    if (pause) {
        // The pause event is queued and saved to disk before the early flush starts requests.
        TrackProcPause();

      LogTrace("Flushing queued Phantasm events early.");
      FlushQueuedEvents();
    } else {
      TrackProcResume();
    }
  }

  void OnApplicationQuit() {
      // Set before saving so that every Track after quit saves straight away.
      m_isShutdown = true;
    SaveQueuedEvents();
  }

  void TrackProcPause() {
      Dictionary<string,object> eventParams = new Dictionary<string, object> ();
      eventParams.Add ("event_type", "proc_pause");
      // Pause and resume share one event name and are told apart by event_type.
      Track ("miscellaneous_events", eventParams);

    SaveQueuedEvents();
  }

  void TrackProcResume() {
      Dictionary<string,object> eventParams = new Dictionary<string, object> ();
      eventParams.Add ("event_type", "proc_resume");
      Track ("miscellaneous_events", eventParams);

    SaveQueuedEvents();
  }
}
