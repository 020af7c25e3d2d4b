/*
 * When a match starts and it is the current boss match, this records the league, its theme and its
 * titles, then waits for the result. Only a gold result lets Execute show the menu. Enabling
 * spawns a pedestal holding the old boss. Tween-clip callbacks submerge that boss, and once the
 * pedestal reports it is up, the active league's boss is placed on it. While a next theme is set,
 * Update blends the background colours between the two themes by bgBlend. In demo builds an upsell
 * flow resets to league 0 and shows helper text.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

// LeagueTransitionMenu: shows the previous boss being merged into the background, the next boss appearing, and the generic menu UI to switch to the new league.
class LeagueTransitionMenu : MonoBehaviour, IMenuController {

    /// <summary>
    /// Reset whenever any match starts and set only by a gold result in a boss match; Execute does
    /// nothing while it is false.
    /// </summary>
    bool isTransition;

    AGenericMenu menu;
    LeagueCard currentLeague;
    LeagueThemes.Theme currentTheme;
    LeagueThemes.Theme nextTheme;
    BossPedestalController pedestal;
    AlphaBear boss;

    /// <summary>
    /// Blend factor from the current theme's colours to the next theme's, read every frame in
    /// Update; Color.Lerp clamps it to the range 0 to 1.
    /// </summary>
    [SerializeField]
    float bgBlend;
    [SerializeField]
    LeagueThemes themes;

    [Header("Bosses")]
    [SerializeField]
    GameObject pedestalPrefab;
    [SerializeField]
    Transform pedestalAnchor;

    [Header("League titles")]
    [SerializeField]
    Text prevLeagueLabel;
    [SerializeField]
    Text currentLeagueLabel;
    [SerializeField]
    Text nextLeagueLabel;
    [SerializeField]
    Text nextNextLeagueLabel;


    /// <summary>
    /// Set when the upsell callback runs; after that, OnNewBossAppear no longer starts the upsell.
    /// </summary>
    bool upsellDone;

    //tween clips
    public void OnOldBossAway() {
        // boss is cleared once its merge animation starts; the next bear is assigned by
        // OnPedestalReadyForNewBoss or by another AppearBoss call.
        SingletonBehaviour<SoundManager>.Instance.LeagueTransitionSubmerge.Play();
        this.pedestal.TriggerTransition();
        this.boss.GetComponent<Animator>().SetBool("merge", true);
        this.boss = null;
    }

    public void OnNewBossAppear() {
        SingletonBehaviour<SoundManager>.Instance.LeagueTransitionEmerge.Play();
        if (SingletonBehaviour<AlphaGame>.Instance.events.ActiveLeague != null) { // onboarding chap 2 has no pedestal "appearing" (because the previous one didn't disappear)
            this.pedestal.TriggerTransition();
        }

        // The upsell starts from the new-boss clip, and its callback runs __UpsellFinished.
        if (PlatformSpecifics.IsDemo() && !this.upsellDone)
        {
            SingletonBehaviour<AlphaGame>.Instance.upselling.Upsell(this.UpsellFinished);
        }
    }

    public IEnumerator Execute() {
        if(!this.isTransition) {
            yield break;
        }
        // Runs on the AlphaGame instance because this object deactivates itself in Awake, and an
        // inactive object cannot start coroutines.
        var transitionExec = SingletonBehaviour<AlphaMenu>.Instance.ShowMenuCoroutine(this.menu, Curtain.Drop.Fade);
        yield return SingletonBehaviour<AlphaGame>.Instance.StartCoroutine(transitionExec);

    }
    /// <summary>
    /// These IMenuController members forward to the AGenericMenu found on this object in Awake.
    /// </summary>
    public bool IsCanceled ()
    { 
        return this.menu.IsCanceled(); 
    }

    public void Cancel () { 
        this.menu.Cancel(); 
    }

    public void Hide () { 
        this.menu.Hide(); 
    }

    public bool CanCancelBackToThis { 
        get { 
            return this.menu.CanCancelBackToThis; 
        }
    }

    public bool IsVisible {
        get {
            return this.menu.IsVisible;
        }
    }

    void UpsellFinished() 
    {
        this.upsellDone = true;
        StartCoroutine (this.__UpsellFinished ());
    }

    IEnumerator __UpsellFinished() 
    {
       
        // Replays the transition for league 0: submerge the shown boss, wait 2 s, switch to league
        // 0, refresh the theme and labels through OnShow, raise the new boss, and then blank the
        // previous and current titles that OnShow leaves alone.
        OnOldBossAway ();
        yield return new WaitForSeconds (2f);
        SingletonBehaviour<AlphaGame>.Instance.events.SetLeagueIndex(0);
        OnShow ();
        OnNewBossAppear ();
      
        this.prevLeagueLabel.text = string.Empty;
        this.currentLeagueLabel.text = string.Empty;

        yield return new WaitForSeconds(0.5f);

        NotificationBear helpBerar = SingletonBehaviour<AlphaMenu>.Instance.notificationBear;
        helpBerar.ShowBear(false);

        yield return new WaitForSeconds(0.5f);
        helpBerar.ShowText("You can keep playing chapter 1 on the web for as long as you want.");

        yield return new WaitForSeconds(0.5f);
        // Each message waits at least 0.5 s and then for a fresh press, so one tap cannot skip
        // both texts.
        while (!PlatformSpecifics.GetInputDown(0)) 
        {
            yield return null;
        }

        helpBerar.ShowText("To unlock the full game, download it for free on mobile.");

        yield return new WaitForSeconds(0.5f);
        while (!PlatformSpecifics.GetInputDown(0)) 
        {
            yield return null;
        }
        helpBerar.HideText();
        helpBerar.HideBear(false);
    }

    void Awake() {
        this.menu = this.GetComponent<AGenericMenu>();
        // Menu and match subscriptions are made before the object deactivates itself, so
        // OnMatchStarted still fires while this menu is hidden.
        this.menu.Appeared += this.OnShow;
        this.menu.Hiding += this.OnHide;
        SingletonBehaviour<AlphaGame>.Instance.StartedMatch += this.OnMatchStarted;
        // The object stays inactive until the menu system shows it, and each activation then runs
        // OnEnable.
        this.gameObject.SetActive(false);
    }

    void OnEnable() {
        // A fresh pedestal is spawned on every enable and destroyed in OnDisable.
        var pedestalGO = Instantiate(this.pedestalPrefab) as GameObject;
        this.pedestal = pedestalGO.GetComponent<BossPedestalController>();
        // Passing false keeps the local values, which are then reset to sit exactly on the anchor
        // at unit scale.
        this.pedestal.transform.SetParent(this.pedestalAnchor, false);
        this.pedestal.transform.localPosition = Vector3.zero;
        this.pedestal.transform.localScale = Vector3.one;

        // PedestalUp is the signal to place the next league's boss.
        this.pedestal.PedestalUp += this.OnPedestalReadyForNewBoss;
        // currentLeague is the league captured in OnMatchStarted for the boss match; the snap
        // trigger puts its boss straight into idle.
        this.boss = this.AppearBoss(this.currentLeague);
        this.boss.GetComponent<Animator>().SetTrigger("snap-to-idle");
    }
    void OnDisable() {
        if(this.pedestal != null) {
            Destroy(this.pedestal.gameObject);
            this.pedestal = null;
        }
        // OnHide clears every board element, including bears placed by AppearBoss.
        OnHide();
    }
    void OnHide() {
        if(SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.boardElements.DisappearAll();
        }
        this.boss = null;
    }
    void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.StartedMatch -= OnMatchStarted;
            // MatchCompleted is only subscribed during a boss match, so it is removed here too in
            // case this object is destroyed mid-match.
            SingletonBehaviour<AlphaGame>.Instance.MatchCompleted -= OnMatchComplete;
        }

        if (this.menu != null) {
            this.menu.Appeared -= OnShow;
            this.menu.Hiding -= OnHide;
        }

    }

    void Update() {
        if(this.nextTheme != null) {
            // Example: with bgBlend 0.25 each colour is 75% of the current theme and 25% of the
            // next.
            Color bgFore = Color.Lerp(this.currentTheme.BGFore, this.nextTheme.BGFore, this.bgBlend);
            Color bgRear = Color.Lerp(this.currentTheme.BGRear, this.nextTheme.BGRear, this.bgBlend);
            // The override is tied to menu.WhileShowing and is requested again every frame while a
            // next theme is set.
            SingletonBehaviour<AlphaGame>.Instance.menuBg.RequestOverrideTheme(bgFore, bgRear, this.menu.WhileShowing);
        }
    }

    void OnMatchStarted(AlphaMatch match) {
        this.nextTheme = null; // in case of aborting!
        this.isTransition = false;

        string matchID = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.ID;
        var events = SingletonBehaviour<AlphaGame>.Instance.events;
        bool isBossMatch = events.IsCurrentBoss(matchID);
        if(isBossMatch) {
            this.currentLeague = events.ActiveLeague;
            this.currentTheme = this.themes.FindThemeNamed(this.currentLeague.UITheme);
            this.currentLeagueLabel.text = GetLeagueTitle(this.currentLeague, events.ActiveLeagueIndex);
            // The previous league's title uses index - 1; GetLeagueTitle turns a null PrevLeague
            // into a null label.
            this.prevLeagueLabel.text = GetLeagueTitle(events.PrevLeague, events.ActiveLeagueIndex - 1);
            // Subscribed only for boss matches; OnMatchComplete removes itself on the first
            // completion.
            SingletonBehaviour<AlphaGame>.Instance.MatchCompleted += OnMatchComplete;
        }
    }

    void OnMatchComplete(int score, MatchRewardsCard.Reward reward, MatchRewardTier tier, AlphaMatchDefinition matchDef) {
        // Silver, bronze or other tiers leave isTransition false, so Execute skips the menu.
        this.isTransition = tier == MatchRewardTier.Gold;
        SingletonBehaviour<AlphaGame>.Instance.MatchCompleted -= OnMatchComplete;
    }

    // Update BG color and bosses in UI (following boss will be partially transparent). Pedestal will switch color over.
    void OnShow() {
        SingletonBehaviour<AlphaGame>.Instance.menuBg.RequestOverrideTheme(this.currentTheme.Name, this.menu.WhileShowing);

        var events = SingletonBehaviour<AlphaGame>.Instance.events;
        // Reads ActiveLeague afresh, while currentLeague keeps the value captured at match start;
        // a null league falls back to the default theme and null labels.
        LeagueCard nextLeague = events.ActiveLeague;
        this.nextTheme = (nextLeague != null) ? this.themes.FindThemeNamed(nextLeague.UITheme) : this.themes.GetDefault();
        this.nextLeagueLabel.text = GetLeagueTitle(nextLeague, events.ActiveLeagueIndex);
        this.nextNextLeagueLabel.text = GetLeagueTitle(events.NextLeague, events.ActiveLeagueIndex + 1);
    }

    void OnPedestalReadyForNewBoss() {
        LeagueCard nextLeague = SingletonBehaviour<AlphaGame>.Instance.events.ActiveLeague;
        this.boss = this.AppearBoss(nextLeague);
    }

    AlphaBear AppearBoss(LeagueCard bossLeague) {
        if(bossLeague == null) {
            return null;
        }
        // The boss bear's ID comes from the league's boss event, and its skin is applied after the
        // bear is placed on the pedestal's anchor.
        string bossID = bossLeague.GetBossEvent().BearCoverStar;
        var bossDesc = SingletonBehaviour<AlphaGame>.Instance.bearDB.FindBearDefinitionNamed(bossID);
        this.boss = SingletonBehaviour<AlphaGame>.Instance.boardElements.AppearAlphaBear(0, 0, 2, 2, this.pedestal.BearAnchor, false);
        this.boss.transform.localPosition = Vector3.zero; // reset "dropping" position
        this.boss.transform.localScale = Vector3.one; // boss menu appears to expect normal-size bears - the whole board isn't in this menu after all!
        bossDesc.Skin.Apply(this.boss);
        return this.boss;
    }
    string GetLeagueTitle(LeagueCard league, int leagueIndex) {
        // Example: index 1 gives "2. " followed by the display name; a null league gives a null
        // title.
        return (league == null) ? null : string.Format("{0}. {1}", (leagueIndex + 1), league.DisplayName);
    }
}
