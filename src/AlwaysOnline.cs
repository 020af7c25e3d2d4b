using UnityEngine;

/// <summary>
/// A component that shows a blocking dialog and disallows input while the device has no internet connection.
/// It removes itself when always-online play is not required.
/// </summary>
[RequireComponent(typeof(GenericDialog))]
class AlwaysOnline : MonoBehaviour {
  GenericDialog dialog;

  /// <summary>
  /// Cancelled when the device goes back online, which closes the offline dialog and lets input through again.
  /// </summary>
  CancellationToken whileOffline = new CancellationToken();

  /// <summary>
  /// While IsAlwaysOnlineRequired returns false, this destroys the whole GameObject, the
  /// GenericDialog included, not just this component.
  /// </summary>
  void Awake() {
    if (!IsAlwaysOnlineRequired()) {
      Destroy(this.gameObject);
    }
  }

  /// <summary>
  /// A single function that can be used as a sanity check in multiple places.
  /// </summary>
  public static bool IsAlwaysOnlineRequired() {
    return false;
  }

  void Start() {
    dialog = GetComponent<GenericDialog>();
    SingletonBehaviour<AlphaGame>.Instance.internet.GoneOffline += GoneOffline;
    SingletonBehaviour<AlphaGame>.Instance.internet.GoneOnline += GoneOnline;

    // Handles a device that is already offline when this starts, before any GoneOffline event
    // arrives.
    if (!SingletonBehaviour<AlphaGame>.Instance.internet.IsConnected) {
      GoneOffline();
    }
  }

  void OnDestroy() {
    // Unsubscribes only while the game singleton still exists, so teardown never goes through a
    // missing Instance.
    if (SingletonBehaviour<AlphaGame>.HasInstance) {
      SingletonBehaviour<AlphaGame>.Instance.internet.GoneOffline -= GoneOffline;
      SingletonBehaviour<AlphaGame>.Instance.internet.GoneOnline -= GoneOnline;
    }
  }

  void GoneOnline() {
    whileOffline.EnsureCancelled();
    whileOffline.Reset();
  }

  void GoneOffline() {
    // Ends and resets any earlier offline wait first, so a repeated offline event starts one fresh
    // block and dialog on the token.
    GoneOnline();
    InputManager.instance.DisallowInputUntil(whileOffline, "offline message");
    dialog.ShowWhile(whileOffline);
  }
}
