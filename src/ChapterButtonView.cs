/*
 * Shows one chapter in the chapter menu: its title, bear counts and boss cover bear, which is
 * silhouetted while the chapter is locked. Taps open the chapter or show a blocker popup.
 * SetChapterIndex fills the content and stores the boss skin. EnsureBearSkinned applies that skin
 * then and again on each OnEnable, creating the bear lazily through GetBear. Start instantiates
 * the podium whose animation mediator plays the click, and OnHiding releases the bear.
 */
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;

internal class ChapterButtonView : MonoBehaviour
{
    [SerializeField]
    private LayoutElement topFiller;

    [SerializeField]
    private Text titleLabel;

    [SerializeField]
    private Text bearCountLabel;

    [SerializeField]
    private ChapterSubmenuController menuController;

    [SerializeField]
    private Button tapper;

    [SerializeField]
    private Transform bearAnchor;

    [SerializeField]
    private GameObject chapterPodiumPrefab;

    [SerializeField]
    private Transform chapterAnchor;

    private int currentChapterIndex;

    private SkinAlphaBear currentBearSkin;

    private AlphaBear currentBear;

    private bool isUnlocked;
    private MenuModeButtonAnimMediator buttonAnims;

    public void SetChapterIndex(int chIndex, BearLeagueCounter.Count bearCounts)
    {
        MatchEventsView events = SingletonBehaviour<AlphaGame>.Instance.events;
        // A chapter is unlocked when its index is at or below the highest unlocked league index.
        isUnlocked = events.MaxUnlockedLeagueIndex >= chIndex;

        LeagueCard card = events.GetLeagueAtIndex(chIndex);
        // The last chapter's name is shown even while locked; other locked chapters show "???".
        var showName = isUnlocked || chIndex==events.MaxLeagueCount-1;

        string leagueName = showName ? card.DisplayName.ToUpper() : "???";

        titleLabel.text = string.Format("CHAPTER {0}\n{1}", chIndex + 1, leagueName);
        if (isUnlocked)
        {
            bearCountLabel.text = string.Format("{0}/{1}", bearCounts.UnlockedCount, bearCounts.TotalCount);
        }
        else
        {
            // Locked chapters hide the total, for example "4/??".
            bearCountLabel.text = string.Format("{0}/??", bearCounts.UnlockedCount);
        }

        // Odd indices (Chapter 2, 4, …) get a flexible top filler, pushing them down to alternate
        // alignment.
        IsTopAligned = (chIndex % 2) == 1;
        currentChapterIndex = chIndex;

        base.gameObject.name = "Button Chapter " + (chIndex + 1);
        var bearName = card.GetBossEvent().BearCoverStar;
        currentBearSkin = SingletonBehaviour<AlphaGame>.Instance.bearDB.FindBearDefinitionNamed(bearName).Skin;
        this.EnsureBearSkinned();
    }
        
    public void OnChapterTap() {
        // In demo builds any unlocked chapter after the first triggers the upsell instead of
        // opening.
        if (VeldeNia.Common.PlatformSpecifics.IsDemo() && this.isUnlocked && this.currentChapterIndex > 0) {
            SingletonBehaviour<AlphaGame>.Instance.upselling.Upsell(null);
            return;
        }
        if (isUnlocked)
        {
            menuController.TransitionToChapter(currentChapterIndex);
            this.buttonAnims.Click();
        }
        else
        {
            // For index 2 this reads "To play Chapter 3, you must unlock and defeat Chapter 2's
            // Boss!".
            string contents = string.Format("To play Chapter {0}, you must unlock and defeat Chapter {1}'s Boss!", (currentChapterIndex + 1), currentChapterIndex);
            new PopUpDialogRequest("league limit", contents, PopUpPriority.Info).WithNoLabel("CLOSE", PopUpIcon.Cross).WithCallback(OnCloseBlockerPopup).WithModifiers( PopUpDialog.Modifiers.ShowBear).Commit();
        }
    }

    public void OnHiding()
    {
        DisappearBear();
    }

    private void Start()
    {
        var podiumGo = UnityEngine.Object.Instantiate<GameObject>(this.chapterPodiumPrefab);
        // Passing false keeps local values, and position and scale are then reset to sit exactly
        // on the anchor.
        podiumGo.transform.SetParent(this.chapterAnchor,false);
        podiumGo.transform.localPosition=Vector3.zero;
        podiumGo.transform.localScale=Vector3.one;
        this.buttonAnims = podiumGo.GetComponent<MenuModeButtonAnimMediator>();
    }

    private bool IsTopAligned
    {
        set
        {
            topFiller.flexibleHeight = (value ? 1 : 0);
        }
    }

    private void OnEnable()
    {
        this.EnsureBearSkinned();
    }

    private void EnsureBearSkinned()
    {
        // The skin stays null until SetChapterIndex runs, so an earlier OnEnable does nothing.
        if (this.currentBearSkin != null) {
            var bear = this.GetBear();
            this.currentBearSkin.Apply(bear);
            bear.SetSilhouette(!this.isUnlocked);
        }
    }

    private AlphaBear GetBear()
    {
        // The Unity null check also catches a bear that was destroyed, in which case a new one is
        // created at the anchor.
        if ((Object)this.currentBear == (Object)null)
        {
            this.currentBear = SingletonBehaviour<AlphaGame>.Instance.boardElements.AppearAlphaBear(0, 500, 2, 2, this.bearAnchor, false);
            this.currentBear.transform.localPosition=Vector3.zero;
            this.currentBear.transform.localScale=Vector3.one;
        }

        return this.currentBear;
    }

    private void OnApplicationQuit()
    {
        // Drops the reference at quit without calling ForceDisappear.
        this.currentBear = null;
    }

    private void OnDisable()
    {
    }

    private void DisappearBear()
    {
        // The game is asked to remove the bear only while its instance exists; the reference is
        // cleared either way.
        if (this.currentBear != null && SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.boardElements.ForceDisappear(this.currentBear.gameObject);
        }

        this.currentBear = null;
    }
    
    private void OnCloseBlockerPopup(bool success) {
    }
}
