using UnityEngine;
using System.Collections;
using Semver;
using LitJson;
using UnityEngine.UI;
using System;
using System.Diagnostics;

public class Info
{
    public string MinVersion;
}

[RequireComponent(typeof(GenericDialog))]
public class ForceUpdate : MonoBehaviour
{
    public Text buttonLabel;
    GenericDialog dialog;

    public double checkHoursInterval = 16;
    bool showingDialog = true;

    DateTime lastCheckTime = DateTime.MinValue;

    public void OpenAppStore()
    {
        SingletonBehaviour<AlphaGame>.Instance.appStore.OpenAppStore();
    }

    void Awake()
    {
        dialog = GetComponent<GenericDialog>();
        dialog.Showing += OnShow;
        SingletonBehaviour<AlphaGame>.Instance.internet.StartPing += StartPing;
    }

    void Start()
    {
        Utils.Delay(() => 
        {
            showingDialog = false;
            TryForceUpdate();
        }, 3);
    }

    void OnDestroy()
    {
        dialog.Showing -= OnShow;
        if (SingletonBehaviour<AlphaGame>.HasInstance)
            SingletonBehaviour<AlphaGame>.Instance.internet.StartPing -= StartPing;
    }

    void OnShow()
    {
        GetComponent<Collider2D>().enabled = true;
    }

    void StartPing()
    {
        if (!SingletonBehaviour<AlphaGame>.Instance.internet.IsConnected)
        {
            return;
        }

        double hoursPassed = (DateTime.Now - lastCheckTime).TotalHours;
        if (hoursPassed >= checkHoursInterval)
        {
            lastCheckTime = DateTime.Now;
            StartCoroutine(CheckForceUpdate());
        }
    }
    
    IEnumerator CheckForceUpdate()
    {
        if (Application.genuineCheckAvailable && !Application.genuine)
        {
            DoForceUpdate();
            yield break;
        }

        if (Application.platform == RuntimePlatform.WebGLPlayer)
            yield break;

        string url = string.Empty;
#if UNITY_ANDROID
        url = "https://config.example/info_android.json";
#else
        url = "https://config.example/info_ios.json";
#endif

        WWW www = new WWW(url);

        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            UnityEngine.Debug.LogError("CheckForceUpdate(): error when trying to access file (possible cause: permissions)");
            UnityEngine.Debug.LogWarning("CheckForceUpdate(): error when trying to access file (possible cause: permissions), url " + url + " error " + www.error);
            yield break;
        }
        
        Info info = JsonMapper.ToObject<Info>(www.text);

        MetaGameService.Instance.SetMinCVersion(info.MinVersion);
        TryForceUpdate();    
    }

    void TryForceUpdate()
    {
        if (string.IsNullOrEmpty(MetaGameService.Instance.GetMinCVersion()) || showingDialog)
            return;

        SemVersion vCur = SemVersion.Parse(InstanceInfo.PlatformIndependentVersion);
        SemVersion vMin = SemVersion.Parse(MetaGameService.Instance.GetMinCVersion());

        if (vCur < vMin)
        {
            DoForceUpdate();
        }
    }

    private void DoForceUpdate()
    {
#if UNITY_ANDROID
        string msg = "Go to Play Store";
#else
        string msg = "Go to App Store";
#endif
        showingDialog = true;
        buttonLabel.text = msg;
        GetComponent<GenericDialog>().Show();
        SingletonBehaviour<AlphaGame>.Instance.ApplyHandbrakeWhile(new CancellationToken(), "force update");
    }
}
