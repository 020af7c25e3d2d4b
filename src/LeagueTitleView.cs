/*
 * Rewrites the chapter and name labels on every league change, showing a fixed offline message in
 * offline mode and otherwise a one-based chapter number with the league name in upper case.
 */
using UnityEngine;
using UnityEngine.UI;

class LeagueTitleView : MonoBehaviour {

    [SerializeField] Text chapterLabel;
    [SerializeField] Text nameLabel;

    void Start () {
        SingletonBehaviour<AlphaGame>.Instance.events.LeagueChanged += this.OnLeagueChanged;
    }
    void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.events.LeagueChanged -= this.OnLeagueChanged;
        }
    }

    void OnLeagueChanged(int leagueIndex, LeagueCard leagueInstance) {
        if (AlphaGame.CurrentMenuMode == MenuMode.Offline) {
            this.chapterLabel.text = "Offline mode";
            this.nameLabel.text = "Connect to the Internet to access the full game";
        }
        else {
            // League index 0 shows as CHAPTER 1.
            this.chapterLabel.text = "CHAPTER " + (leagueIndex + 1);
            this.nameLabel.text = leagueInstance.DisplayName.ToUpper();
        }
    }

}
