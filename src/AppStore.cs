using UnityEngine;

public class AppStore : MonoBehaviour
{
  public string iOSAppStoreExternalURL;
  public string googlePlayStoreExternalURL;
  public string iOSAppStoreDeviceURL = "itms-apps://itunes.apple.com/app/idYOUR_APP_ID"; // public so it can be verified via cloud settings
  public string googlePlayStoreDeviceURL = "market://details?id=com.veldenia.alphabear"; // public so it can be verified via cloud settings

  /// <summary>
  /// Always returns the Google Play addresses; the iOS fields are not read here.
  /// </summary>
  public string StoreDeviceURL {
    get {
      return googlePlayStoreDeviceURL;
    }
  }

  public string StoreExternalURL {
    get {
      return googlePlayStoreExternalURL;
    }
  }

  public void OpenAppStore ()
  {
    Application.OpenURL (StoreDeviceURL);
  }
}
