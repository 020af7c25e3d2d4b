/*
 * Runs the boss taunt menu for a boss event. SetForBoss fills the taunt label from the active
 * league, or "MISSING TAUNT" when the taunt is empty, and loads the skin of the event's cover-star
 * bear. When the menu appears, OnShow overrides the menu background theme, swaps the music for the
 * taunt sound and applies that skin to the notification bear. Hiding restarts music if none is
 * playing and hides the bear. SetForBoss must run before the menu appears, or the skin applied is
 * whatever was loaded last.
 */
using UnityEngine;

using UIText = UnityEngine.UI.Text;

[RequireComponent(typeof(AGenericMenu))]
public class BossTauntScreen : MonoBehaviour
{
    [SerializeField]
    private NotificationBear notificationBear;

    [SerializeField]
    private UIText tauntLabel;

    private SkinAlphaBear nextBossSkin;

    public bool IsShownFor(MatchEventCard ev)
    {
        var inThisBossMatch = SingletonBehaviour<AlphaGame>.Instance.events.IsCurrentBoss(ev);
        return inThisBossMatch;
    }
    
    public AGenericMenu Menu
    {
        get;
        private set;
    }
    
    public void SetForBoss(MatchEventCard ev)
    {
        LeagueCard league = SingletonBehaviour<AlphaGame>.Instance.events.ActiveLeague;
        tauntLabel.text = string.IsNullOrEmpty(league.BossTaunt) ? 
            "MISSING TAUNT" : league.BossTaunt;
        
        BearDefinition coverStar = SingletonBehaviour<AlphaGame>.Instance.bearDB.FindBearDefinitionNamed(ev.BearCoverStar);
    
        string skin = coverStar.SkinName;
        // The skin is loaded from Resources under AlphaBearSkins/ followed by the cover star's
        // skin name.
        nextBossSkin = Resources.Load<SkinAlphaBear>("AlphaBearSkins/" + skin);
    }

    public void OnReadyForBoss()
    {
        notificationBear.ShowBear(false);
    }

    public void OnBossFullyShown()
    {
        SingletonBehaviour<SoundManager>.Instance.PlayMusic();
    }

    private void Awake()
    {
        Menu = GetComponent<AGenericMenu>();
        Menu.Appeared += OnShow;
        Menu.Hiding += OnHiding;

        // Starts inactive once the menu events are wired.
        gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        Menu.Appeared -= OnShow;
        Menu.Hiding -= OnHiding;
    }

    private void OnShow()
    {
        SingletonBehaviour<AlphaGame>.Instance.menuBg.RequestOverrideTheme("boss taunt", Menu.WhileShowing);

        SingletonBehaviour<SoundManager>.Instance.StopMusic(null);
        SingletonBehaviour<SoundManager>.Instance.BossTaunt.Play();

        // The skin loaded by SetForBoss serves every showing for that event, also after the bear
        // selection steps back to this screen.
        notificationBear.ApplySkin(nextBossSkin);
    }

    private void OnHiding()
    {
        // Music restarts only when none is already playing.
        if(!SingletonBehaviour<SoundManager>.Instance.IsPlayingMusic)
        {
            SingletonBehaviour<SoundManager>.Instance.PlayMusic();
        }

        notificationBear.HideBear(false);
    }
}
