/*
 * Boot-screen controller that waits for a connectivity ping. It loads scene 1 additively once
 * online, or in offline mode when that is allowed, and otherwise shows an error with the status
 * code. After loading it waits for any sign-in still in progress, lowers the curtain and destroys
 * itself.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;


public class LoadingController : MonoBehaviour {



	public InternetConnectionMonitor internet;
	public SignInToSocialOnBoot social;

	public GameObject noInternet;
	public Text errorLabel;

	void Awake() {
		this.noInternet.SetActive(false);
        if (AlphaGame.CurrentMenuMode == MenuMode.Offline) {
            // An offline mode set earlier is reset to None, so the ping result decides the mode
            // again.
            AlphaGame.RequestNewMenuMode(MenuMode.None);
        }
	}

	void Start () {
		this.internet.AssumeOffline();
		this.internet.PingDone += PingDone;
		this.internet.GoneOnline += GoneOnline;
	}


	void PingDone() {

		// A ping that finds a connection does nothing here; loading starts only from GoneOnline or
		// from the offline branch.
		if (!this.internet.IsConnected) {
			if (this.internet.IsOfflineModeAllowed) {
				AlphaGame.RequestNewMenuMode(MenuMode.Offline);
				// Handlers are removed before loading, so a later ping or GoneOnline cannot start
				// a second Load.
				this.RemoveDelegates();
				this.StartCoroutine(this.Load());
			}
			else {
				this.noInternet.SetActive(true);
				this.errorLabel.text = "Please connect to the internet\nError code: " + (int)this.internet.CurrentConnectionStatus;
			}
		}
	}

	void RemoveDelegates() {
		this.internet.GoneOnline -= GoneOnline;
		this.internet.PingDone -= PingDone;
	}


	void GoneOnline() {
		this.RemoveDelegates();
		this.noInternet.SetActive(false);
		this.StartCoroutine(this.Load());
	}

	void OnDestroy() {
		this.RemoveDelegates();
	}

	IEnumerator Load() {
		Application.backgroundLoadingPriority = ThreadPriority.High;
		var async = UnityVersionHelpers.LoadLevelAdditiveAsync(1);
		yield return async;

        if (AlphaGame.CurrentMenuMode != MenuMode.Offline) {
            this.errorLabel.text = "Completing sign in...";
            // Reuses the error panel to show the sign-in message only while authentication is
            // still running.
            this.noInternet.SetActive(this.social.IsAuthenticationInProgress);
            while (this.social.IsAuthenticationInProgress) {
                yield return null;
            }
        }

		this.noInternet.SetActive(false);

		var fadeOut = new CancellationToken();
		var curtainDropper = SingletonBehaviour<AlphaGame>.Instance.LowerCurtain(Curtain.Drop.Fade, cancelToken: fadeOut, destructive: true);
		yield return this.StartCoroutine(curtainDropper);
		// The token is cancelled only after the curtain coroutine finishes, just before this
		// loader destroys itself.
		fadeOut.Cancel();

		Destroy(this.gameObject);
	}




}
