/*
 * Fills template phrases with words supplied by the caller. Word lists are loaded once from Unity
 * text resources into static strings, and a character-offset binary search over them sorts each
 * input word into per-part-of-speech buckets. Templates are kept only if their [Part] placeholders
 * can be covered by those buckets. The filler then draws words from the buckets, or from
 * configured random words when a bucket is empty, changes "a" to "an" before vowels, copies the
 * placeholder's case, and expands any leftover [category] tags from config. Config fields are
 * filled through DarkConfig only after the game's preload event, and all state is static, so it is
 * shared by every instance.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DarkConfig;

public class MadLib {
	/// <summary>
	/// A named group of starter phrases; className is also the key of the matching response phrases
	/// in pairResponses.
	/// </summary>
	private class MadLibPairs {
		public string className;
		public string[] first;
	}
	private class MadLibConfig {
		/// <summary>
		/// The reifier skips these two fields; FromDoc fills both from the "pairs" node instead.
		/// </summary>
		[ConfigIgnore]
		public MadLibPairs[] pairStarters = new MadLibPairs[0];
		[ConfigIgnore]
		public Dictionary<string, string[]> pairResponses = new Dictionary<string, string[]>();

		public string[] phrases = new string[1] {"This is a default phrase. Tweak me in madlib.bytes."};
		public Dictionary<string, string[]> randomWords = new Dictionary<string, string[]>();
		public Dictionary<string, string[]> categories = new Dictionary<string, string[]>();
		/// <summary>
		/// Sets the plain fields first, then, if a "pairs" mapping exists, rebuilds pairStarters
		/// from it and stores each entry's "second" list under the same key in pairResponses. Keys
		/// from an earlier apply stay in pairResponses unless the same key is written again.
		/// </summary>
		public static MadLibConfig FromDoc(MadLibConfig existing, DocNode doc) {
			if (existing == null)
				existing = new MadLibConfig ();
			ConfigReifier.SetFieldsOnObject(ref existing, doc);

			if (doc.ContainsKey ("pairs")) {
				var pairs = doc["pairs"];
				// The array is sized from pairs.Count, and i fills one slot per entry of Pairs.
				existing.pairStarters = new MadLibPairs[pairs.Count];
				int i = 0;
				foreach (var pair in pairs.Pairs) {
					var newPairs = new MadLibPairs { className = pair.Key, first = pair.Value["first"].As<string[]>() };
					existing.pairStarters[i++] = newPairs;
					string[] second = pair.Value["second"].As<string[]>();
					existing.pairResponses[newPairs.className] = second;
				}
			}
			return existing;
		}
	}

	/// <summary>
	/// Passing false skips loading; the debug checker does this so it can call the search on a list
	/// it already holds.
	/// </summary>
	public MadLib(bool loadResources = true) {
		if (loadResources) LoadResourcesIfNecessary();
	}
	/// <summary>
	/// Each list is prefixed with this separator, so every word, the first included, starts right
	/// after a separator; the search and the partsLowerCase offsets depend on that.
	/// </summary>
	private static readonly string wordSeparator = "\r\n";
    private static Dictionary<PartsOfSpeech, string> parts = new Dictionary<PartsOfSpeech, string>();
    /// <summary>
    /// Offset in each list of the first separator followed by "a". SplitWordsByType searches two
    /// ranges split at this offset.
    /// </summary>
    private static Dictionary<PartsOfSpeech, int> partsLowerCase = new Dictionary<PartsOfSpeech, int>();
    /// <summary>
    /// Set before loading starts, so any later call returns at once.
    /// </summary>
    private static bool resourcesLoaded = false;
    private static MadLibConfig config = new MadLibConfig();

    /// <summary>
    /// Enum names double as placeholder text: "[" + name + "]" is matched case-insensitively, e.g.
    /// "[verb_ing]" or "[VERB_ING]".
    /// </summary>
    public enum PartsOfSpeech {
        Adverb, Verb_s, Verb_ing, Adjective, Verb, Singular_Noun, Noun
    }

	/// <summary>
	/// Returns an empty string when no template qualifies; otherwise one qualifying template is
	/// picked uniformly and filled, with each inserted word wrapped in the fillers.
	/// </summary>
	public string GenerateRandomPhrase(IList<string> list, string fillerLeft = "", string fillerRight = "") {
		var wordsByType = SplitWordsByType(list);
		var validPhrases = ValidPhrasesForTheseWords(wordsByType);
		if (validPhrases.Count == 0) {
			return String.Empty;
		}
		string randomString = validPhrases[UnityEngine.Random.Range(0, validPhrases.Count)];
		return FillPhrase(randomString, wordsByType, fillerLeft, fillerRight);
	}
	
	public struct StartPhrase {
		public string ClassName;
		public string Phrase;
	}
	/// <summary>
	/// Checks the responses for the class named by a starter phrase. An unknown class is logged and
	/// the general phrases are used instead, tagged "error-none".
	/// </summary>
	public IList<StartPhrase> ValidResponsePhrasesForTheseWords(IDictionary<PartsOfSpeech, IList<string>> wordsByType, string responseClass) {
		List<StartPhrase> validPhrases = new List<StartPhrase> ();
		// Check the pair responses
		string [] candidateStrings = null;
		if (config.pairResponses.ContainsKey (responseClass)) {
			candidateStrings = config.pairResponses [responseClass];
		} else {
			SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError ("unknown madlib response class", responseClass);
			responseClass = "error-none";
			candidateStrings = config.phrases;
		}

		for (int k = 0; k < candidateStrings.Length; ++k) {
			string madLibString = candidateStrings[k];
			if (IsValidPhrase(madLibString, wordsByType)) {
				validPhrases.Add (new StartPhrase (){ ClassName = responseClass, Phrase = madLibString});
			}
		}
		return validPhrases;
	}
	/// <summary>
	/// Tags each starter that qualifies with its group's name, so the caller can then ask for the
	/// matching responses.
	/// </summary>
	public IList<StartPhrase> ValidStartPhrasesForTheseWords(IDictionary<PartsOfSpeech, IList<string>> wordsByType) {
		List<StartPhrase> validPhrases = new List<StartPhrase> ();
		// Check the pair starters
		for (int j = 0; j < config.pairStarters.Length; ++j) {
			var pair = config.pairStarters[j];
			for (int k = 0; k < pair.first.Length; ++k) {
				string madLibString = pair.first[k];
				if (IsValidPhrase(madLibString, wordsByType)) {
					validPhrases.Add (new StartPhrase (){ ClassName = pair.className, Phrase = madLibString});
				}
			}
		}
		return validPhrases;
	}
	
	public IList<string> ValidPhrasesForTheseWords(IDictionary<PartsOfSpeech, IList<string>> wordsByType) {
		var validPhrases = new List<string>();
		// Check the general phrases
		for (int i = 0; i < config.phrases.Length; ++i) {
			string madLibString = config.phrases[i];
			if (IsValidPhrase(madLibString, wordsByType)) {
				validPhrases.Add(madLibString);
			}
		}
		return validPhrases;
	}

	/// <summary>
	/// A template qualifies when, for each part, its placeholder count is no greater than that
	/// part's bucket size. For example, "a [noun] and a [noun]" fails with only one noun.
	/// wordsByType needs a key for every part, which SplitWordsByType provides; category tags are
	/// not counted.
	/// </summary>
	private bool IsValidPhrase(string phrase, IDictionary<PartsOfSpeech, IList<string>> wordsByType) {
		foreach (var part in parts) {
			int mtchCount = Regex.Matches(phrase, @"\[" + part.Key + @"\]", RegexOptions.IgnoreCase).Count;
			if (wordsByType[part.Key].Count < mtchCount)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Written by BinarySearchWord only on a hit, holding the loop passes the search took; the
	/// debug checker reads it.
	/// </summary>
	public int latestSearchIterations { get; private set; }
	/// <summary>
	/// Searches allWords between character offsets min and max. Each pass jumps to the middle
	/// character, finds the next separator, reads the word after it and compares it
	/// case-insensitively. It then moves min past that word or max to before its separator. Returns
	/// the word's start offset, or -1 if the range empties, no separator follows, or 50 passes run
	/// out.
	/// </summary>
	private int BinarySearchWord(string word, string allWords, int min, int max, string separator) {
        int sepLength = separator.Length;
        int latestSearchIterations = 0;
        while (min < max && latestSearchIterations++ < 50) {
            // The midpoint usually lands inside a word, so the IndexOf below moves forward to the
            // next word boundary; e.g. min 0, max 11 gives 5.
            int minMax = min + (int)((max - min) / 2.0f);    // don't forget the .0 at the end!
            int sepEndPos = allWords.IndexOf(separator, minMax);
            if (sepEndPos == -1) return -1;
            if (sepEndPos >= max) {
                // if we get into the last section, ignore the min, and keep shrinking the max
                max -= 2;   // skip past the separator
                continue;
            }
            int sepStartPos = sepEndPos + sepLength;
            // No whole word can start this close to the end, so the search goes on in the lower
            // half.
            if (sepStartPos >= (allWords.Length - sepLength)) {
                max = minMax - 1;
                continue;
            }
            int nextSepEndPos = allWords.IndexOf(separator, sepStartPos);
            string remoteWord = allWords.Substring(sepStartPos, nextSepEndPos - sepStartPos);
            int result = string.Compare(remoteWord, word, true);
            if (result == 0) {
                // found it
                this.latestSearchIterations = latestSearchIterations;
                return sepStartPos;
            }
            // Min moves to the end of the word just compared, so the next pass only sees later
            // words.
            if (result < 0) min = sepEndPos + remoteWord.Length;
            else max = sepEndPos - 1;
        }
        return -1;
	}
	
	/// <summary>
	/// Makes an empty bucket for every part, then tests each word against the parts, checking its
	/// ending first. Plain Verb rejects words ending in s or ing, Verb_s needs a final s, and
	/// Verb_ing needs an "ing" ending. Singular_Noun searches the noun list but rejects a final s.
	/// A word stops at the first part that contains it, except that a singular-noun hit keeps
	/// going, so it usually lands in Noun as well.
	/// </summary>
	public IDictionary<PartsOfSpeech, IList<string>> SplitWordsByType(IList<string> list) {
		var wordsByType = new Dictionary<PartsOfSpeech, IList<string>>();
		foreach (var part in parts) {
			wordsByType[part.Key] = new List<string>();
		}
		foreach (string word in list) {
			// Figure out which parts the word funtioned as
			string lastThree = word.Length > 3 ? word.Substring(word.Length-3) : ";";
			bool ingSuffix = lastThree.ToLower() == "ing";
			char lastCharacter = Char.ToLower(word[word.Length-1]);
			foreach( var part in parts) {
				// Cut out verbs that actually end with -s or -ing
				if (part.Key == PartsOfSpeech.Verb && (ingSuffix || lastCharacter == 's')) continue;
				if (part.Key == PartsOfSpeech.Verb_s && lastCharacter != 's') continue;
				if (part.Key == PartsOfSpeech.Verb_ing && !ingSuffix) continue;
				// skip the regular search if we've got a word that has an 's' on the end and this isn't a verb
				var search = part.Value;
				if (part.Key == PartsOfSpeech.Singular_Noun) {
					if (lastCharacter == 's') continue;
					search = parts[PartsOfSpeech.Noun];
				}
                // The range from the "a" offset to the end is searched first, then the range
                // before it; a hit in either counts.
                if (BinarySearchWord(word, search, partsLowerCase[part.Key], search.Length, wordSeparator) != -1 ||
                    BinarySearchWord(word, search, 0, partsLowerCase[part.Key], wordSeparator) != -1) {
					wordsByType[part.Key].Add(word);
					// Only add it once. A singular noun is also added as a plain noun.
                    if (part.Key != PartsOfSpeech.Singular_Noun) break;
				}
			}
		}
		return wordsByType;
	}
	
	/// <summary>
	/// Replaces each placeholder in turn. A chosen bucket word is removed from the bucket, so the
	/// caller's dictionary is used up and must be rebuilt for each call, as Test does. An empty
	/// bucket falls back to config.randomWords under the enum name, which must hold that key and
	/// yield non-empty words.
	/// </summary>
	public string FillPhrase(string randomPhrase, IDictionary<PartsOfSpeech, IList<string>> wordsByType, string fillerLeft, string fillerRight) {
		var usedWords = new List<string>();
		foreach (var part in parts) {
			string partSource = "[" + part.Key.ToString() + "]";
			int index;
            while ((index = randomPhrase.IndexOf(partSource, StringComparison.OrdinalIgnoreCase)) != -1) {
                string word = string.Empty;
				// There isn't anything in the list for this specific part of speech.
				// So, we'll plug in something from our random collection.
				if (wordsByType[part.Key].Count == 0) {
					// try up to 100 times to get a random word that we've not used already
					int safetyIter = 100;
					while (safetyIter-- > 0) {
						word = GetRandomString(config.randomWords[part.Key.ToString()]);
						if (!usedWords.Contains(word)) break;
					}
					usedWords.Add(word);
				} else {
					// Redraws up to 10 times (once if the bucket has one word) to avoid words of
					// three letters or fewer; the last draw is kept regardless.
					int retries = wordsByType[part.Key].Count == 1 ? 1 : 10;
					int randomIndex;
					do {
						randomIndex = UnityEngine.Random.Range(0, wordsByType[part.Key].Count);
						word = wordsByType[part.Key][randomIndex];
					} while (retries-- > 0 && word.Length <= 3);	// try to avoid one or two-letter replacements
					wordsByType[part.Key].RemoveAt(randomIndex);
				}
				// Fix sentences like "a elephant is running" to "an elephant is running"
				if ("aeiouAEIOU".IndexOf(word.Substring(0,1)) != -1 && index > 1) {
					for (int i = index - 2; i >= 0; i--) {
						string ch = randomPhrase.Substring(i, 1);
						if (ch == "a" || ch == "A") {
							if (i == 0 || " -.,;:\"'".IndexOf(randomPhrase.Substring(i-1, 1)) != -1) {
								randomPhrase = randomPhrase.Substring(0,i) + (ch=="a"?"an":"An") + randomPhrase.Substring(i + 1);
								index++;
							}
							break;
						}
						if (" :\"\'".IndexOf(ch) == -1) break;
					}   // end for (int i = index - 2; i >= 0; i--) {
				}
				// The text between the brackets is the case model: "[ADJECTIVE]" gives "AMAZING"
				// and "[nOUN]" gives "aACHEN".
				word = MatchCase(randomPhrase.Substring(index + 1, partSource.Length - 2), word);
				randomPhrase = randomPhrase.Substring(0, index) + fillerLeft + word + fillerRight + randomPhrase.Substring (index + partSource.Length);
			}	// while let index = randomPhrase.IndexOf
		}	// for part in parts
		
		return ReplaceCategories(randomPhrase);
	}
	
	/// <summary>
	/// Replaces the first bracketed tag again and again, using a random word from config.categories
	/// keyed by the lowercased name. It avoids repeating a word within the same category in one
	/// phrase. An unknown category is logged and becomes "-----". Stops when no "[" remains or no
	/// "]" follows it.
	/// </summary>
	private string ReplaceCategories(string phrase) {
		string usedCategoryWords = "";
		while (true) {
			var start = phrase.IndexOf("[");
			if (start == -1) break;
			var end = phrase.IndexOf("]", start+1);
			if (end == -1) break;
			var category = phrase.Substring(start+1, end - start - 1);
			
			string replacementWord = "-----";
			string lowerCased = category.ToLower();
			if (config.categories.ContainsKey(lowerCased)) {
				// Get a replacement word, choosing randomly until we find something that's not already used
				// Give up after 100 iterations (very unlikely to happen...)
				int safetyIter = 100;
				string chosenWord = string.Empty;
				while (safetyIter-- > 0) {
					chosenWord = GetRandomString(config.categories[lowerCased]);
					// Used words are recorded as "-category:word" in one string, and a plain
					// substring search finds repeats.
					string matchString = "-" + lowerCased + ":" + chosenWord;
					if (usedCategoryWords.IndexOf(matchString) == -1) {
                        // we've got a candidate, we'll use this
                        usedCategoryWords += matchString;
                        break;
                    }
                }
                // See if it's something that needs to be capitalized
                if (chosenWord.IndexOf(" ") == -1) {
                    // Handle a single-word match
                    replacementWord = MatchCase(category, chosenWord);
                } else {
                    // We split multi-word categories up into replacementWord for purposes of capitalization, then put them back together
                    string [] split = chosenWord.Split(new char[]{' '});
                    // Each word of a multi-word choice is cased from the same model, so "[Color]"
                    // with "sky blue" gives "Sky Blue".
                    replacementWord = string.Empty;
                    for (int i = 0; i < split.Length; ++i) {
                        if (i > 0) replacementWord += " ";
                        replacementWord += MatchCase(category, split[i]);
                    }
                }   // if (chosenWord.IndexOf(" ") == -1) {
            }   // if (config.categories.ContainsKey(lowerCased)) {
            else {
                Debug.LogError("Madlibs category '" + category + "' not in the config file");
            }
            phrase = phrase.Substring(0,start) + replacementWord + phrase.Substring(end + 1);
		}	// while (true)
		return phrase;
	}
	
	/// <summary>
	/// Copies case from the model to the word, position by position. An underscore in the model
	/// keeps the previous case, and positions past the model's end repeat the last case. For
	/// example, "VERB_S" with "amazes" gives "AMAZES".
	/// </summary>
	private string MatchCase(string model, string word) {
        int index = 0;
        bool capsLock = false;
        for (; index < word.Length; ++index) {
			if (model.Length > index && model[index] != '_') {
				capsLock = Char.IsUpper(model[index]);
			}
			string ch = word.Substring(index, 1);
			ch = capsLock ? ch.ToUpper() : ch.ToLower();
			word = word.Substring(0, index) + ch + word.Substring(index+1);
		}
		return word;
	}

	/// <summary>
	/// The int overload of Random.Range excludes the maximum, so the index stays in range; the
	/// array must be non-empty.
	/// </summary>
	private string GetRandomString(string[] strings) {
		return strings[UnityEngine.Random.Range(0, strings.Length)];
	}

	/// <summary>
	/// Holds template/expected-output pairs; the loop fills each even-indexed template using a
	/// freshly split word list.
	/// </summary>
	static void Test() {
		var madLib = new MadLib(true);
		var list = new List<string>();
		list.Add("aachen"); // aachen
		list.Add("amazing"); // amazing
		list.Add("abominably"); // abominably
		list.Add("explode"); // explode
		list.Add("amazes"); // amazes
		list.Add("outcropping"); // outcropping (not an adjective, even though its suffix is -ing)
		var madLibStrings = new string[] {
			"This is a singular noun: [singular_noun].", "This is a singular noun: aachen.",
			"a [adjective] [noun]", "an amazing aachen",
			"A [adjective] [noun]", "An amazing aachen",
			"Look. A [adjective] [noun]", "Look. An amazing aachen",
			"Look.A \'[adjective]\' [noun]", "Look.An \'amazing\' aachen",
			"Look.A   \'[adjective]\' [noun]", "Look.An   \'amazing\' aachen",
			"A[adjective] [noun]", "Aamazing aachen",
			"The [adjective] [noun]", "The amazing aachen",
			"The [Adjective] dog has a [nOUN]", "The Amazing dog has an aACHEN",
			"The [ADJECTIVE] dog has a [noun]", "The AMAZING dog has an aachen",
			"A [ADJECTIVE] [noun] is going to [adverb] [VERB].", "An AMAZING aachen is going to abominably EXPLODE.",
			"I'm [verb_ing] to your [singular_noun].", "I'm outcropping to your aachen.",
			"Your [singular_noun] [VERB_S] me.", "Your aachen AMAZES me.",
		};
		for (int i = 0; i < madLibStrings.Length; i += 2) {
			var wordsByType = madLib.SplitWordsByType(list);
			var phrase = madLib.FillPhrase(madLibStrings[i], wordsByType, string.Empty, string.Empty);
		}
	}

	/// <summary>
	/// Loads each list as TextAsset text with the separator in front. Singular_Noun gets empty text
	/// and Noun's offset, because its search uses the noun list. Config is applied later, once the
	/// preload event fires.
	/// </summary>
	private static void LoadResourcesIfNecessary() {
		if (resourcesLoaded) return;
		resourcesLoaded = true;
		// WARNING: Sorting these files is required for search to work properly! Run
		// Assets/Scripts/Hint System/MadLib_wordListSorter.ps1 to sort them after making any edits to the word lists
		// or dropping new word lists into the resources directory
		parts[PartsOfSpeech.Adverb] = wordSeparator + (Resources.Load("WordsForMadLib/adverbs/6K adverbs") as TextAsset).text;
		parts[PartsOfSpeech.Verb_s] = wordSeparator + (Resources.Load("WordsForMadLib/verbs/verbs_end_with_s") as TextAsset).text;
		parts[PartsOfSpeech.Verb_ing] = wordSeparator + (Resources.Load("WordsForMadLib/verbs/verbs_end_with_ing") as TextAsset).text;
		parts[PartsOfSpeech.Adjective] = wordSeparator + (Resources.Load("WordsForMadLib/adjectives/28K adjectives") as TextAsset).text;
		parts[PartsOfSpeech.Verb] = wordSeparator + (Resources.Load("WordsForMadLib/verbs/31K verbs") as TextAsset).text;
		parts[PartsOfSpeech.Singular_Noun] = string.Empty;
		parts[PartsOfSpeech.Noun] = wordSeparator + (Resources.Load("WordsForMadLib/nouns/91K nouns") as TextAsset).text;
		foreach (var part in parts) {
			if (part.Key == PartsOfSpeech.Singular_Noun) continue;
			partsLowerCase[part.Key] = parts[part.Key].IndexOf(wordSeparator + "a");
		}
		partsLowerCase[PartsOfSpeech.Singular_Noun] = partsLowerCase[PartsOfSpeech.Noun];

		SingletonBehaviour<AlphaGame>.Instance.DarkConfigPreloadComplete += OnDarkConfigLoaded;
	}

	// DEBUG: This is useful for validating the lists of words passed in.
	private static void CheckWordsInOrder(string allWords, string dictionaryName, int min, int max, bool alsoTestIfSearchFindsThem) {
		// Walks each word between min and max and logs any word that is not greater than the one
		// before it. It can also run the search on each word and report the most passes any search
		// took.
		int last = min;
		string compareAgainst = string.Empty;
		var madLib = new MadLib(false);
		int maxSearchIterations = 0;
		while (last < max) {
			last = allWords.IndexOf(wordSeparator, last+1);
			if (last == -1 || last >= max) break;
			int nextWordEnd = allWords.IndexOf(wordSeparator, last+wordSeparator.Length);
			int wordStart = last + wordSeparator.Length;
			if (nextWordEnd > wordStart) {
				string nextWord = allWords.Substring(wordStart, nextWordEnd - wordStart);
				if (string.Compare(nextWord, compareAgainst) <= 0) {
					Debug.Log("words out of order in dictionary " + dictionaryName + ": " + nextWord + " " + compareAgainst + "(pos " + last + " max " + max + ")");
				}
                compareAgainst = nextWord;

                if (alsoTestIfSearchFindsThem) {
                    int pos = madLib.BinarySearchWord(nextWord, allWords, min, max, wordSeparator);
                    if (madLib.latestSearchIterations > maxSearchIterations) maxSearchIterations = madLib.latestSearchIterations;
                }
			}
		}
		Debug.Log("--- maxSearchIterations in dictionary " + dictionaryName + "(" + min + " to " + max + "): " + maxSearchIterations);
	}
	
	/// <summary>
	/// Unsubscribes itself so it runs only once, then applies madlib.bytes onto the shared config
	/// object.
	/// </summary>
	private static void OnDarkConfigLoaded() {
		SingletonBehaviour<AlphaGame>.Instance.DarkConfigPreloadComplete -= OnDarkConfigLoaded;
		DarkConfig.Config.Apply("Configs/madlib.bytes", config);
	}
}
