/*
 * Drives a speech bubble shown above one of the board's bears during a match. Selecting an
 * acceptable word of four or more letters shows a praise phrase tiered by length, while a
 * coroutine waits through idle time and then shows a word hint. Submitting a word restarts the
 * hint watch and re-allows one short-word praise. Changing the selection stops the watch while a
 * word is acceptable and restarts it otherwise. Only one bubble coroutine runs at a time, and the
 * same text is not repeated unless forced.
 */
using System.Collections;
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;

internal class BearDialogController : MonoBehaviour
{
    [SerializeField]
    private float dialogDuration = 3f;

    [SerializeField]
    private GameObject dialogObj;

    [SerializeField]
    private Color[] colorLevels;

    [SerializeField]
    private string[] phraseLevels;

    [SerializeField]
    private float[] scaleLevels;

    private string lastDialog;

    private Animator dialogAnimator;

    private Text dialogLabel;

    private IEnumerator activeDialog;

    private bool isShortLengthSpeechConsumed;

    private int defaultTextSize;

    /// <summary>
    /// Seconds of waiting before a hint, added after an extra 5 seconds while the match is still
    /// uninitialised.
    /// </summary>
    private float hintDelay = 8f;

    private IEnumerator autoHintWatcher;

    private string hintWord;

    private IList<AlphaBear> bigBearCache = new List<AlphaBear>();

    private void Awake()
    {
        AlphaMatch.Instance.OnSelectedLettersChanged += OnWordChanged;
        AlphaMatch.Instance.OnWordAccepted += OnWordSubmitted;
        dialogAnimator = dialogObj.GetComponent<Animator>();
        dialogLabel = dialogObj.GetComponentInChildren<Text>();
        defaultTextSize = dialogLabel.resizeTextMaxSize;
        // Starting the watch here lets a hint appear before the first word is played.
        TryStartWatchForAutoHint();
    }

    private void OnDestroy()
    {
        if (AlphaMatch.HasInstance)
        {
            AlphaMatch.Instance.OnSelectedLettersChanged -= OnWordChanged;
            AlphaMatch.Instance.OnWordAccepted -= OnWordSubmitted;
        }
    }

    private void OnWordSubmitted(string word, int score)
    {
        isShortLengthSpeechConsumed = false;
        // Clearing lastDialog lets the same phrase show again for the next word.
        lastDialog = string.Empty;
        if (autoHintWatcher != null)
        {
            StopCoroutine(autoHintWatcher);
            autoHintWatcher = null;
        }
        TryStartWatchForAutoHint();
    }

    private void TryStartWatchForAutoHint()
    {
        // The null check keeps at most one watcher running.
        if (IsHintAvailable() && autoHintWatcher == null)
        {
            autoHintWatcher = WatchForAutoHint();
            StartCoroutine(autoHintWatcher);
        }
    }

    private bool IsHintAvailable()
    {
        AlphaMatch alphaMatch = AlphaMatch.Instance;
        return alphaMatch.CurrentState == AlphaMatch.State.Playing || alphaMatch.CurrentState == AlphaMatch.State.Unitialised;
    }

    private IEnumerator WatchForAutoHint()
    {
        if (AlphaMatch.Instance.CurrentState == AlphaMatch.State.Unitialised)
        {
            yield return new WaitForSeconds(5f);
        }
        yield return new WaitForSeconds(hintDelay);
        AlphaMatch match = AlphaMatch.Instance;
        // The hint word is recomputed only when the match marks hints as stale. Otherwise the
        // previous hintWord is reused.
        if (match.hintsNeedToBeUpdated)
        {
            match.hintsNeedToBeUpdated = false;
            IList<AlphaLetter> allTiles = match.alphaBoard.AllAlphaLetters;
            int maxWordLength = 5;
            // Short words have up to 5 letters, and long ones have 6 to 999.
            IEnumerable<string> shortWords = match.GetAllWords(AlphaMatch.AlphaLettersToTileStrings(allTiles), 0, maxWordLength);
            IEnumerable<string> longWords = match.GetAllWords(AlphaMatch.AlphaLettersToTileStrings(allTiles), maxWordLength + 1, 999);
            hintWord = FindHintableWord(shortWords, longWords);
        }
        if (hintWord == null)
        {
            yield break;
        }
        string hint = "Psst... try " + hintWord.ToUpper();
        // Forcing lets the hint repeat even when the same text was just shown, and lets width-1
        // bears speak it.
        StartDialog(hint, Color.black, 1f, force: true);
        // The watcher drops its own reference and starts a fresh one, so hints keep recurring
        // every hintDelay while the player is idle.
        if (autoHintWatcher != null)
        {
            StopCoroutine(autoHintWatcher);
            autoHintWatcher = null;
        }
        TryStartWatchForAutoHint();
    }

