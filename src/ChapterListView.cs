/*
 * Keeps a list of chapter buttons in step with league progress. Buttons are created on demand and
 * reused by index, and each is refreshed with its league's bear count. Remote config refreshes
 * trigger updates for the component's whole life, while event updates and resolution changes
 * trigger them only between the parent menu's Appeared and Hiding. A spacer is sized to half the
 * visible width minus half a button.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

class ChapterListView : MonoBehaviour {
    [SerializeField] private GameObject chapterPrefab;
    [SerializeField] private ScrollRect scroller;
    [SerializeField] private AGenericMenu parent;
    [SerializeField] private LayoutElement spacer;
    
    BearLeagueCounter bearCounts;

    /// <summary>
    /// Entry i is the view for chapter i; entries are only added, never removed.
    /// </summary>
    IList<ChapterButtonView> chapterButtons = new List<ChapterButtonView>();

    void Awake() {
        bearCounts = new BearLeagueCounter();

        SingletonBehaviour<AlphaGame>.Instance.remoteConfigFiles.FileRefreshCompleted += OnMetagameUpdated;

        chapterPrefab.SetActive(false);

        parent.Appeared += OnAppeared;
        parent.Hiding += OnHide;
    }
    

    void OnMetagameUpdated(int version) {
        if (gameObject.activeInHierarchy) {
            RefreshList();
        }
    }

    void OnAppeared() {
        SingletonBehaviour<AlphaGame>.Instance.events.EventsUpdated += OnEventsUpdate;
        SingletonBehaviour<AlphaGame>.Instance.ResolutionChanged += SetupSpacer;
        RefreshList();
        SetupSpacer();
    }

    void OnHide() {
        SingletonBehaviour<AlphaGame>.Instance.events.EventsUpdated -= OnEventsUpdate;
        SingletonBehaviour<AlphaGame>.Instance.ResolutionChanged -= SetupSpacer;
    }

    void RefreshList() {
        var events = SingletonBehaviour<AlphaGame>.Instance.events;

        // Every unlocked league plus the next one, capped at MaxLeagueCount: with
        // MaxUnlockedLeagueIndex 1 and MaxLeagueCount 5, this shows chapters 0 to 2.
        int count = Mathf.Min(events.MaxUnlockedLeagueIndex + 2, events.MaxLeagueCount);
        for (var index = 0; index < count; index++)
        {
            var cRes = bearCounts.GetCountForLeague(index);
            GetSetup(index).SetChapterIndex(index, cRes);
        }
    }

    void OnEventsUpdate(MatchEventsView events) {
        if (parent.IsVisible) {
            RefreshList();
        }
    }

    void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.remoteConfigFiles.FileRefreshCompleted -= OnMetagameUpdated;
            SingletonBehaviour<AlphaGame>.Instance.events.EventsUpdated -= OnEventsUpdate;
            SingletonBehaviour<AlphaGame>.Instance.ResolutionChanged -= SetupSpacer;
        }
        
        bearCounts.Shutdown();

        if (parent != null) {
            parent.Appeared -= OnAppeared;
            parent.Hiding -= OnHide;

            for(var ii = 0; ii < chapterButtons.Count; ii++) {
                if (chapterButtons[ii] != null) {
                    parent.Hiding -= chapterButtons[ii].OnHiding;
                }
            }
        }
    }

    ChapterButtonView GetSetup(int chapterIndex) {
        // RefreshList asks for indices in order from 0, so a missing index always equals Count,
        // and Add puts the new view at that index.
        if (chapterButtons.Count <= chapterIndex) {
            var inst = CreateChapterPrefab(chapterIndex);
            chapterButtons.Add(inst);
            return inst;
        } else {
            return chapterButtons[chapterIndex];
        }
    }

    ChapterButtonView CreateChapterPrefab(int chapterIndex) {
        var inst = (GameObject) Instantiate(chapterPrefab);
        inst.SetActive(true);
        var t = inst.transform;
        t.localScale = Vector3.one;
        t.SetParent(transform, false);
        // The sibling index equals the chapter index, which keeps layout order in step with the
        // list.
        t.SetSiblingIndex(chapterButtons.Count);

        var view = inst.GetComponent<ChapterButtonView>();
        // Each button listens to the parent's Hiding; OnDestroy detaches these handlers.
        parent.Hiding += view.OnHiding;
        return view;
    }
    
    void SetupSpacer() {
        StartCoroutine(_SetupSpacer());
    }

    IEnumerator _SetupSpacer() {
        yield return null;

        var canvas = GetComponentInParent<Canvas>();
        // Half the screen width in canvas units minus half a button: width 1080 at scale 2 with a
        // 200-wide button gives 270 - 100 = 170.
        var halfScreen = Screen.width / 2 * (1 / canvas.scaleFactor);
        var halfButton = chapterPrefab.GetComponent<LayoutElement>().preferredWidth / 2;
        spacer.preferredWidth = halfScreen - halfButton;
    }
}
