/*
 * Singleton that holds the game's sound effects, plays one-shots through a shared AudioSource and
 * fades menu music in and out. Awake ties music to AlphaGame's menu and match events, and ties the
 * purchase sound to IAP success. Muting is ref-counted: any caller can hold the listener silent
 * with a token through MuteAllUntil. The player's own mute setting is one such token,
 * internalMute, and is saved through MetaGameService.
 */
using Holoville.HOTween;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SoundManager : SingletonBehaviour<SoundManager> {
    [System.Serializable]
    public class AlphaAudio {
        public AudioClip Clip;
        public List<AudioClip> RandomClips;
        private int nextClipIndex = 0;

        public float Volume = 1f;
        public void Play() {
            var toPlay = Clip;
            // Without a Clip, RandomClips must be non-empty. Clips play in order and wrap: with 3
            // clips the indices run 0, 1, 2, 0.
            if (toPlay == null) {
                toPlay = RandomClips[nextClipIndex];
                nextClipIndex = (nextClipIndex + 1) % RandomClips.Count;
            }
            Instance.Source.PlayOneShot(toPlay, Volume);
        }
    }

    public AudioSource Source;
    public AudioSource musicPlayer;

    public AlphaAudio TapOnAButton;
    public AlphaAudio TapALetter;
    public AlphaAudio UntapALetter;
    public AlphaAudio BearAppearingAfterEggBreaking;
    public AlphaAudio CoinsAppearingAfterEggBreaking;
    public AlphaAudio SelectABearPowerup;
    public AlphaAudio DeselectABearPowerup;
    public AlphaAudio TapABearForInfo;
    public AlphaAudio PurchaseComplete;
    public AlphaAudio TimerCountingDownAtTheEndOfTheMatch;
    public AlphaAudio EggBreaking;
    public AlphaAudio SubmitAWord;
    public AlphaAudio ClearAWord;
    public AlphaAudio RockAppears;

    public AlphaAudio PointsCountingUpInGame;
    public AlphaAudio BearFormsOrExpands;
    public AlphaAudio CelebrationAtTheEndOfTheGame;
    public AlphaAudio EggAwarded;
    public AlphaAudio BearWakesUp;


    public AlphaAudio TimerStart;
    public AlphaAudio GameStart;
    public AlphaAudio ProgressBarCountingUpAndSlowingDown;
    public AlphaAudio ProgressBarCountingUpAndSlowingDownLowScore;

    public AlphaAudio BoardComplete;


    public AlphaAudio BearScratch;
    public AlphaAudio BearSing;
    public AlphaAudio BearGrowl;
    public AlphaAudio BearHop;
    public AlphaAudio BearQuiry;
    public AlphaAudio BearWakes;
    public AlphaAudio Polaroid;
    public AlphaAudio RewardTease;
    public AlphaAudio BossTaunt;
    public AlphaAudio LeagueTransitionSubmerge;
    public AlphaAudio LeagueTransitionEmerge;
    public AlphaAudio LegendaryBearRising;
    public AlphaAudio FrozenTileTouched;

    /// <summary>
    /// The inspector volume is captured here before Awake zeroes the player. PlayMusic fades back
    /// up to this value.
    /// </summary>
    float musicMaxVol;
    private bool isPlayingMusic;

    /// <summary>
    /// Cancelled in Start, so a cancelled state means the player's mute is not currently held.
    /// </summary>
    private CancellationToken internalMute = new CancellationToken();
    private RefCounter globalMute = new RefCounter();

    public bool IsPlayingMusic {
        get { return isPlayingMusic; }
        set { isPlayingMusic = value; }
    }

    protected override void Awake() {
        base.Awake();
        musicMaxVol = musicPlayer.volume;

        musicPlayer.volume = 0;
        SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.PurchaseSuccessful += OnPurchase;
        SingletonBehaviour<AlphaGame>.Instance.ReturnedToMenu += PlayMusic;
        SingletonBehaviour<AlphaGame>.Instance.BootingToMenu += PlayMusic;
        SingletonBehaviour<AlphaGame>.Instance.StartingMatch += StopMusic;

        // The listener volume is restored only by this handler, when the ref counter releases its
        // service.
        globalMute.ServiceReleased += () => AudioListener.volume = 1f;
    }

    void Start() {
        internalMute.Cancel();
        // Restores the saved mute preference at launch. The Cancel above lets Mute register the
        // token.
        if (MetaGameService.Instance.GetMuted()) {
            Mute();
        }
    }

    protected override void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            if (SingletonBehaviour<AlphaGame>.Instance.IAP_Managing != null) {
                SingletonBehaviour<AlphaGame>.Instance.IAP_Managing.PurchaseSuccessful -= OnPurchase;
            }
            SingletonBehaviour<AlphaGame>.Instance.ReturnedToMenu -= PlayMusic;
            SingletonBehaviour<AlphaGame>.Instance.BootingToMenu -= PlayMusic;
            SingletonBehaviour<AlphaGame>.Instance.StartingMatch -= StopMusic;
        }
        base.OnDestroy();
    }

    public void MuteAllUntil(CancellationToken muteToken) {
        globalMute.RequestService(muteToken);
        AudioListener.volume = 0f;
    }

    /// <summary>
    /// Mute registers the internal token only if it is not already held, so repeated calls do not
    /// stack requests. The preference is saved either way.
    /// </summary>
    public void Mute() {
        if (internalMute.IsCancelled) {
            internalMute.Reset();
            MuteAllUntil(internalMute);
        }
        MetaGameService.Instance.SetMuted(true);
    }

    /// <summary>
    /// Cancelling the internal token drops the player's hold. Audio stays silent while other
    /// MuteAllUntil tokens remain.
    /// </summary>
    public void UnMute() {
        MetaGameService.Instance.SetMuted(false);
        internalMute.EnsureCancelled();
    }

    /// <summary>
    /// The current source fades to zero over 0.5 s after a 0.2 s delay and is then destroyed. A new
    /// source replaces it at once, so sounds played afterwards are not caught by the fade.
    /// </summary>
    public void KillSounds() {
        var oldSource = Source;
        HOTween.To(oldSource, 0.5f, new TweenParms().Prop("volume", 0).Ease(EaseType.Linear).OnComplete(() => Destroy(oldSource)).Delay(0.2f));

        Source = gameObject.AddComponent<AudioSource>();
    }

    private void OnPurchase(string purchaseID, string transactionID, bool isRestoring) {
        PurchaseComplete.Play();
    }

    /// <summary>
    /// The optional parameter matches the StartingMatch event signature. The player stops only
    /// after a 0.1 s fade to zero.
    /// </summary>
    public void StopMusic(AlphaMatchDefinition matchDef = null) {
        IsPlayingMusic = false;
        HOTween.To(musicPlayer, 0.1f, new TweenParms().Prop("volume", 0).OnComplete(musicPlayer.Stop));
    }

    /// <summary>
    /// Playback starts silent, then after 0.5 s fades over 1 s to the volume captured in Awake.
    /// </summary>
    public void PlayMusic() {
        IsPlayingMusic = true;
        musicPlayer.Play();
        HOTween.To(musicPlayer, 1.0f, new TweenParms().Prop("volume", musicMaxVol).Delay(0.5f));
    }
}
