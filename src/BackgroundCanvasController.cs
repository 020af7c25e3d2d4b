/*
 * Switches between a match background image and a menu background, and tints the menu's two
 * background layers from league themes. Match start shows the match image and returning to the
 * menu shows the menu. League changes during a match are deferred by a flag and applied on return.
 * Callers can override the image or theme while a cancellation token lives, and cancelling
 * restores the earlier state.
 */
using UnityEngine;
using UnityEngine.UI;

public class BackgroundCanvasController : MonoBehaviour {

	[SerializeField] private Image matchBG;
	[SerializeField] private GameObject menuBG;
    [SerializeField] private Image menuBackgroundFront;
    [SerializeField] private Image menuBackgroundBack;
    [SerializeField] private LeagueThemes themes;
    /// <summary>
    /// The match sprite captured in Awake, put back when an image override is cancelled.
    /// </summary>
    private Sprite backupMatchBG;

	private bool isPostMatchThemeQueued;
	/// <summary>
	/// White marks the pedestal colour as not yet computed; ApplyThemeForLeague resets it to white
	/// so the next read recomputes it.
	/// </summary>
	private Color cachedPedestalTheme = Color.white;

    #region externally exposed

    public void RequestMenuBG ()
	{
		SetIsMatchBGVisible(false);	
	}

	public void RequestOverrideBG (Sprite overrideImage, CancellationToken request)
	{
		matchBG.sprite = overrideImage;
		// Visibility is recorded before it is forced on, so cancelling returns to whichever
		// background was showing.
		var isMatchBGCurrentlyVisible = matchBG.gameObject.activeSelf;
		SetIsMatchBGVisible(true);

		request.OnCancel += delegate {
			matchBG.sprite = backupMatchBG;
			SetIsMatchBGVisible(isMatchBGCurrentlyVisible);
		};
	}

    public void RequestOverrideTheme(string themeName, CancellationToken request)
    {
        var theme = themes.FindThemeNamed(themeName);
        ApplyTheme(theme);
        SetIsMatchBGVisible(false);
        // On cancel the current league's theme is reapplied, or deferred if a match is running.
        request.OnCancel += RestoreLeagueTheme;
    }

    public void RequestOverrideTheme(Color frontCol, Color rearCol, CancellationToken request)
    {
        ApplyTheme(frontCol, rearCol);
        SetIsMatchBGVisible(false);
        // Removing first keeps the handler attached only once even when the same token is passed
        // again.
        request.OnCancel -= RestoreLeagueTheme;
        request.OnCancel += RestoreLeagueTheme;
    }

	public Color PedestalShadowColor
	{
		get {
			// Returns the cached value; a theme whose pedestal colour is white is recomputed on
			// every read.
			if (cachedPedestalTheme != Color.white) {
                return cachedPedestalTheme;
            }

			var activeLeague = SingletonBehaviour<AlphaGame>.Instance.events.ActiveLeague;

			// Without an active league the default theme supplies the colour.
			if (activeLeague == null) {
				cachedPedestalTheme = themes.GetDefault().Pedestal;
			} else {
				cachedPedestalTheme = themes.FindThemeNamed(activeLeague.UITheme).Pedestal;
			}

			return cachedPedestalTheme;
		}
	}

    #endregion

    #region internalish

	private void Awake ()
	{
		// Captured before any override can replace the sprite.
		backupMatchBG = matchBG.sprite;
		ApplyTheme(themes.GetDefault());
		SetIsMatchBGVisible(false);
		SingletonBehaviour<AlphaGame>.Instance.ReturningToMenu += OnReturningToMenu;
		SingletonBehaviour<AlphaGame>.Instance.StartingMatch += OnStartingMatch;
		SingletonBehaviour<AlphaGame>.Instance.events.LeagueChanged += OnLeagueChanged;
	}

	private void OnDestroy ()
	{
		if (SingletonBehaviour<AlphaGame>.HasInstance) {
			SingletonBehaviour<AlphaGame>.Instance.ReturningToMenu -= OnReturningToMenu;
			SingletonBehaviour<AlphaGame>.Instance.StartingMatch -= OnStartingMatch;
			SingletonBehaviour<AlphaGame>.Instance.events.LeagueChanged -= OnLeagueChanged;
		}
	}

	private void OnStartingMatch (AlphaMatchDefinition matchDef)
	{
		SetIsMatchBGVisible(true);
	}

	private void OnReturningToMenu ()
	{
		// Applies a league change that was deferred while the match ran.
		if (isPostMatchThemeQueued) {
			// we deferred league changing until we returned to the menu (assumption)
			var activeLeague = SingletonBehaviour<AlphaGame>.Instance.events.ActiveLeague;
			ApplyThemeForLeague(activeLeague);
			isPostMatchThemeQueued = true; // avoid sync issue
		}

		SetIsMatchBGVisible(false);
	}

	private void SetIsMatchBGVisible (bool isMatchBGVisible)
	{
		// Exactly one of the two backgrounds is active at any time.
		matchBG.gameObject.SetActive(isMatchBGVisible);
		menuBG.SetActive(!isMatchBGVisible);
	}

	private void RestoreLeagueTheme ()
	{
		var matchEvents = SingletonBehaviour<AlphaGame>.Instance.events;
		OnLeagueChanged(matchEvents.ActiveLeagueIndex, matchEvents.ActiveLeague);
	}

	private void OnLeagueChanged (int leagueIndex, LeagueCard leagueInstance)
	{
		// An existing AlphaMatch instance is taken to mean a match is running, so the theme waits
		// for the return to the menu.
		var isMatchInProgress = SingletonBehaviour<AlphaMatch>.HasInstance;

		if (isMatchInProgress) { 
			// defer theme change for post-match animation, to remind the player they just beat the boss
			isPostMatchThemeQueued = true; // see IsMatchInProgress above, it's just better business to respect this async flag
			return;
		}
			
		ApplyThemeForLeague(leagueInstance);
	}
		
	private void ApplyThemeForLeague (LeagueCard leagueInstance)
	{
		cachedPedestalTheme = Color.white;

		if (leagueInstance == null) {
			ApplyTheme(themes.GetDefault());
		} else {
			var theme = themes.FindThemeNamed(leagueInstance.UITheme);
			ApplyTheme(theme);
		}
	}

	private void ApplyTheme (LeagueThemes.Theme themeToApply)
	{
        ApplyTheme(themeToApply.BGFore, themeToApply.BGRear);
	}

    private void ApplyTheme(Color foreCol, Color rearCol)
    {
        menuBackgroundBack.color = rearCol;
        menuBackgroundFront.color = foreCol;
    }

    #endregion
}