    private string FindHintableWord(IEnumerable<string> shortWordsList, IEnumerable<string> longWordsList)
    {
        string result = null;
        int shortWordCount = 0;
        foreach (string shortWord in shortWordsList)
        {
            if (result == null)
            {
                result = shortWord;
            }
            // Five or more short words give no hint. One to four short words give the first of
            // them. With none, the first long word is used, or null if there is none.
            if (++shortWordCount > 4)
            {
                return null;
            }
        }
        if (result != null)
        {
            return result;
        }
        foreach (string longWord in longWordsList)
        {
            return longWord;
        }
        return null;
    }

    private void OnWordChanged(string word, int score)
    {
        if (autoHintWatcher != null && AlphaMatch.Instance.CanAccept)
        {
            StopCoroutine(autoHintWatcher);
            autoHintWatcher = null;
        }
        if (!AlphaMatch.Instance.CanAccept)
        {
            TryStartWatchForAutoHint();
        }
        if (AlphaMatch.Instance.CanAccept && word.Length >= 4)
        {
            // Tier 0 is for 4 letters, 1 for 5 to 6, 2 for 7 to 8 and 3 for 9 or more, so each
            // level array needs four entries. A 4-letter word is praised only once per submission,
            // and the |= records that.
            bool isShortWord = word.Length < 5;
            if (!isShortWord || !isShortLengthSpeechConsumed)
            {
                isShortLengthSpeechConsumed |= isShortWord;
                int tier = ((word.Length >= 9) ? 3 : ((word.Length >= 7) ? 2 : ((word.Length >= 5) ? 1 : 0)));
                string content = phraseLevels[tier];
                Color textCol = colorLevels[tier];
                float scale = scaleLevels[tier];
                StartDialog(content, textCol, scale);
            }
        }
    }

    private bool IsDialogVisible
    {
        set
        {
            dialogAnimator.SetBool("is-visible", value);
        }
    }

    private void StopDialog()
    {
        IsDialogVisible = false;
        if (activeDialog != null)
        {
            StopCoroutine(activeDialog);
            activeDialog = null;
        }
    }

    private void StartDialog(string content, Color textCol, float scale, bool force = false)
    {
        // Content equal to the last shown text is skipped unless forced.
        if (!(lastDialog == content) || force)
        {
            StopDialog();
            activeDialog = RenderDialog(content, textCol, scale, force);
            StartCoroutine(activeDialog);
        }
    }

    private IEnumerator RenderDialog(string content, Color textCol, float scale, bool isImportant)
    {
        CanvasGroup dialogGroup = dialogObj.GetComponent<CanvasGroup>();
        // Waits until the bubble's CanvasGroup has faded to zero alpha before moving it.
        while (dialogGroup.alpha > 0f)
        {
            yield return null;
        }
        IList<AlphaBear> allBears = AlphaMatch.Instance.alphaBoard.AllAlphaBears;
        IntBounds boardBounds = AlphaMatch.Instance.MatchDefinition.BoardBounds;
        // Forced dialogs accept bears of width 1 and other dialogs need width 3. All need height
        // 2.
        int minWidth = (isImportant ? 1 : 3);
        bigBearCache.Clear();
        int bearIndex = 0;
        while (bearIndex < allBears.Count)
        {
            AlphaTile bearTile = allBears[bearIndex].GetComponent<AlphaTile>();
            if (IsValidBearPosition(bearTile, boardBounds, minWidth))
            {
                bigBearCache.Add(allBears[bearIndex]);
            }
            bearIndex++;
        }
        if (bigBearCache.Count == 0)
        {
            // With no qualifying bear, nothing is shown.
            yield break;
        }
        int selectedBearIndex = Random.Range(0, bigBearCache.Count);
        AlphaBear selectedBear = bigBearCache[selectedBearIndex];
        RectTransform bearRect = selectedBear.rectContent;
        Vector3[] bearCorners = new Vector3[4];
        bearRect.GetWorldCorners(bearCorners);
        BearAnimationMediator bearAnims = selectedBear.GetComponent<BearAnimationMediator>();
        bearAnims.OnSpeech();
        // The bubble takes the bear's x and the y of its bottom-left corner, which GetWorldCorners
        // returns first.
        float speechY = bearCorners[0].y;
        dialogObj.transform.position = selectedBear.transform.position.SetY(speechY);
        IsDialogVisible = true;
        dialogLabel.text = content;
        dialogLabel.color = textCol;
        // A default size of 40 with scale 1.5 gives a maximum size of 60.
        dialogLabel.resizeTextMaxSize = Mathf.FloorToInt((float)defaultTextSize * scale);
        lastDialog = content;
        yield return new WaitForSeconds(dialogDuration);
        StopDialog();
    }

    private bool IsValidBearPosition(AlphaTile bearTile, IntBounds boardBounds, int minWidth)
    {
        if (bearTile.width < minWidth || bearTile.height < 2)
        {
            return false;
        }
        // Width-1 bears standing on the board's left or right edge column are excluded.
        if (minWidth == 1 && bearTile.width == 1 && (boardBounds.Min.x == bearTile.x || boardBounds.Max.x == bearTile.x))
        {
            return false;
        }
        return true;
    }
}
