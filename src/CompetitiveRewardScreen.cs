/*
 * Shows the end-of-match reward screen with one bear, or two in a challenge response, and then a
 * polaroid whose speech bubbles hold a random madlib built from the words played in the match.
 * InitPresentation resets the phrase pool and prepares the score bubble. StartPresentation builds
 * the bears and hooks StartPolaroid to the details animation. StartPolaroid makes the polaroid
 * appear with OnSelfieSnap as its callback. OnSelfieSnap picks a phrase, fills the bubbles and
 * sends it to the server. Share and RegenerateMadlib are button entry points that reuse lastMadlib
 * and the remaining phrase pool.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using VeldeNia;

// NOTE: If this becomes a more generic RewardScreen this logic could become its own component,
// or perhaps simply turn off this logic for matches with no challenge involved.
public class CompetitiveRewardScreen : RewardScreen
{
	/// <summary>
	/// Parents for the challenger's bear and speech bubble; the responder pair below is used only
	/// in competitive response matches.
	/// </summary>
	[SerializeField] Transform challengerBearAnchor;
	[SerializeField] Transform challengerSpeechAnchor;
	
	[SerializeField] Transform responderBearAnchor;
	[SerializeField] Transform responderSpeechAnchor;
	
	// Meh, should come from wider context.
	[SerializeField] string madlibWordHighlightColor;
	
	// Here for now.
	[SerializeField] GameObject regenMadlibButton;
	[SerializeField] GameObject continueButton;
	
	[SerializeField] RewardDetailsAnimationMediator detailsAnimMediator;
	[SerializeField] SkinAlphaBear defaultSkin;
    
    [SerializeField] Text nextButtonLabel;
	
	MadLib madlib;
	/// <summary>
	/// Phrases not yet shown for this presentation: set to null in InitPresentation, shrunk by one
	/// per pick, and rebuilt only once it is empty.
	/// </summary>
	IList<MadLib.StartPhrase> validPhrases;
	/// <summary>
	/// Most recent pick, read by Share and by the server updates after the snap.
	/// </summary>
	MadlibResult lastMadlib;
	AlphaClient client = new AlphaClient();
	
	/// <summary>
	/// Skin of the local player's bear, set in StartPresentation and sent with every madlib update.
	/// </summary>
	string ourSkinName;
	/// <summary>
	/// Non-null while UpdateChallengerMadlib waits for a challenge ID, so later snaps do not start
	/// a second waiting coroutine.
	/// </summary>
	IEnumerator challengerUpdater;
	
	struct MadlibResult
	{
		public string Template;
		public string CompletedPhrase;
		public string Class;
	}
    
    public CompetitiveRewardScreen()
    {
    }
    
    public override void InitPresentation(MatchRewardTier rewardTier, MatchRewardsCard.Reward reward)
    {
		base.InitPresentation(rewardTier, reward);
		
        // Forces RandomPhraseDontRepeat to rebuild the pool from this match's words.
        validPhrases = null;
		
		detailsAnimMediator.IsDetailsShown = true;
		detailsAnimMediator.ShowControls = true;
		detailsAnimMediator.IsShowingHoney = false;
		
		string speechBubbleContent = string.Format("I scored {0:n0}pts", SingletonBehaviour<AlphaMatch>.Instance.CurrentScore);
		Polaroid.PrepForAppear(speechBubbleContent);
		
	    if( nextButtonLabel != null )
	    {
	        // A None tier earns nothing, so the button only leads back to the menu.
	        nextButtonLabel.text = (rewardTier == MatchRewardTier.None) ? "Return To Menu" : "Claim Reward";
	    }
	}
	
	public override void StartPresentation()
	{
		SkinAlphaBear challengerSkin = FindChallengerSkin();
		AlphaBear challengerBear = CreateBear(challengerBearAnchor, "challenger bear", challengerSkin);
		
		if(SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.IsCompetitiveResponseMatch)
		{
			SkinAlphaBear responderSkin = FindResponderSkin();
			AlphaBear responderBear = CreateBear(responderBearAnchor, "responder bear", responderSkin);
			// In a response match the local player is the responder.
			ourSkinName = responderSkin.name;
			
			// Gold for the responder means the responder won, so exactly one of the two bears is
			// flagged as winning.
			bool isResponderWinner = (RewardTier == MatchRewardTier.Gold);
			responderBear.GetComponent<BearAnimationMediator>().IsWinningChallenge = isResponderWinner;
			challengerBear.GetComponent<BearAnimationMediator>().IsWinningChallenge = !isResponderWinner;
        }
		else
		{
			ourSkinName = challengerSkin.name;
			// Without a response there is only the challenger's bear, and it is always shown as
			// winning.
			challengerBear.GetComponent<BearAnimationMediator>().IsWinningChallenge = true;
		}
		
		// Removing before adding keeps a single subscription if StartPresentation runs again, so
		// StartPolaroid fires once per DetailsShown.
		detailsAnimMediator.DetailsShown -= StartPolaroid;
		detailsAnimMediator.DetailsShown += StartPolaroid;
		// Stays hidden until OnSelfieSnap has produced a madlib.
		continueButton.SetActive(false);
		
		SingletonBehaviour<SoundManager>.Instance.BearAppearingAfterEggBreaking.Play();
		SingletonBehaviour<SoundManager>.Instance.EggBreaking.Play();
		
		// Announce will call back into StartPolaroid when done.
		detailsAnimMediator.Announce();
		
		// The nickname prompt only appears when none is set and a connection is available.
		if(!MetaGameService.Instance.HasNickname && SingletonBehaviour<AlphaGame>.Instance.internet.IsConnected)
		{
			SingletonBehaviour<AlphaGame>.Instance.nicknameInput.Show();
		}
	}
	
	// UI Button API.
	public void RegenerateMadlib()
	{
		// StartPolaroid shows the polaroid again, and its OnSelfieSnap callback draws another
		// phrase from the pool that remains.
		SingletonBehaviour<AlphaMatch>.Instance.TriggerRegeneratedMadlib();
		StartPolaroid();
	}
	
	// UI Button API.
	public void Share()
	{
		AlphaMatch alphaMatch = SingletonBehaviour<AlphaMatch>.Instance;
		ShareDialog sharingDialog = SingletonBehaviour<AlphaGame>.Instance.sharingDialog;
		if (alphaMatch.CurrentMatchMode == MenuMode.Competitive)
		{
			if(alphaMatch.MatchDefinition.IsCompetitiveResponseMatch)
			{
				CompetitiveParameters competitiveParams = alphaMatch.MatchDefinition.CompetitiveParams;
				// A Gold tier for the responder means the challenger lost.
				bool isChallengerWinner = (RewardTier != MatchRewardTier.Gold);
				
				// From here, we have regen'd madlib, correct responder name, and won status
				// -> share complete result.
				string challengerName = string.IsNullOrEmpty(competitiveParams.ChallengerNickname) ? "A Challenger" : competitiveParams.ChallengerNickname;
				sharingDialog.AskForCompleteChallengeShare(
							  	challengerName,
						  		MetaGameService.Instance.Nickname,
						  		isChallengerWinner,
						  		Polaroid.PolaroidTexture);
			}
			else
			{
				// From here, we have regen'd madlib and correct challenge id
				// -> share challenge link.
				sharingDialog.AskForChallengeShare(
				                     	alphaMatch.NewCompetitiveChallengeID,
					                   	alphaMatch.CurrentScore,
					                    FindSkinBearIDFromBearPowers(),
					                    lastMadlib.CompletedPhrase,
					                    lastMadlib.Template,
					                    Polaroid.PolaroidTexture,
					                    UpdateChallengeLink);
			}
		}
		else
		{
			// Outside competitive mode only the polaroid is shared.
			sharingDialog.AskForPolaroidShare(FindSkinBearIDFromBearPowers(), lastMadlib.CompletedPhrase, lastMadlib.Template, Polaroid.PolaroidTexture);
		}
	}
	
	void Awake()
	{
		// Hidden until the first madlib exists.
		regenMadlibButton.SetActive(false);
	}
	
	void StartPolaroid()
	{
		detailsAnimMediator.ShowControls = true;
		MadlibsCanvas madlibCanvas = Polaroid.PolaroidUICanvas;
		madlibCanvas.SetSpeechBubble(madlibCanvas.VerticalSpeechBubble);
		// The first bubble always belongs to the challenger; a second bubble is added for the
		// responder only in response matches.
		madlibCanvas.VerticalSpeechBubble.SetAnchoredTo(challengerSpeechAnchor);
		if (SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.IsCompetitiveResponseMatch)
		{
			madlibCanvas.EnsureSecondSpeechBubble().SetAnchoredTo(responderSpeechAnchor);
		}
		Polaroid.Appear(OnSelfieSnap);
	}
	
	/// <summary>
	///  If the first phrase (challenger prompt) has already been created look for a matching middle phrase (responder prompt)
	///  If the first phrase has not been created pick any phrase to act as the middle phrase
	///  
	///  If that match does not contain all of our words, throw it out and pick another middle phrase.
	/// </summary>
	/// <param name="wordList">List of unscoped words to insert into the resulting phrase.</param>
	/// <param name="wordPrefix">Literal to use to decorate the played words when inserted into the phrase.</param>
	/// <param name="wordSuffix">Literal to use to decorate the played words when inserted into the phrase.</param>
	/// <returns>A completed madlib.</returns>
	MadlibResult RandomPhraseDontRepeat(IList<string> wordList, string wordPrefix, string wordSuffix)
	{
		// The word lists and phrases are loaded once and reused for later regenerations.
		if (madlib == null)
		{
			// Loads the word lists and phrases on first use.
			madlib = new MadLib(loadResources: true);
		}
		
		// Groups the played words by part of speech so phrase slots can be matched and filled.
		IDictionary<MadLib.PartsOfSpeech, IList<string>> wordTypeMap = madlib.SplitWordsByType(wordList);
		
		// Rebuilding only when the pool is null or empty makes each valid phrase appear once
		// before any phrase repeats.
		if(validPhrases == null || validPhrases.Count == 0)
		{
			CompetitiveParameters competitiveParams = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.CompetitiveParams;
			if (competitiveParams != null)
			{
				// Without competitive params or a madlib class this is a first phrase; with a
				// class it must be a response from that class.
				if (string.IsNullOrEmpty(competitiveParams.MadlibClass))
				{
					validPhrases = madlib.ValidStartPhrasesForTheseWords(wordTypeMap);
				}
				else
				{
					validPhrases = madlib.ValidResponsePhrasesForTheseWords(wordTypeMap, competitiveParams.MadlibClass);
				}
			}
			else
			{
				validPhrases = madlib.ValidStartPhrasesForTheseWords(wordTypeMap);
			}
		}
		if (validPhrases.Count > 0)
		{
			// The int overload excludes the upper bound, so with 5 phrases the index is 0 to 4.
			int index = UnityEngine.Random.Range(0, validPhrases.Count);
			string template, completed;
			MadlibResult result;
			{
				var startPhrase = validPhrases[index];
				template = startPhrase.Phrase;
				completed = madlib.FillPhrase(template, wordTypeMap, fillerLeft: wordPrefix, fillerRight: wordSuffix);	
				result = new MadlibResult 
				{
					Template = template,
					CompletedPhrase = completed,
					Class = validPhrases[index].ClassName
				};
			}
			// Dropping the used phrase keeps it out of later picks until the pool is rebuilt.
			validPhrases.RemoveAt(index);
			return result;
		}
		else
		{
			// No phrase fits the words, so the bubbles get empty text and Class stays null.
			return new MadlibResult{Template = string.Empty, CompletedPhrase = string.Empty};
		}
	}
	
	void OnSelfieSnap()
	{
		IList<string> words = SingletonBehaviour<AlphaMatch>.Instance.AllSubmittedWords;
		
		// Each played word is wrapped in Unity rich-text color tags; a color of red gives
		// <color=red>word</color>.
		string decoratorBegin = string.Format("<color={0}>", this.madlibWordHighlightColor);
		string decoratorEnd = "</color>";
		
		lastMadlib = RandomPhraseDontRepeat(words, decoratorBegin, decoratorEnd);
		
		CompetitiveParameters competitiveParams = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.CompetitiveParams;
		// Null params means the local player is starting a challenge, so its phrase comes first.
		bool isFirstPhrase = (competitiveParams == null);
		
		MadlibsCanvas madlibCanvas = Polaroid.PolaroidUICanvas;
		
        // In a response, the first bubble repeats the challenger's stored madlib and our phrase
        // goes in the second bubble.
        madlibCanvas.VerticalSpeechBubble.Content = isFirstPhrase ? lastMadlib.CompletedPhrase : competitiveParams.ChallengerMadlib;
        if(!isFirstPhrase)
        {
        	var bubble = madlibCanvas.EnsureSecondSpeechBubble();
        	bubble.Content = lastMadlib.CompletedPhrase;
        }
		
		regenMadlibButton.SetActive(true);
		
		continueButton.SetActive(true);
		
		// A response sends its phrase at once for the existing challenge ID; a new challenge must
		// first wait for its ID.
		if(SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.IsCompetitiveResponseMatch)
		{
			string challengeID = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.CompetitiveParams.ChallengeID;
			IEnumerator request = client.UpdateCompetitiveResponse(challengeID, lastMadlib.CompletedPhrase, ourSkinName);
			SingletonBehaviour<AlphaGame>.Instance.StartCoroutine(request);
        }
		else if (challengerUpdater == null)
		{
			challengerUpdater = UpdateChallengerMadlib();
			SingletonBehaviour<AlphaGame>.Instance.StartCoroutine(challengerUpdater);
        }
    }
	
	IEnumerator UpdateChallengerMadlib()
	{
		AlphaMatch match = SingletonBehaviour<AlphaMatch>.Instance;
		// Polls once per frame until the new challenge has an ID.
		while (match.NewCompetitiveChallengeID == null)
		{
			yield return null;
		}
		
		// lastMadlib is read only after the wait, so a phrase regenerated meanwhile is the one
		// sent.
		IEnumerator request = client.UpdateCompetitiveChallengeInstance(match.NewCompetitiveChallengeID, lastMadlib.CompletedPhrase, lastMadlib.Class, ourSkinName);
		SingletonBehaviour<AlphaGame>.Instance.StartCoroutine(request);
		// Clearing lets a later snap start a new update.
		challengerUpdater = null;
    }
	
	void UpdateChallengeLink(string challengeLink)
	{
		// If we are moving forward to play a new match after sharing the link, then
		// the game is in an undefined state.  Just drop the response portion of this interaction.
		if (!SingletonBehaviour<AlphaMatch>.HasInstance || this == null)
		{
			return;
		}
		
		string challengeID = SingletonBehaviour<AlphaMatch>.Instance.NewCompetitiveChallengeID;
		IEnumerator request = client.UpdateCompetitiveChallengeLink(challengeID, challengeLink);
		SingletonBehaviour<AlphaGame>.Instance.StartCoroutine(request);
	}

	AlphaBear CreateBear(Transform anchor, string name, SkinAlphaBear skin)
	{
		// The bear is reset to the anchor's origin at unit scale, then renamed and skinned.
		AlphaBear bear = SingletonBehaviour<AlphaGame>.Instance.boardElements.AppearAlphaBear(0, -10000, 2, 2, anchor, true);
		bear.transform.localPosition = new Vector3(0f, 0f, 0f);
		bear.transform.localScale = new Vector3(1f, 1f, 1f);
		bear.gameObject.name = name;
		skin.Apply(bear);
		return bear;
	}
	
	SkinAlphaBear FindChallengerSkin()
	{
		if(SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.IsCompetitiveResponseMatch)
		{
			string challengerSkinName = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.CompetitiveParams.ChallengerSkinName;
			// An empty challenger skin name falls back to the "Fore" skin.
			challengerSkinName = string.IsNullOrEmpty(challengerSkinName) ? "Fore" : challengerSkinName;
			SkinAlphaBear challengerSkin = BearDefinition.GetSkinFromSkinName(challengerSkinName);
			return challengerSkin;
		}
		else
		{
			// A non-response match has only the local player's bear, whose skin comes from the
			// selected bears.
			return FindSkinFromBearPowers();
		}
	}
	
	SkinAlphaBear FindResponderSkin()
	{
		if(SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.IsCompetitiveResponseMatch)
		{
			return FindSkinFromBearPowers();
		}
		else
		{
			return defaultSkin;
		}
	}
	
	string FindSkinBearIDFromBearPowers()
	{
		// The first selected bear name serves as the skin ID; it is null when nothing is selected.
		List<string> bearPowers = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.SelectedBearNames;
		if (bearPowers == null || bearPowers.Count == 0)
		{
			return null;
		}
		return bearPowers[0];
	}
	
	SkinAlphaBear FindSkinFromBearPowers()
	{
		string bearID = FindSkinBearIDFromBearPowers();
		if (bearID == null)
		{
			// With no bear selected, the inspector's default skin is used.
			return this.defaultSkin;
		}
		
		BearDefinition bearDefBasedOnBearID = SingletonBehaviour<AlphaGame>.Instance.bearDB.FindBearDefinitionNamed(bearID);
		return bearDefBasedOnBearID.Skin;
	}
}
