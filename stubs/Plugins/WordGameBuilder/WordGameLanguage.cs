// Stand-in for Thinksquirrel WordGameBuilder (written for this project): a language whose word set is Debian's wamerican list (/usr/share/dict/american-english), lower-case a-z words of two letters or more: the words the game can play.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Thinksquirrel.WordGameBuilder
{
    /// <summary>A loaded language. Every identifier gets the American English word list, the only one there is.</summary>
    public class WordGameLanguage : ScriptableObject
    {
        static readonly Dictionary<string, WordGameLanguage> s_loaded = new Dictionary<string, WordGameLanguage>();

        public WordSet wordSet { get; private set; }

        /// <summary>Makes the language known under identifier, once; its words are read by wordSet.Decompress.</summary>
        public static void LoadLanguage(string identifier)
        {
            identifier = identifier ?? "";
            if (s_loaded.TryGetValue(identifier, out var existing) && existing) return;
            var language = CreateInstance<WordGameLanguage>();
            language.name = identifier;
            language.wordSet = new WordSet();
            s_loaded[identifier] = language;
        }

        /// <summary>The language loaded under identifier, or null if LoadLanguage has not been called for it.</summary>
        public static WordGameLanguage FindByIdentifier(string identifier)
        {
            return s_loaded.TryGetValue(identifier ?? "", out var language) && language ? language : null;
        }
    }

    /// <summary>The words of a language. Lookups ignore case; the words it gives back are lower case.</summary>
    public class WordSet
    {
        const string WordListPath = "/usr/share/dict/american-english";

        HashSet<string> words;
        Dictionary<string, List<string>> byLetters;

        /// <summary>Reads the word list, once. Contains and FindWord call it if needed.</summary>
        public void Decompress()
        {
            if (words != null) return;
            if (!File.Exists(WordListPath)) throw new FileNotFoundException("Word list missing: install Debian's wamerican package", WordListPath);
            var set = new HashSet<string>(StringComparer.Ordinal);
            var index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var line in File.ReadLines(WordListPath))
            {
                var word = line.Trim();
                if (word.Length < 2 || !IsLowerAz(word) || !set.Add(word)) continue;
                var key = SortedLetters(word);
                if (!index.TryGetValue(key, out var list)) index[key] = list = new List<string>();
                list.Add(word);
            }
            words = set;
            byLetters = index;
        }

        public bool Contains(string word)
        {
            Decompress();
            return !string.IsNullOrEmpty(word) && words.Contains(word.ToLowerInvariant());
        }

        /// <summary>Every word spelled with exactly these letters in any order (its anagrams, itself included).</summary>
        public WordSetResult FindWord(string letters)
        {
            Decompress();
            if (string.IsNullOrEmpty(letters) || !byLetters.TryGetValue(SortedLetters(letters.ToLowerInvariant()), out var found))
                return new WordSetResult(false, new string[0]);
            return new WordSetResult(true, found.ToArray());
        }

        static bool IsLowerAz(string s)
        {
            foreach (char c in s) if (c < 'a' || c > 'z') return false;
            return true;
        }

        static string SortedLetters(string s)
        {
            var chars = s.ToCharArray();
            Array.Sort(chars);
            return new string(chars);
        }
    }

    /// <summary>The answer of WordSet.FindWord.</summary>
    public struct WordSetResult
    {
        public WordSetResult(bool isValid, string[] allWords) { this.isValid = isValid; this.allWords = allWords; }

        public bool isValid { get; }
        public string[] allWords { get; }
    }
}
