/*
 * Shows floating bonus texts when a letter is picked on the board, and triggers a power animation
 * on the bears whose modifiers caused them. The match definition gives the letter's score
 * breakdown plus word-length extras. Every entry after the first gets a floating "+n" or "xn",
 * staggered in time. Two cleared-and-reused lists hold the score components and the modifier names
 * to highlight.
 */
using System.Collections.Generic;
using Holoville.HOTween;
using UnityEngine;

class SpecialLettersView : MonoBehaviour {
    [SerializeField]
    float floatersInterval;
    [SerializeField]
    float riseStart;
    [SerializeField]
    float riseDelta;
    [SerializeField]
    float scaleStart;
    [SerializeField]
    float scaleEnd;
    [SerializeField]
    float riseDuration;
    [SerializeField]
    float holdDuration;
    [SerializeField]
    float fadeOutDuration;

    private IList<AlphaMatchDefinition.ScoreComponent> letterScoreComponentsCache
        = new List<AlphaMatchDefinition.ScoreComponent>();
    private IList<string> highlightModTypeCache
        = new List<string>();

    void Awake() {
        var board = SingletonBehaviour<AlphaMatch>.Instance.alphaBoard;
        board.OnAlphaLetterSelected += OnSelectedLetter;
    }

    void OnDestroy() {
        if (SingletonBehaviour<AlphaMatch>.HasInstance) {
            SingletonBehaviour<AlphaMatch>.Instance.alphaBoard.OnAlphaLetterSelected -= OnSelectedLetter;
        }
    }

    void OnSelectedLetter(AlphaLetter selectedLetter) {
        var matchDef = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition;

        // Cleared before each fill because the lookups append into the shared list.
        letterScoreComponentsCache.Clear();
        matchDef.GetLetterScoreBreakdown(selectedLetter.Characters, selectedLetter.TurnsToLive, ref letterScoreComponentsCache);

        // More than one breakdown entry means something beyond the first entry applies, so the
        // letter is marked special.
        if (letterScoreComponentsCache.Count > 1) {
            selectedLetter.SetSpecial(true);
        } else {
            selectedLetter.SetSpecial(false);
        }

        // Word-length extras use the length the word will have with this letter's characters
        // added.
        var wordLength = SingletonBehaviour<AlphaMatch>.Instance.SelectedWordLength + selectedLetter.Characters.Length;
        matchDef.GetExtraPointsForWordsOfLength(wordLength, ref letterScoreComponentsCache);

        var floaterFactory = SingletonBehaviour<AlphaGame>.Instance.boardElements;

        float totalDelay = 0f;

        var mod = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition;
        var bearDB = SingletonBehaviour<AlphaGame>.Instance.bearDB;

        highlightModTypeCache.Clear();

        // Starts at 1, so the first breakdown entry never gets a floater.
        for (int i = 1; i < letterScoreComponentsCache.Count; ++i) {
            var scoreComponent = letterScoreComponentsCache[i];
            var source = scoreComponent.Source;
            var modifier = mod.FindLevelledModifierNamed(source);

            // Only named, valid modifiers are highlighted, each once. Those whose bear has a
            // replacement in the bear database are left out.
            if (!string.IsNullOrEmpty(source) && modifier.IsValid && !highlightModTypeCache.Contains(source)) {
                if (bearDB.FindReplacementBear(modifier.BearName) == null) {
                    highlightModTypeCache.Add(source);
                }
            }

            var prefix = (scoreComponent.Type == AlphaMatchDefinition.ScoreType.Multiplier) ? "x" : "+";

            var bonusString = string.Format("{0}{1}", prefix, scoreComponent.Quantity);

            var color = Color.white;
            var floater = floaterFactory.AppearFloatingText(selectedLetter.transform, bonusString, transform, color).transform;
            floater.position += Vector3.up * riseStart;
            floater.localScale = Vector3.one * scaleStart;
            var floaterCanvas = floater.GetComponent<CanvasGroup>();
            // Per-floater timeline, with for example delay 0, riseDuration 0.5, hold 1 and fade
            // 0.3. It rises and scales over 0 to 0.5 s, keeps drifting up over 0.5 to 1.8 s, fades
            // over 1.5 to 1.8 s, and is then returned to the factory at 1.8 s.
            var s = new Sequence();
            // AppendInterval returns the sequence time where the scale tween is inserted, so
            // scaling runs alongside the rise.
            var appear = s.AppendInterval(totalDelay);
            var rise = s.Append(HOTween.To(floater, riseDuration, "position", Vector3.up * riseDelta, true, EaseType.EaseInOutQuad, 0f));
            s.Insert(appear, HOTween.To(floater, riseDuration, "localScale", Vector3.one * scaleEnd, false, EaseType.EaseInOutQuad, 0f));
            s.Append(
                HOTween.To(
                    floater,
                    holdDuration + fadeOutDuration,
                    "position", Vector3.up * riseDelta,
                    true,
                    EaseType.EaseOutQuad,
                    0f
                )
            );
            // rise holds the sequence time after the rise tween, so the fade begins holdDuration
            // later and ends with the drift.
            s.Insert(rise + holdDuration, HOTween.To(floaterCanvas, fadeOutDuration, "alpha", 0f));
            s.AppendCallback(() => floaterFactory.DisappearFloatingText(floater.gameObject));
            s.Play();
            // Each later floater starts floatersInterval after the previous one.
            totalDelay += floatersInterval;
        }

        var board = SingletonBehaviour<AlphaMatch>.Instance.alphaBoard;

        for (int i = 0; i < highlightModTypeCache.Count; ++i) {
            var modifier = mod.FindLevelledModifierNamed(highlightModTypeCache[i]);
            var bearDef = SingletonBehaviour<AlphaGame>.Instance.bearDB.FindBearDefinitionNamed(modifier.BearName);
            // Plays the power animation on one random bear wearing that bear definition's skin.
            // Nothing plays if no such bear is on the board.
            var bear = board.FindRandomBearInSkin(bearDef.SkinName);
            if (bear != null) {
                var animMediator = bear.GetComponent<BearAnimationMediator>();
                animMediator.OnPowerUse();
            }
        }
    }
}
