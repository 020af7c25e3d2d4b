/*
 * Downloads a news file at most once per checkHoursInterval hours when AlphaGame's internet pings
 * while connected, checks it against an MD5 checksum, and builds news cards under
 * scrollableNewsPrefab. CheckNews drives the flow: it parses into newsData, clears the old cards,
 * and on a matching code runs UpdateLatestNewsID, SetFirstNewsIDIfNecessary and FillNews in that
 * order, since FillNews needs FirstNewsID set. Cards are filtered by version, platform and A/B
 * group, and coin rewards are granted while cards are built. OnShowing, hooked to the news dialog,
 * records the latest id as seen and raises OnNewsRead.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using VeldeNia.Common;
using Semver;
using DarkConfig;

public class News : MonoBehaviour
{
    // Public members

    public static readonly int NewsIDNotSet = -1;

    public event Action OnNewsArrived;
    public event Action OnNewsRead;

    /// <summary>
    /// Id of the first passing card in file order, which is the highest when cards are sorted
    /// descending.
    /// </summary>
    public int latestNewsID
    {
        get; private set;
    }


    // Inspector

    [SerializeField] GameObject newsMenu;
    [SerializeField] GameObject scrollableNewsPrefab;
    [SerializeField] GameObject newsTextPrefab;
    [SerializeField] GameObject newsElementTextPrefab;
    [SerializeField] GameObject newsElementCenteredTextPrefab;
    [SerializeField] GameObject newsElementButtonPrefab;

    [SerializeField] double checkHoursInterval = 16.0;


    // Members

    NewsData newsData;

    /// <summary>
    /// Kept in a field because FormatNews reads the downloaded text after CheckNews has yielded.
    /// </summary>
    WWW www;

    /// <summary>
    /// MinValue makes the first connected ping always fetch.
    /// </summary>
    DateTime lastCheckTime = DateTime.MinValue;

    /// <summary>
    /// Highest rewarded card id seen by this object; FillNews copies it to MetaGameService when it
    /// is larger.
    /// </summary>
    int highestRewardID = 0;


    // Unity methods

    void Awake()
    {
        SingletonBehaviour<AlphaGame>.Instance.internet.StartPing += StartPing;

        newsMenu.GetComponentInParent<GenericDialog>().Showing += OnShowing;
    }

    void OnDestroy()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance    &&
            SingletonBehaviour<AlphaGame>.Instance.internet != null)
        {
            SingletonBehaviour<AlphaGame>.Instance.internet.StartPing -= StartPing;
        }

        if (newsMenu != null)
        {
            var dialog = newsMenu.GetComponentInParent<GenericDialog>();
            if (dialog != null)
            {
                dialog.Showing -= OnShowing;
            }
        }
    }

    void StartPing()
    {
        if (!SingletonBehaviour<AlphaGame>.Instance.internet.IsConnected)
            return;

        // Example: with the default 16 hours, a check 10 hours ago is skipped and one 17 hours ago
        // starts a download. The time is stored before downloading, so a failed download also
        // waits the full interval.
        double hours = (DateTime.Now - lastCheckTime).TotalHours;

        if (hours >= checkHoursInterval)
        {
            lastCheckTime = DateTime.Now;
            StartCoroutine(CheckNews());
        }
    }


    // Private methods

    string FormatNews()
    {
        // Hashes the text from the first "news:" onward, wrapped in fixed prefix and suffix
        // strings; the downloaded text must contain that marker.
        var result = "soundSystem".CapitaliseFirstChar() + www.text.Substring(www.text.IndexOf("news:")) + "NoBear".Substring(2);
        result += "curtain".ToUpper();

        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
        byte[] stringBytes = encoding.GetBytes(result);

        System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
        byte[] hashArray = md5.ComputeHash(stringBytes);

        string hashString = string.Empty;
        for (int t = 0; t<hashArray.Length; t++)
        {
            // Each byte becomes two lowercase hex digits, e.g. 10 gives "a", padded to "0a", so 16
            // bytes give 32 characters.
            hashString += System.Convert.ToString(hashArray[t], 16).PadLeft(2, '0');
        }
        return hashString.PadLeft(32, '0');
    }


    // News data parser

    class NewsCard
    {
        public int id;
        public string dateTime = string.Empty;
        public NewsElement[] elements = new NewsElement[1];
        /// <summary>
        /// Version bounds are inclusive and compared as semantic versions; an empty string means no
        /// bound.
        /// </summary>
        public string minVersion = string.Empty; // minimum bundle version
        public string maxVersion = string.Empty; // maximum bundle version
        public string minInstallVersion = string.Empty; // minimum install version
        public string maxInstallVersion = string.Empty; // maximum install version
        public string platforms = string.Empty; // platforms - by default all platforms are allowed
        /// <summary>
        /// Every A/B test name must map to the player's current group for the card to pass.
        /// </summary>
        public Dictionary<string, string> abTests = new Dictionary<string, string>();
        public NewsReward reward = null;
    }

    class NewsElement
    {
        public string text = string.Empty;
        public string centeredText = string.Empty;
        public string button = string.Empty;
        public string url = string.Empty;
    }

    class NewsReward
    {
        public int coins = 0;
    }

    class NewsData
    {
        public string code = string.Empty;
        public NewsCard[] news = new NewsCard[1];
    }

    IEnumerator CheckNews(string filename = "https://news.example/alphabear/news_version2.bytes", Action callback = null)
    {
        www = new WWW(filename);

        yield return www;

        // On a download error the previous newsData and displayed cards stay as they were.
        if (!string.IsNullOrEmpty(www.error))
        {
            Debug.LogError("error when trying to access news file (possible cause: permissions)");
            yield break;
        }

        try
        {
            var doc = ConfigFileManager.LoadDocFromString(www.text, filename);
            // The global default is switched to hard reify around the call, so nested values are
            // reified the same way, then restored.
            var backupOptions = ConfigReifier.DefaultOptions;
            ConfigReifier.DefaultOptions = ConfigOptions.IsHardReify;
            ConfigReifier.Reify(ref newsData, doc, ConfigOptions.IsHardReify);
            ConfigReifier.DefaultOptions = backupOptions;
        }
        catch(Exception e)
        {
            SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError(
                "cannot parse news", e.ToString());
            yield break;
        }

        // Old cards are removed before the checksum test, so a mismatching file leaves the news
        // list empty.
        ClearNews();

        if (newsData.code!=FormatNews())
        {
            Debug.LogError("wrong checksum on loading news");
        }
        else if (MetaGameService.HasInstance && newsData.news.Length > 0)
        {
            UpdateLatestNewsID();
            SetFirstNewsIDIfNecessary();
            FillNews();

            // Example: FirstNewsID 5, LatestNewsIDSeen 7 and latestNewsID 8 raise OnNewsArrived;
            // on a fresh install latest equals FirstNewsID, so nothing is raised.
            if (latestNewsID!=NewsIDNotSet && MetaGameService.Instance.LatestNewsIDSeen!=latestNewsID &&
                latestNewsID > MetaGameService.Instance.FirstNewsID && OnNewsArrived != null)
            {
                OnNewsArrived();
            }
        }

        if (callback != null)
        {
            callback();
        }
    }

    void UpdateLatestNewsID()
    {
        // Example: passing ids 9, 7, 12 set latestNewsID to 9, then 12 breaks the descending
        // order, so an error is logged and 9 is kept.
        latestNewsID = NewsIDNotSet;

        for(int i = 0; i < newsData.news.Length; ++i)
        {
            NewsCard newsCard = newsData.news[i];
            if (!PassesConditionals(newsCard))
            {
                continue;
            }

            if (latestNewsID == NewsIDNotSet)
            {
                latestNewsID = newsCard.id;
            }
            else if (newsCard.id > latestNewsID)
            {
                Debug.LogError("news cards have to have an 'id' field, and they have to be sorted from biggest id to smallest id");
                return;
            }
        }
    }

    const string newsVersionPlayerPref = "newsVersion";

    void SetFirstNewsIDIfNecessary()
    {
        // Runs once per player; after FirstNewsID is set this is skipped.
        if (!MetaGameService.Instance.IsFirstNewsIDSet())
        {
            // When the newsVersion pref exists FirstNewsID is 1, so every card above id 1 can
            // show; otherwise it is the current latest id, so a new player sees none of the
            // existing cards, only later ones.
            if (PlayerPrefs.HasKey(newsVersionPlayerPref))
            {
                MetaGameService.Instance.FirstNewsID = 1;
            }
            else
            {
                MetaGameService.Instance.FirstNewsID = latestNewsID;
            }

            // Setting seen to the same value keeps OnNewsArrived from firing for cards this player
            // never gets.
            MetaGameService.Instance.LatestNewsIDSeen = MetaGameService.Instance.FirstNewsID;
        }
    }

    public void ClearNews()
    {
        foreach (Transform children in scrollableNewsPrefab.transform)
        {
            Destroy(children.gameObject);
        }
    }

    bool PassesConditionals(NewsCard newsCard)
    {
        // A card is rejected if the running version is below minVersion or above maxVersion.
        if (!string.IsNullOrEmpty(newsCard.minVersion) && SemVersion.Compare(SemVersion.Parse(InstanceInfo.PlatformIndependentVersion), SemVersion.Parse(newsCard.minVersion))<0)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(newsCard.maxVersion) && SemVersion.Compare(SemVersion.Parse(InstanceInfo.PlatformIndependentVersion), SemVersion.Parse(newsCard.maxVersion))>0)
        {
            return false;
        }

        var alphagame = SingletonBehaviour<AlphaGame>.Instance;
        if (!string.IsNullOrEmpty(newsCard.minInstallVersion) && SemVersion.Compare(SemVersion.Parse(alphagame.Info.PlatformIndependantInstallVersion), SemVersion.Parse(newsCard.minInstallVersion))<0)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(newsCard.maxInstallVersion) && SemVersion.Compare(SemVersion.Parse(alphagame.Info.PlatformIndependantInstallVersion), SemVersion.Parse(newsCard.maxInstallVersion))>0)
        {
            return false;
        }

        // Case-insensitive substring test, so any list mentioning android passes; an empty list
        // passes too.
        if (!string.IsNullOrEmpty(newsCard.platforms) && newsCard.platforms.ToLower().IndexOf("android")==-1)
        {
            return false;
        }

        // Every listed pair must match; a card with no A/B tests passes.
        foreach(var test in newsCard.abTests)
        {
            var group = SingletonBehaviour<AlphaGame>.Instance.Tests.GetGroup(test.Key);
            if (group!=test.Value)
            {
                return false;
            }
        }

        return true;
    }

    public void FillNews()
    {
        // Needs FirstNewsID, set by SetFirstNewsIDIfNecessary, and a parsed newsData.
        if (!MetaGameService.HasInstance || !MetaGameService.Instance.IsFirstNewsIDSet())
        {
            return;
        }

        for(int i = 0; i < newsData.news.Length; ++i)
        {
            NewsCard newsCard = newsData.news[i];

            // Cards are sorted descending, so the first id at or below FirstNewsID ends the walk;
            // e.g. FirstNewsID 5 with ids 8, 6, 5, 3 shows at most 8 and 6.
            if (newsCard.id<=MetaGameService.Instance.FirstNewsID)
            {
                break;
            }

            if (!PassesConditionals(newsCard))
            {
                continue;
            }

            // Rewards are paid when a card is built, not when the player reads it.
            CheckRewardsForNewsCard(newsCard);

            var newsTextInstance = GameObject.Instantiate(newsTextPrefab);

            for (int k = 0; k < newsCard.elements.Length; k++)
            {
                var newsElement = newsCard.elements[k];
                // One kind per element, text first, then centered text, then button; an element
                // with all three empty adds nothing.
                if (newsElement.text!=null && newsElement.text!=string.Empty)
                {
                    var newsTextElement = GameObject.Instantiate(newsElementTextPrefab);
                    newsTextElement.transform.SetParent(newsTextInstance.transform, false);
                    Text textComponent = newsTextElement.GetComponent<Text>();
                    if (textComponent != null)
                    {
                        textComponent.text = newsElement.text;
                    }
                }
                else if (newsElement.centeredText != null && newsElement.centeredText != string.Empty)
                {
                    var newsTextElement = GameObject.Instantiate(newsElementCenteredTextPrefab);
                    newsTextElement.transform.SetParent(newsTextInstance.transform, false);
                    Text textComponent = newsTextElement.GetComponent<Text>();
                    if (textComponent != null)
                    {
                        textComponent.text = newsElement.centeredText;
                    }
                }
                else if (newsElement.button!=null && newsElement.button!=string.Empty)
                {
                    var newsButtonElement = GameObject.Instantiate(newsElementButtonPrefab);
                    newsButtonElement.transform.SetParent(newsTextInstance.transform, false);
                    VeldeNiaOpenURL urlRef = newsButtonElement.GetComponent<VeldeNiaOpenURL>();
                    if (urlRef != null)
                    {
                        Text textComponent = newsButtonElement.GetComponentInChildren<Text>();
                        if (textComponent != null)
                        {
                            textComponent.text = newsElement.button;
                        }
                        // Without a url the button keeps the URL it already has.
                        if (newsElement.url != null && newsElement.url != string.Empty)
                        {
                            urlRef.URL = newsElement.url;
                        }
                    }
                }
            }
            newsTextInstance.transform.SetParent(scrollableNewsPrefab.transform, false);
        }

        // Copied after the loop, so every card in one pass is checked against the old stored
        // value: rewarded cards 10 and 9 both pay the first time, and on the next check 10 is
        // stored, so neither pays again.
        if (this.highestRewardID > MetaGameService.Instance.HighestRewardID)
        {
            MetaGameService.Instance.HighestRewardID = this.highestRewardID;
        }
    }

    public void OnShowing()
    {
        // Before any news loads, showing the dialog only raises OnNewsRead.
        if (this.newsData != null && this.latestNewsID != NewsIDNotSet)
        {
            MetaGameService.Instance.LatestNewsIDSeen = latestNewsID;
        }

        if (OnNewsRead != null)
        {
            OnNewsRead();
        }
    }

    private void CheckRewardsForNewsCard(NewsCard newsCard)
    {
        NewsReward reward = newsCard.reward;
        if (reward == null)
        {
            return; // No reward in news
        }

        MetaGameService mgs = MetaGameService.Instance;

        if (mgs.IsNewsRewardGiven(newsCard.id))
        {
            return; // Already got the reward
        }

        // A card at or below the stored highest rewarded id pays nothing, even if never marked
        // given.
        if (mgs.HighestRewardID >= newsCard.id)
        {
            return; // Already got the reward
        }

        if (newsCard.id > this.highestRewardID)
        {
            this.highestRewardID = newsCard.id;
        }

        // Marked given even when the coin amount is out of range and nothing is paid.
        mgs.MarkNewsRewardAsGiven(newsCard.id);

        if ((reward.coins > 0) && (reward.coins <= 1000))
        {
            // A negative price credits coins: 50 coins becomes a price of -50; amounts of 0 or
            // above 1000 pay nothing.
            mgs.PayForItem(MetaGameService.BoughtItem.NewsReward, -reward.coins);
        }
    }
}
