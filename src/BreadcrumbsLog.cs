/*
 * Keeps a running text log of game flow: each crumb is appended as one line and echoed to the
 * Unity console with a "[BC] " prefix, and ToString returns the whole history. The constructor
 * hooks the game's match start, match completion, return-to-menu and menu-mode events; Shutdown
 * detaches them, so it should run before the log is dropped or the handlers keep firing.
 */
using System.Text;
using UnityEngine;

public class BreadcrumbsLog {
	
	StringBuilder breadcrumbs = new StringBuilder();
	
	public BreadcrumbsLog () {		
		SingletonBehaviour<AlphaGame>.Instance.MatchCompleted += OnMatchCompleted;
		SingletonBehaviour<AlphaGame>.Instance.ReturnToMenuRequested += OnMatchQuit;
		AlphaGame.CurrentMenuModeChanged += OnNewMenuMode;
		SingletonBehaviour<AlphaGame>.Instance.StartingMatch += OnNewMatch;
    }
	
	public void DropCrumb(string crumb) {
		breadcrumbs.AppendLine(crumb);
		Debug.Log("[BC] " + crumb);
	}

	public override string ToString () {
		return breadcrumbs.ToString();
	}

	public void Shutdown() {
		AlphaGame.CurrentMenuModeChanged -= OnNewMenuMode;
		// The static menu-mode event is detached unconditionally; the instance events are only
		// touched while HasInstance is true.
		if (SingletonBehaviour<AlphaGame>.HasInstance) {
			SingletonBehaviour<AlphaGame>.Instance.MatchCompleted -= OnMatchCompleted;
			SingletonBehaviour<AlphaGame>.Instance.ReturnToMenuRequested -= OnMatchQuit;
			SingletonBehaviour<AlphaGame>.Instance.StartingMatch -= OnNewMatch;
		}
    }
	
    void OnNewMenuMode( MenuMode oldMode, MenuMode newMode )
    {
		DropCrumb("Move to mode: " + newMode);
    }
	
    void OnMatchQuit()
    {
        // Without a current match there is nothing to report; otherwise the abort is logged only
        // if the match was playing or in its post-match pause.
        if (!SingletonBehaviour<AlphaMatch>.HasInstance) {
			return;
		}

        var wasPlaying = SingletonBehaviour<AlphaMatch>.Instance.CurrentState == AlphaMatch.State.Playing
            || SingletonBehaviour<AlphaMatch>.Instance.IsPostMatchSequencePauseRequested;

        if (wasPlaying)
        {
            DropCrumb("Aborting match");
        }

    }

    void OnNewMatch(AlphaMatchDefinition newMatchDef)
    {
		// A null definition still gets one crumb, tagged with the current menu mode.
		if (newMatchDef == null) {
			DropCrumb("Loading match in " + AlphaGame.CurrentMenuMode);
			return;
		}
		
		DropCrumb("Starting match " + newMatchDef.ID + "...");
		
		if (newMatchDef.SelectedBearNames.Count == 0) {
			DropCrumb("...no bears. maybe all sleeping, or no selections?");
		}
		for (int i = 0; i < newMatchDef.SelectedBearNames.Count; ++i) {
			DropCrumb("...selected " + newMatchDef.SelectedBearNames[i]);
		}
		
    }
	
    void OnMatchCompleted( int score, MatchRewardsCard.Reward reward, MatchRewardTier tier, AlphaMatchDefinition match )
    {
		DropCrumb("Completing match " + match.ID + "...");
		DropCrumb("...Score: " + score + " in tier " + tier);
		if (reward == null) {
			DropCrumb("...no reward :(");
		}
		else {
			DropCrumb("...reward: " + reward);
		}
	}
}
