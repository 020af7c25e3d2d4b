/*
 * Holds weighted sets of character strings for one language and draws from them at random. Each
 * LanguageCharacters entry pairs a string with a weight. A draw sums the bonused weights, picks a
 * uniform point in that total and walks the list until the running sum passes that point. Vowels
 * are a separate list, and the non-vowels are worked out by removing the vowel entries from the
 * full list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LanguageCharacters : MonoBehaviour {
    public string characters;
    public float weight;
    public bool forceTurnsToLive;
    public int forceTurnsToLiveTurns = 0;

    /// <summary>
    /// True when any search term occurs as a substring of characters; an empty term list gives
    /// false.
    /// </summary>
    public bool Contains(IList<string> searchTerms) {
        for(int i=0; i<searchTerms.Count; i++) {
            if(this.characters.Contains(searchTerms[i])) {
                return true;
            }
        }
        return false;
    }

    public float GetBonusedWeight(Dictionary<string, float> weightBonuses) {
        float weightBonus = weightBonuses.ContainsKey(this.characters) ? weightBonuses[this.characters] : 0.0f;
        // Clamped at zero, so a large negative bonus turns an entry off instead of making it
        // negative: weight 2 with a bonus of -3 gives 0, and a zero-weight entry is never drawn.
        float bonusedWeight = Mathf.Max(this.weight + weightBonus, 0.0f);
        return bonusedWeight;
    }
}

public class LanguageConfig : MonoBehaviour {

    public string languageID;
    public List<LanguageCharacters> languageCharacters;
    public List<LanguageCharacters> languageVowels;
    public static readonly Dictionary<string, float> s_noBonuses = new Dictionary<string, float>();

    public List<LanguageCharacters> LanguageNonVowels {
        get {
            // Removal is by reference and drops one occurrence per vowel entry; a new list is
            // built on every access.
            var nonVowels = new List<LanguageCharacters>(this.languageCharacters);
            foreach(var vowel in this.languageVowels) {
                nonVowels.Remove(vowel);
            }
            return nonVowels;
        }
    }
    public string getWeightedRandomCharacters(System.Random rng) {
        return getWeightedRandomCharactersFromCharacters(this.languageCharacters, rng, s_noBonuses);
    }

    public float totalWeightCharacters() {
        return totalWeightFromCharacters(this.languageCharacters, s_noBonuses);
    }

    public string getWeightedRandomVowel(System.Random rng) {
        return getWeightedRandomCharactersFromCharacters(this.languageVowels, rng, s_noBonuses);
    }

    public float totalWeightVowels() {
        return totalWeightFromCharacters(this.languageVowels, s_noBonuses);
    }

    public string getWeightedRandomNonVowel(System.Random rng) {
        return getWeightedRandomCharactersFromCharacters(this.LanguageNonVowels, rng, s_noBonuses);
    }

    public float totalWeightNonVowels() {
        return totalWeightFromCharacters(this.LanguageNonVowels, s_noBonuses);
    }

    public bool isVowel(string characters) {
        foreach (LanguageCharacters curCharacters in this.languageVowels) {
            // Matches on the whole string, not on a substring as Contains does.
            if (curCharacters.characters == characters) {
                return true;
            }
          
        }
        return false;
    }

    public string getWeightedRandomCharactersFromCharacters (IList<LanguageCharacters> characters, System.Random rng) {
        return getWeightedRandomCharactersFromCharacters(characters, rng, s_noBonuses);
    }

    public string getWeightedRandomCharactersFromCharacters (IList<LanguageCharacters> characters, System.Random rng, Dictionary<string, float> weightBonuses) {
        float totalWeightCharacters = totalWeightFromCharacters(characters, weightBonuses);

        // Example with weights 1 and 3 and no bonuses: the total is 4; a draw of 2.5 fails 2.5 <
        // 1, then passes 2.5 < 1 + 3, so the second entry is returned.
        double randWeightValue = rng.NextDouble() * totalWeightCharacters;
        float curWeightValue = 0.0f;

        foreach(LanguageCharacters curCharacters in characters) {
            float curWeight = curCharacters.GetBonusedWeight(weightBonuses);

            if(randWeightValue < curWeightValue + curWeight) {
                return curCharacters.characters;
            }

            curWeightValue += curWeight;
        }

        // Reached when the list is empty or every bonused weight is zero, since a draw of 0 never
        // passes 0 < 0.
        throw new UnityException("shouldn't come here");
    }

    public float totalWeightFromCharacters(IList<LanguageCharacters> characters, Dictionary<string, float> weightBonuses) {
        float total = 0.0f;

        foreach (LanguageCharacters curCharacters in characters) {
            float curWeight = curCharacters.GetBonusedWeight(weightBonuses);
            total += curWeight;
        }

        return total;
    }

    /// <summary>
    /// The first entry with an equal string wins; null when none matches.
    /// </summary>
    public LanguageCharacters GetLanguageCharacters(string characters) {
        foreach(var character in this.languageCharacters) {
            if(character.characters == characters) {
                return character;
            }
        }
        return null;
    }


 

}
