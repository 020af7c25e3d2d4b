/*
 * Keeps the board of a Unity word game as a grid of tiles: letters, bears that cover rectangles,
 * rocks, stars and bombs. A fresh board is built from a single seed, so the same seed and match
 * rules always produce the same layout and letters. A turn runs in a fixed order. StartStateChange
 * clears the per-turn change lists. ExpandWord and age then change the grid, and AddAlphaTile and
 * StartToRemoveAlphaTile record every change in those lists. AnimateStateChange finally turns the
 * recorded changes into one timed HOTween sequence. Board state is written to and read from
 * PersistenceService through OnSave and OnLoad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Holoville.HOTween;
using VeldeNia.Common;


public class AlphaBoard : MonoBehaviour {

    /// <summary>
    /// Passed to OnBoardPopulated listeners: TurnZero after a freshly generated board, Load after a
    /// board restored from a save.
    /// </summary>
    public enum PopulationSource {
        TurnZero,
        Load,
    }

    /// <summary>
    /// Controls letter lifetime in InstantiateAlphaLetter: Expand adds one extra turn to the
    /// configured lifetimes, and LoadSave skips the match's per-character extra time.
    /// </summary>
    private enum Genesis {
        TurnZero,
        Expand,
        LoadSave,
    }


    /// <summary>
    /// Rectangle of one bear, stored so OnLoad can rebuild it at the same size through
    /// InstantiateAlphaBear.
    /// </summary>
    private class SaveTile {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    /// <summary>
    /// One letter as saved: its cell, its characters, the turns it had left, and its attribute
    /// flags (such as Frozen or DontAgeThisTurn).
    /// </summary>
    public class SaveLetter {
        public int X;
        public int Y;
        public string Characters;
        public int TurnsRemaining;
        public AlphaLetter.Attributes Attributes;
    }

    /// <summary>
    /// One rock as saved; Characters keeps the text of the letter that aged into it, or "x" for
    /// rocks placed by a layout.
    /// </summary>
    public class SaveRock {
        public int X;
        public int Y;
        public string Characters;
    }

    /// <summary>
    /// Whole-board snapshot written under the key "board". Stars and bombs are not stored as
    /// objects; OnLoad rebuilds them from SuperTiles and Bomb.
    /// </summary>
    private class SaveBoard {
        public int Seed;
        /// <summary>
        /// Read back only when the saved version is 4 or higher; older saves fall back to the
        /// rules' BoardBounds.
        /// </summary>
        public IntBounds Dimensions;
        public List<SaveTile> Bears = new List<SaveTile>();
        public List<SaveLetter> Letters = new List<SaveLetter>();
        public List<SaveRock> Rocks = new List<SaveRock>();
        /// <summary>
        /// Grid keys from grid.coordToKey, copied from superTilesKeys and bombKeys, so a key only
        /// means something for the same Dimensions.
        /// </summary>
        public List<Point> SuperTiles = new List<Point>();
        public List<Point> Bomb = new List<Point>();
    }


    /// <summary>
    /// Used as the only bear skin when the match definition selects no bears, so bearSkinPrefabs is
    /// never empty when InstantiateAlphaBear draws an index.
    /// </summary>
    public SkinAlphaBear defaultBearSkin;
    /// <summary>
    /// Skin prefabs for consonant letters; each letter picks one with its position RNG, so the same
    /// seed and cell give the same skin.
    /// </summary>
    public List<GameObject> AlphaLetterSkinPrefabs;
    public List<GameObject> AlphaVowelLetterSkinPrefabs;
    /// <summary>
    /// Scale factors that coordToPosition uses to turn grid coordinates into local positions.
    /// </summary>
    public float xSpacing;
    public float ySpacing;
    public bool isTutorial;
    public GameObject alphaPlaceholderPrefab;
    /// <summary>
    /// Cells marked as super, as grid keys. Generation, layout characters 'A'/'s' and OnLoad add to
    /// this list. Letters on these cells get SuperLetterLifetime, and empty marked cells get a
    /// star.
    /// </summary>
    public List<Point> superTilesKeys;
    /// <summary>
    /// Cells marked as bombs; letters created on them get BombLifetime, and empty marked cells get
    /// a bomb object.
    /// </summary>
    public List<Point> bombKeys;

    /// <summary>
    /// Raised from OnNewMatchDefinition before the letter pools and bear skins are rebuilt for the
    /// new definition.
    /// </summary>
    public event Action DimensionChanged;
    /// <summary>
    /// Raised with a cell's coordinates when a letter is removed from it, and again when a new
    /// letter there plays its appear animation.
    /// </summary>
    public event Action<int, int> OnAlphaLettersChanged;
    public event Action<int, int> OnAlphaBearsChanged;
    public event Action<int, int> OnAlphaRocksChanged;
    public event Action<PopulationSource> OnBoardPopulated;
    public event Action<AlphaLetter> OnAlphaLetterSelected;
    public event Action<AlphaLetter> OnAlphaLetterDeselected;
    public event Action<AlphaBear> OnAlphaBearClicked;

    /// <summary>
    /// Maps each board cell to the GameObject covering it; a multi-cell bear is stored in every
    /// cell of its rectangle. Recreated whenever Dimensions changes.
    /// </summary>
    private GridDictionary<GameObject> grid;
    /// <summary>
    /// Temporary filler tiles made by MakeBearOn; FindBiggestBear destroys them once its search
    /// ends.
    /// </summary>
    private IList<GameObject> placeholders = new List<GameObject>();
    /// <summary>
    /// In the tutorial, the first letter-to-rock conversion gets longer tutorial animations;
    /// AnimateStateChange clears this flag after any conversion.
    /// </summary>
    public bool FirstRockAppear = true;
    private List<AlphaLetter> alphaLetters = new List<AlphaLetter>();
    private List<AlphaBear> alphaBears = new List<AlphaBear>();
    private List<AlphaRock> alphaRocks = new List<AlphaRock>();
    private List<AlphaStar> alphaStars = new List<AlphaStar>();
    private List<AlphaBomb> alphaBombs = new List<AlphaBomb>();
    /// <summary>
    /// Per-character weight bonuses from the match definition, passed to the weighted random picker
    /// in GetPreferredCharacter.
    /// </summary>
    private Dictionary<string, float> letterWeightBonuses = new Dictionary<string, float>();
    public IList<AlphaLetter> AllAlphaLetters {
        get { return alphaLetters; }
    }
    public IList<AlphaBear> AllAlphaBears {
        get { return alphaBears; }
    }
    public IList<AlphaRock> AllAlphaRocks {
        get { return alphaRocks; }
    }
    /// <summary>
    /// Letters added since the last StartStateChange, minus any removed again in the same turn.
    /// </summary>
    public IList<AlphaLetter> NewAlphaLetters {
        get { return newAlphaLetters; }
    }

    private int cachedSeed;
    /// <summary>
    /// Setting the seed also rebuilds the hasher used by CreateRNGForPosition, so Seed must be
    /// assigned before any letter or bear is created.
    /// </summary>
    public int Seed {
        get { return cachedSeed; }
        private set {
            cachedSeed = value;
            hasher = new XXHash(cachedSeed);
        }
    }
    /// <summary>
    /// Seed for the next generated board; -1 means none. Start clears it once it has been used, so
    /// it affects a single board.
    /// </summary>
    private static int nextForcedSeed = -1;

    private int[] hashBuf = new int[2]; // reusable buffer so CreateRNGForPosition doesn't need to GC
    private BoardElementFactory elementFactory;
    private LanguageCharacters[] allowedVowels;
    private LanguageCharacters[] allowedConsonants;
    private SkinAlphaBear[] bearSkinPrefabs;
    /// <summary>
    /// Written as "board-ver". OnLoad trusts the saved seed from version 2 and the saved dimensions
    /// from version 4.
    /// </summary>
    private static readonly int s_saveVersion = 4;

    public static void ForceNextSeed(int forcedSeed) {
        nextForcedSeed = forcedSeed;
    }

    public GameObject GetCell(int x, int y) {
        return grid.getCell(x, y);
    }

    /// <summary>
    /// Stars and bombs do not block a new letter: TryCreateAlphaLetter uses this test, and
    /// AddAlphaTile then removes the star or bomb under the new letter.
    /// </summary>
    public bool IsCellEmptyOrAlphaStarOrBomb(int x, int y) {
        return grid.getCell(x, y) == null ||
               grid.getCell(x, y).GetComponent<AlphaStar>() != null ||
               grid.getCell(x, y).GetComponent<AlphaBomb>() != null;
    }

    private HashFunction hasher;
    private IntBounds boardDimensions;
    public IntBounds Dimensions {
        get {
            return boardDimensions;
        }
        // Assigning an equal value is a no-op. Any other value replaces the grid with an empty
        // one, dropping every tile reference, and rebuilds the rectangle list that bear search
        // uses. Set it before placing tiles.
        set {
            if (!boardDimensions.Equals(value)) {
                boardDimensions = value;
                grid = new GridDictionary<GameObject>(value);
                InitRectsToTry();
            }
        }
    }

    public bool CoordInBounds(Point cell) {
        return Dimensions.Contains(cell);
    }

    public bool CoordInBounds(int x, int y) {
        return CoordInBounds(new Point(x, y));
    }

    /// <summary>
    /// Each letter gets a new character from the RNG of its own cell, which replays the stream that
    /// cell always yields for this seed. The results can still differ from before because
    /// GetPreferredCharacter recounts vowels from alphaLetters, and the characters change in place
    /// as this loop runs. Lifetimes, skins and attributes are left untouched.
    /// </summary>
    public void RegenerateAllLetters() {
        Debug.LogWarning("regenerating letters because no valid words");
        for (int i = 0; i < alphaLetters.Count; i++) {
            alphaLetters[i].Characters = "x"; //attempt to avoid infinite regen loops
        }
        for (int i = 0; i < alphaLetters.Count; i++) {
            AlphaLetter tile = alphaLetters[i];
            System.Random rng = CreateRNGForPosition(tile.Tile.x, tile.Tile.y);
            string letter = GetPreferredCharacter(rng);
            tile.Characters = letter;
        }
    }

    /// <summary>
    /// Persistence handlers are subscribed here and removed in OnDisable, so a load requested in
    /// Start already reaches OnLoad.
    /// </summary>
    void Awake() {
        PersistenceService.Instance.SaveGame += OnSave;
        PersistenceService.Instance.LoadGame += OnLoad;
    }

    /// <summary>
    /// The element factory must be fetched before any tile is created, because every Instantiate
    /// helper goes through it.
    /// </summary>
    void Start() {
        elementFactory = SingletonBehaviour<AlphaGame>.Instance.boardElements;

        alphaLetters.Clear();

        ResetStateChangeState();
        SingletonBehaviour<AlphaMatch>.Instance.MatchDefinitionChanged += OnNewMatchDefinition;

        // If the load handler runs during RequestLoadGame and succeeds, SetBoardGenerated sets
        // boardGenerated, and the fresh generation below is skipped.
        if (!isTutorial) {
            if (PersistenceService.Instance.IsSaveGameAvailableForCurrentMatch)
                PersistenceService.Instance.RequestLoadGame();
        }

        if (!boardGenerated) {
            int seed = FindNewSeed();
            GenerateStartBoard(seed);
            nextForcedSeed = -1;
        }
    }

    /// <summary>
    /// Seed priority: a forced seed of 0 or more, then a nonzero competitive seed, then a nonzero
    /// rules override, then a random one. For example, ForceNextSeed(0) forces seed 0, while a
    /// competitive Seed of 0 counts as unset and falls through.
    /// </summary>
    int FindNewSeed() {
        if (nextForcedSeed >= 0) {
            return nextForcedSeed;
        }
        AlphaMatchDefinition aMatchDef = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition;
        CompetitiveParameters compParams = aMatchDef.CompetitiveParams;
        if (compParams != null && compParams.Seed != 0) {
            return compParams.Seed;
        }
        if (aMatchDef.Rules.SeedOverride != 0) {
            return aMatchDef.Rules.SeedOverride;
        }

        return new System.Random().Next();
    }

    /// <summary>
    /// Rebuilds the per-match letter pools, weight bonuses and bear skins that letter and bear
    /// creation draw from, after notifying DimensionChanged listeners.
    /// </summary>
    void OnNewMatchDefinition(AlphaMatchDefinition matchDef) {
        if (DimensionChanged != null) {
            DimensionChanged();
        }
        List<string> bannedLetters = matchDef.GetBannedLetters();
        LanguageConfig languageConfig = SingletonBehaviour<AlphaMatch>.Instance.languageConfig;
        // Keeps only language vowels whose Contains check against the banned list is false; the
        // consonant pool below is filtered the same way.
        allowedVowels = (
            from vowel in languageConfig.languageVowels
            where !vowel.Contains(bannedLetters)
            select vowel
        ).ToArray();
        allowedConsonants = (
            from vowel in languageConfig.LanguageNonVowels
            where !vowel.Contains(bannedLetters)
            select vowel
        ).ToArray();
        letterWeightBonuses = matchDef.GetLetterWeightBonuses();
        // An empty bear selection falls back to the single default skin. Otherwise each named bear
        // is looked up by name, and FindReplacementBear supplies a skin for names the database
        // does not know.
        if (matchDef.SelectedBearNames.Count == 0) {
            bearSkinPrefabs = new SkinAlphaBear[] { defaultBearSkin };
        } else {
            bearSkinPrefabs = new SkinAlphaBear[matchDef.SelectedBearNames.Count];
            BearDatabase bearDB = SingletonBehaviour<AlphaGame>.Instance.bearDB;
            for (int i = 0; i < bearSkinPrefabs.Length; i++) {
                string bearName = matchDef.SelectedBearNames[i];
                BearDefinition bearDef = bearDB.FindBearDefinitionNamed(bearName);
                if (bearDef == null) {
                    bearDef = bearDB.FindReplacementBear(bearName);
                }
                bearSkinPrefabs[i] = bearDef.Skin;
            }
        }
    }





    /// <summary>
    /// Invoked from OnDisable; AnimateStateChange and AnimateScoreBears add listeners that kill
    /// their running sequences when it fires.
    /// </summary>
    [HideInInspector]
    public UnityEvent OnDestroyEvent;
    public bool boardGenerated = false;
    /// <summary>
    /// HOTween.Kill with no arguments stops every HOTween tween, not only this board's; persistence
    /// handlers are removed only while the service still exists.
    /// </summary>
    void OnDisable() {
        HOTween.Kill();
        if (PersistenceService.HasInstance) {
            PersistenceService.Instance.SaveGame -= OnSave;
            PersistenceService.Instance.LoadGame -= OnLoad;
        }
        OnDestroyEvent.Invoke();
    }

    /// <summary>
    /// One layoutRNG seeded from Seed makes the draws for board size, layout choice, layout
    /// position, supers, bombs and frozen letters, in that order. Reordering these calls changes
    /// every board for a given seed. Letter characters and skins use separate per-cell RNGs
    /// instead.
    /// </summary>
    private void GenerateStartBoard(int newSeed) {
        Seed = newSeed;
        System.Random layoutRNG = new System.Random(Seed);

        // Dimensions must be set before any tile is placed, because changing it replaces the grid.
        Dimensions = FindBoardBounds(layoutRNG);

        string layout = FindHardcodedLayout(layoutRNG);
        // The tutorial board is a 1x1 bear at the origin with letters on its left and right;
        // InstantiateAlphaLetter's tutorial branch fixes those two letters as "h" and "i".
        if (isTutorial) {
            InstantiateAlphaBear(0, 0, 1, 1);
            InstantiateAlphaLetter(-1, 0, Genesis.TurnZero);
            InstantiateAlphaLetter(1, 0, Genesis.TurnZero);
        } else if (layout != null) {
            GenerateLayout(layout, layoutRNG);
        } else {
            // The center is clamped one cell in from each edge so the 3x3 block of bear and eight
            // letters fits. Example: bounds x -3..3 and a configured center.x of 5 give min(5, 2)
            // = 2, then max(2, -2) = 2, so the block covers x 1..3.
            Point center = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.DefaultLayoutCenter;
            center.x = Mathf.Min(center.x, Dimensions.Max.x - 1);
            center.x = Mathf.Max(center.x, Dimensions.Min.x + 1);
            center.y = Mathf.Min(center.y, Dimensions.Max.y - 1);
            center.y = Mathf.Max(center.y, Dimensions.Min.y + 1);
            InstantiateAlphaBear(center.x, center.y, 1, 1);
            // Passed as the lifetime of the eight starting letters, though InstantiateAlphaLetter
            // may replace it for super or bomb cells and for characters with a forced lifetime.
            int turnsToLife = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.FirstTurnLifetime;

            InstantiateAlphaLetter(center.x - 1, center.y, Genesis.TurnZero, turnsToLife);
            InstantiateAlphaLetter(center.x, center.y - 1, Genesis.TurnZero, turnsToLife);
            InstantiateAlphaLetter(center.x + 1, center.y, Genesis.TurnZero, turnsToLife);
            InstantiateAlphaLetter(center.x, center.y + 1, Genesis.TurnZero, turnsToLife);

            InstantiateAlphaLetter(center.x - 1, center.y - 1, Genesis.TurnZero, turnsToLife);
            InstantiateAlphaLetter(center.x - 1, center.y + 1, Genesis.TurnZero, turnsToLife);
            InstantiateAlphaLetter(center.x + 1, center.y - 1, Genesis.TurnZero, turnsToLife);
            InstantiateAlphaLetter(center.x + 1, center.y + 1, Genesis.TurnZero, turnsToLife);
        }
        // Supers and bombs are placed after the layout, so they land only on empty cells, and
        // frozen letters come after them so they avoid marked cells. MakeAlphaStarsAndBombs then
        // creates star and bomb objects on marked cells that are still empty.
        if (!isTutorial) {
            GenerateSuperTiles(layoutRNG);
            GenerateBombs(layoutRNG);
            GenerateFrozen(layoutRNG);
            MakeAlphaStarsAndBombs();
        }
        // Marks the board built, notifies listeners, and plays the appear animation for every tile
        // recorded as new.
        SetBoardGenerated(AlphaBoard.PopulationSource.TurnZero);
    }

    /// <summary>
    /// An explicit BoardLayout wins. Otherwise one name is drawn from RandomBoardLayouts and looked
    /// up in GenericBoardLayouts, and null means the default bear-and-eight-letters start. The RNG
    /// is drawn from only when a random layout is chosen, which shifts all later draws.
    /// </summary>
    string FindHardcodedLayout(System.Random layoutRNG) {
        AlphaMatchRulesDefinition rules = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules;
        if (!string.IsNullOrEmpty(rules.BoardLayout)) {
            return rules.BoardLayout;
        }
        if (rules.RandomBoardLayouts == null || rules.RandomBoardLayouts.Length == 0) {
            return null;
        }
        Dictionary<string, string> GenericBoardLayouts = SingletonBehaviour<AlphaGame>.Instance.events.GenericBoardLayouts;
        int layoutIndex = layoutRNG.Next(rules.RandomBoardLayouts.Length);
        string layoutName = rules.RandomBoardLayouts[layoutIndex];
        return GenericBoardLayouts[layoutName];
    }

    /// <summary>
    /// Uses the fixed BoardBounds unless RandomBoardSizes lists sizes; then one size is drawn and
    /// centered on the origin.
    /// </summary>
    IntBounds FindBoardBounds(System.Random boundsRNG) {
        AlphaMatchRulesDefinition rules = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules;
        if (rules.RandomBoardSizes == null || rules.RandomBoardSizes.Length == 0) {
            return rules.BoardBounds;
        }
        int sizeIndex = boundsRNG.Next(rules.RandomBoardSizes.Length);
        Point size = rules.RandomBoardSizes[sizeIndex];
        return BoardBounds(size.x, size.y);
    }

    /// <summary>
    /// Integer division truncates toward zero. Width 7 gives x -3..3; width 6 gives -3..2, so even
    /// sizes reach one cell further on the negative side.
    /// </summary>
    IntBounds BoardBounds(int boardWidth, int boardHeight) {
        Point minBound = new Point(-boardWidth / 2, -boardHeight / 2);
        Point maxBound = new Point(minBound.x + boardWidth - 1, minBound.y + boardHeight - 1);
        return new IntBounds(minBound, maxBound);
    }

    /// <summary>
    /// The super count is the match's BoardSize area times a proportion, cast down. For example,
    /// 7x7 at 0.1 gives 4.9, so 4. The proportion comes from SuperLetterRandomProps when that has
    /// entries, which costs one RNG draw, and from SuperLetterProportion otherwise.
    /// </summary>
    private void GenerateSuperTiles(System.Random superTileRNG) {
        IntBounds bounds = Dimensions;
        Point boardSize = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.BoardSize;
        float proportionSuper = 0f;


        double[] superProportionArray = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.SuperLetterRandomProps;
        if (superProportionArray != null && superProportionArray.Length > 0) {
            proportionSuper = (float)superProportionArray[superTileRNG.Next(0, superProportionArray.Length)];
        } else {
            proportionSuper = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.SuperLetterProportion;
        }

        int numSupers = (int)(boardSize.x * boardSize.y * proportionSuper);

        // Each super gets up to 100 random tries at an in-bounds cell that is empty and not yet
        // marked. If all tries fail it is skipped, so fewer than numSupers can be placed.
        for (int i = 0; i < numSupers; i++) {
            for (int tries = 0; tries < 100; tries++) {
                // System.Random.Next excludes its upper bound, hence Max + 1 to include the last
                // row and column.
                int x = superTileRNG.Next(bounds.Min.x, bounds.Max.x + 1);
                int y = superTileRNG.Next(bounds.Min.y, bounds.Max.y + 1);
                Point key = grid.coordToKey(x, y);
                if (grid.getCell(x, y) == null &&
                    !superTilesKeys.IsContains(key) &&
                        !bombKeys.IsContains(key)) {
                    superTilesKeys.Add(key);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Same scheme as GenerateSuperTiles, for bombs. It runs after supers, so it also avoids cells
    /// already marked as super.
    /// </summary>
    private void GenerateBombs(System.Random bombRNG) {
        IntBounds bounds = Dimensions;
        Point boardSize = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.BoardSize;
        float proportionBomb = 0f;


        double[] bombProportionArray = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.BombRandomProps;
        if (bombProportionArray != null && bombProportionArray.Length > 0) {
            proportionBomb = (float)bombProportionArray[bombRNG.Next(0, bombProportionArray.Length)];
        } else {
            proportionBomb = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.BombProportion;
        }

        int numBombs = (int)(boardSize.x * boardSize.y * proportionBomb);

        for (int i = 0; i < numBombs; i++) {
            for (int tries = 0; tries < 100; tries++) {
                int x = bombRNG.Next(bounds.Min.x, bounds.Max.x + 1);
                int y = bombRNG.Next(bounds.Min.y, bounds.Max.y + 1);
                Point key = grid.coordToKey(x, y);
                if (grid.getCell(x, y) == null &&
                        !superTilesKeys.IsContains(key) &&
                            !bombKeys.IsContains(key)) {
                    bombKeys.Add(key);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Two modes. With checkingNeighbor set, a cell out of bounds or holding no tile counts as
    /// free, and super or bomb marks are ignored. Without it, the cell must be in bounds, empty and
    /// unmarked.
    /// </summary>
    bool AvailableCell(int x, int y, bool checkingNeighbor) {

        if (!CoordInBounds(x, y)) {
            if (checkingNeighbor) {
                return true;
            }
            return false;
        }
        if (grid.getCell(x, y) == null) {
            if (checkingNeighbor) {
                return true;
            }

            Point key = grid.coordToKey(x, y);
            if (!superTilesKeys.IsContains(key) &&
                        !bombKeys.IsContains(key)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Frozen letters are chosen without replacement from a list of candidate cells, scanned row by
    /// row. When AvoidGeneratingFrozenNextToLetters is set, a cell qualifies only if no orthogonal
    /// neighbour holds a tile. Each frozen letter gets FrozenLifetime and the Frozen attribute.
    /// </summary>
    private void GenerateFrozen(System.Random frozenRNG) {
        IntBounds bounds = Dimensions;
        Point boardSize = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.BoardSize;
        float proportionFrozen = 0f;

        double[] frozenProportionArray = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.FrozenRandomProps;
        if (frozenProportionArray != null && frozenProportionArray.Length > 0) {
            proportionFrozen = (float)frozenProportionArray[frozenRNG.Next(0, frozenProportionArray.Length)];
        } else {
            proportionFrozen = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.FrozenProportion;
        }
        int numFrozen = (int)(boardSize.x * boardSize.y * proportionFrozen);

        if (numFrozen <= 0) {
            return;
        }
        List<Point> availableCells = new List<Point>();
        for (int y = bounds.Min.y; y <= bounds.Max.y; y++) {
            for (int x = bounds.Min.x; x <= bounds.Max.x; x++) {
                if (AvailableCell(x, y, false)) {
                    if (!SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.AvoidGeneratingFrozenNextToLetters || (
                        AvailableCell(x - 1, y, true) && 
                        AvailableCell(x + 1, y, true) && 
                        AvailableCell(x, y - 1, true) && 
                        AvailableCell(x, y + 1, true) ) ) {
                        availableCells.Add(new Point(x, y));
                    }
                }
            }
        }

        // The count is capped at the number of candidates. Example: 5 wanted and 3 candidates
        // place 3.
        if(availableCells.Count<numFrozen){
            numFrozen=availableCells.Count;
        }

        for (int i = 0; i < numFrozen; i++) {
            int rando=frozenRNG.Next(0, availableCells.Count);
            Point point = availableCells[rando];

            this.InstantiateAlphaLetter(point.x, point.y, Genesis.TurnZero,
                                        SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.FrozenLifetime, AlphaLetter.Attributes.Frozen);
            availableCells.RemoveAt(rando);
        }
    }

    /// <summary>
    /// Turns one layout character into a tile. ',' leaves the cell empty, 'a' makes a letter,
    /// 'f'/'F' a frozen letter with the short or long frozen lifetime, 'x' a rock and '@' a 1x1
    /// bear. 'A' marks a super and adds a letter, 's' marks a super only, and 'b' marks a bomb. A
    /// digit picks an authored option. Any other character is ignored.
    /// </summary>
    private void GenerateTile(int x, int y, char c, System.Random rng, int depth = 0) {
        // Digits can expand into further digits. Each step passes depth + 1, so a chain stops with
        // this error when depth reaches 11.
        if (depth > 10) {
            Debug.LogError("GenerateTile seems to have entered an endless loop due to recursion, check the AuthoredRandomness definitions");
            return;
        }
        switch (c) {
            case ',':
                break;
            case 'a':
                InstantiateAlphaLetter(
                    x, y, Genesis.TurnZero,
                    SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.FirstTurnLifetime
                );
                break;
            case 'F':
            case 'f':
                InstantiateAlphaLetter(
                    x, y, Genesis.TurnZero,
                    (c == 'f') ? SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.FrozenLifetime : SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.FrozenLifetimeLong,
                    AlphaLetter.Attributes.Frozen
                );
                break;
            case 'x':
                InstantiateAlphaRock(x, y, "x");
                break;
            case '@':
                InstantiateAlphaBear(x, y, 1, 1);
                break;
            case 'A':
            case 's':
                // key is declared in this switch section and reused by the 'b' section, since all
                // sections of a C# switch share one scope.
                Point key = grid.coordToKey(x, y);
                superTilesKeys.Add(key);
                if (c == 'A') {
                    InstantiateAlphaLetter(
                        x, y, Genesis.TurnZero,
                        SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.FirstTurnLifetime
                    );
                }
                break;

            case 'b':
                key = grid.coordToKey(x, y);
                bombKeys.Add(key);
                break;


            case '0':
            case '1':
            case '2':
            case '3':
            case '4':
            case '5':
            case '6':
            case '7':
            case '8':
            case '9':
                InstantiateAuthored(x, y, c, depth + 1, rng);
                break;
        }
    }

    /// <summary>
    /// Places a multi-line layout on the board: each later string row goes one y lower, each
    /// character one x to the right, and cells outside the bounds are dropped. Characters with no
    /// case in GenerateTile, such as a leftover carriage return, do nothing.
    /// </summary>
    private void GenerateLayout(string layout, System.Random rng) {
        IntBounds bounds = Dimensions;
        int offset_x = 0;
        int offset_y = 0;

        string[] lines = layout.Trim().Split('\n');
        AlphaMatchRulesDefinition rules = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules;

        // Random positioning applies only when both RandomBoardLayoutPositioning and
        // RandomBoardLayouts are set, and it draws one more value from the shared RNG.
        if (rules.RandomBoardLayoutPositioning != null && rules.RandomBoardLayouts != null) {
            int height = lines.Length;
            int width = 0;
            for (int i = 0; i < lines.Length; i++) {
                if (lines[i].Length > width) {
                    width = lines[i].Length;
                }
            }

            int positioningIndex = rng.Next(rules.RandomBoardLayoutPositioning.Length);
            Point position = rules.RandomBoardLayoutPositioning[positioningIndex];

            // Example: position (1,0), layout width 5, height 3 and bounds min (-3,-3) give
            // offset_x = 1+2-3 = 0 and offset_y = 0+1-3 = -2. Character (x, y) then maps to realx
            // = -3 + x and realy = -3 + Size.y - (y + 2).
            offset_x = position.x + (width / 2) + bounds.Min.x;
            offset_y = position.y + (height / 2) + bounds.Min.y;
        }

        for (int y = 0; y < lines.Length; y++) {
            string line = lines[y];
            for (int x = 0; x < line.Length; x++) {
                char c = line[x];

                int realx = bounds.Min.x + x - offset_x;
                int realy = bounds.Min.y + ((bounds.Size.y) - (y - offset_y));

                if (realx >= bounds.Min.x && realx <= bounds.Max.x &&
                    realy >= bounds.Min.y && realy <= bounds.Max.y) {
                    GenerateTile(realx, realy, c, rng);
                }
            }
        }

    }

    /// <summary>
    /// Gives a generator seeded from a hash of (x, y) under the current seed, so a cell yields the
    /// same random stream every time it is used. The unsigned hash may cast to a negative int,
    /// which System.Random accepts as a seed.
    /// </summary>
    private System.Random CreateRNGForPosition(int x, int y) {
        hashBuf[0] = x;
        hashBuf[1] = y;
        uint tileHash = hasher.GetHash(hashBuf);
        System.Random rng = new System.Random((int)tileHash);
        return rng;
    }

    /// <summary>
    /// Empties the per-turn change lists that AddAlphaTile and StartToRemoveAlphaTile fill and
    /// AnimateStateChange reads.
    /// </summary>
    void ResetStateChangeState() {
        removedAlphaLetters.Clear();
        agedAlphaLetters.Clear();

        removedAlphaBears.Clear();
        newAlphaBears.Clear();

        newAlphaLetters.Clear();
        newAlphaRocks.Clear();

        newAlphaStars.Clear();
        newAlphaBombs.Clear();
    }

    /// <summary>
    /// Call at the start of each turn, before ExpandWord or age, so AnimateStateChange plays only
    /// that turn's changes.
    /// </summary>
    public void StartStateChange() {
        ResetStateChangeState();
    }
    /// <summary>
    /// Per-turn change lists. A tile created and removed in the same turn is taken back out of its
    /// "new" list instead of being added to a "removed" one.
    /// </summary>
    List<AlphaLetter> removedAlphaLetters = new List<AlphaLetter>();
    List<AlphaLetter> agedAlphaLetters = new List<AlphaLetter>();

    List<GameObject> removedAlphaBears = new List<GameObject>();
    List<GameObject> newAlphaBears = new List<GameObject>();

    List<AlphaLetter> newAlphaLetters = new List<AlphaLetter>();
    List<GameObject> newAlphaRocks = new List<GameObject>();

    List<GameObject> newAlphaStars = new List<GameObject>();
    List<GameObject> removedAlphaStars = new List<GameObject>();

    List<GameObject> newAlphaBombs = new List<GameObject>();
    List<GameObject> removedAlphaBombs = new List<GameObject>();

    /// <summary>
    /// True from the start of AnimateStateChange until its final callback cancels timerPauser,
    /// while the match timer is paused.
    /// </summary>
    public bool IsAnimatingStateChange {
        get { return !timerPauser.IsCancelled; }
    }
    CancellationToken timerPauser = new CancellationToken();
    /// <summary>
    /// Builds and plays one timed sequence for the turn: countdowns on aged letters, letters
    /// decaying into rocks and rocks appearing, consumed letters scoring and floating, thawing, old
    /// bears merging, new bears appearing, then new letters, stars and bombs. Each call takes a new
    /// ID, so the closing callback of an older, superseded sequence neither releases the timer
    /// pause nor raises FinishedAnimatingStateChange.
    /// </summary>
    public void AnimateStateChange() {
        timerPauser.EnsureCancelled();
        timerPauser.Reset();
        SingletonBehaviour<AlphaMatch>.Instance.RequestTimerPause(timerPauser);
        int ID = ++AnimateStateChangeID;

        List<AlphaLetter> alphaLettersToRock = new List<AlphaLetter>();

        List<AlphaLetter> theRemovedAlphaLetters = new List<AlphaLetter>();
        // age() replaces an expired letter with a rock on the same cell, so a removed letter
        // sharing a rock's cell decayed into it. Any other removed letter was taken into a bear,
        // and SetPreScore runs on it right away.
        foreach (AlphaLetter letter in removedAlphaLetters) {
            AlphaTile letterTile = letter.Tile;
            bool merging = false;
            foreach (AlphaRock rock in alphaRocks) {
                AlphaTile rockTile = rock.GetComponent<AlphaTile>();
                if (letterTile.x == rockTile.x && letterTile.y == rockTile.y) {
                    alphaLettersToRock.Add(letter);
                    merging = true;
                    break;
                }
            }
            if (!merging) {
                theRemovedAlphaLetters.Add(letter);
                (letter).GetComponent<AlphaLetter>().SetPreScore();
            }
        }


        float sequenceTime = 0f;
        float timeMulti = 1f;
        Sequence sequence = new Sequence();
        // The 60 second interval gives the sequence a span that every callback inserted below lies
        // within.
        sequence.AppendInterval(60f);
        // Letters created this turn only refresh their text. Older letters all get their countdown
        // callback at the same moment, because the step added to sequenceTime is zero; those about
        // to turn into rocks get the decay variant.
        foreach (AlphaLetter letter in agedAlphaLetters) {
            if (newAlphaLetters.Contains(letter)) {
                //if the letter is new this turn, don't age it yet!
                letter.MatchTexts();
            } else {

                AlphaLetter theAgedAlphaLetter = letter;
                sequence.InsertCallback(sequenceTime, delegate () {
                    if (alphaLettersToRock.Contains(theAgedAlphaLetter)) {
                        theAgedAlphaLetter.SetCountdownDecay();
                    } else {
                        theAgedAlphaLetter.SetCountdown();
                    }
                });
                sequenceTime += (0) * timeMulti;
            }

        }
        // VisualTurnsToLive was raised by one in age(); this lowers it again and passes the
        // lowered value plus one to the counter text.
        sequence.InsertCallback(sequenceTime + 0.3f, delegate () {
            foreach (AlphaLetter letter in agedAlphaLetters) {
                if (!newAlphaLetters.Contains(letter)) {
                    letter.VisualTurnsToLive--;
                    letter.SetCounterText(letter.VisualTurnsToLive + 1);
                }
            }
        });
        // When any letter aged, 1.4 s is reserved for the countdown; exitTime marks the end of
        // this aging phase.
        if (agedAlphaLetters.Count > 0) {
            sequenceTime += (1.4f) * timeMulti;
        }
        float exitTime = sequenceTime;

        // Only in the tutorial, and only while FirstRockAppear holds, does the first decay get its
        // tutorial animation and a 2.2 s pause. Later decays are spaced 0.8 s apart in the
        // tutorial and start together otherwise.
        bool isFirstRockAppear = (isTutorial && this.FirstRockAppear == true);
        bool isFirstRockAppearWarning = true;

        foreach (AlphaLetter alphaLetter in alphaLettersToRock) {
            AlphaLetter theRemovedAlphaLetter = alphaLetter;
            if (isFirstRockAppearWarning && isFirstRockAppear == true) {
                sequence.InsertCallback(sequenceTime, delegate () {
                    theRemovedAlphaLetter.SetDecayTutorial();
                });
                sequenceTime += (2.2f) * timeMulti;
                isFirstRockAppearWarning = false;
            } else {
                sequence.InsertCallback(sequenceTime, delegate () {
                    theRemovedAlphaLetter.SetDecay();
                });
                if (isTutorial) {
                    sequenceTime += (0.8f) * timeMulti;
                }
            }
        }
        // Rock appearance is timed from exitTime, not from the end of the decay stagger: 0.84 s
        // after aging for the first tutorial rock, 0.5 s otherwise.
        if (isFirstRockAppear) {
            sequenceTime = exitTime + (0.84f) * timeMulti;
        } else {
            sequenceTime = exitTime + (0.5f) * timeMulti;
        }

        isFirstRockAppearWarning = true;
        Single rocktime = -1;
        foreach (GameObject RockAlpha in newAlphaRocks) {
            GameObject theNewAlphaRock = RockAlpha;
            sequence.InsertCallback(sequenceTime, delegate () {
                theNewAlphaRock.GetComponent<AlphaTile>().Appear();
            });
            // The rock sound plays once for each distinct start time, so rocks that appear
            // together produce one sound.
            if (rocktime != sequenceTime) {

                rocktime = sequenceTime;
                sequence.InsertCallback(sequenceTime, delegate () {
                    SingletonBehaviour<SoundManager>.Instance.RockAppears.Play();
                });
            }
            if (isFirstRockAppearWarning && isFirstRockAppear == true) {
                theNewAlphaRock.GetComponent<AlphaRock>().SetAppearTutorial();
                isFirstRockAppearWarning = false;
                if (agedAlphaLetters.Count > 0) {
                    sequenceTime += (2.2f) * timeMulti;
                }
            } else if (agedAlphaLetters.Count > 0) {
                if (isTutorial) {
                    sequenceTime += (0.8f) * timeMulti;
                }
            }
        }
        // Scoring waits 0.3 s after the rocks only when letters decayed this turn; otherwise it
        // starts at exitTime, even if layout rocks are still due to appear.
        if (alphaLettersToRock.Count > 0) {
            this.FirstRockAppear = false;
            sequenceTime += (0.3f) * timeMulti;
        } else {
            sequenceTime = exitTime;

        }
        // A start time of 0 happens when nothing aged, as on a fresh board; it is bumped to 0.1 s.
        if (sequenceTime == 0) {
            sequenceTime += 0.1f;
        }
        foreach (AlphaLetter alphaLetter in theRemovedAlphaLetters) {
            AlphaLetter theRemovedAlphaLetter = (alphaLetter).GetComponent<AlphaLetter>();
            sequence.InsertCallback(sequenceTime, delegate () {
                theRemovedAlphaLetter.SetScore();
            });
        }

        foreach (AlphaLetter letter in theRemovedAlphaLetters) {
            AlphaLetter theRemovedAlphaLetter = (letter).GetComponent<AlphaLetter>();
            sequence.InsertCallback(sequenceTime, delegate () {
                if (Log.LogSpawns) {
                    Debug.Log("requesting float " + theRemovedAlphaLetter.gameObject.name);
                }
                theRemovedAlphaLetter.SetFloat(gameObject);
            });
        }

        // Fires the one-shot thaw handlers that TryToUnfrozen registered; bears then wait 1 s when
        // any tile was thawed.
        sequence.InsertCallback(sequenceTime, delegate () {
            if (OnBeforeNewAlphaBearsShowUp != null) {
                OnBeforeNewAlphaBearsShowUp();
            }
        });

        if (numUnfrozenTiles > 0) {
            sequenceTime += 1.0f * timeMulti;
        }

        // Bears removed this turn were absorbed into a bigger bear. Each plays its merge, fades
        // alpha over 0.5 s and moves one unit lower in z.
        foreach (GameObject bearToMerge in removedAlphaBears) {
            GameObject theRemovedAlphaBear = bearToMerge;
            sequence.InsertCallback(sequenceTime, delegate () {
                theRemovedAlphaBear.GetComponent<AlphaBear>().SetMerge();

                HOTween.To(theRemovedAlphaBear.GetComponent<SetAlphaChildren>(), 0.5f, "alpha", 1);

                Vector3 pos = theRemovedAlphaBear.transform.position;
                pos.z = pos.z - 1;
                theRemovedAlphaBear.transform.position = pos;
            });
        }

        sequence.InsertCallback(sequenceTime, delegate () {
            if (newAlphaBears.Count > 0) {
                SingletonBehaviour<SoundManager>.Instance.BearFormsOrExpands.Play();
            }
        });
        foreach (GameObject bearToAppear in newAlphaBears) {
            GameObject theNewAlphaBear = bearToAppear;
            sequence.InsertCallback(sequenceTime, delegate () {
                theNewAlphaBear.GetComponent<AlphaTile>().Appear();
                HOTween.From(theNewAlphaBear.GetComponent<SetAlphaChildren>(), 0.5f, "alpha", 1, false, EaseType.Linear, 3 / 10f);
            });
        }
        if (newAlphaBears.Count > 0) {
            sequenceTime += (0.5f);
        }

        // New letters appear in reading order: higher y first, then lower x, 0.1 s apart. Example:
        // cells (0,1), (-1,0) and (1,0) appear in that order.
        newAlphaLetters.Sort(delegate (AlphaLetter lhs, AlphaLetter rhs) {
            AlphaTile lhst = lhs.Tile;
            AlphaTile rhst = rhs.Tile;
            if (lhst.y < rhst.y)
                return 1;
            if (lhst.y > rhst.y)
                return -1;
            if (lhst.x < rhst.x)
                return -1;
            if (lhst.x > rhst.x)
                return 1;
            return 0;
        });

        foreach (AlphaLetter newAlphaLetter in newAlphaLetters) {
            AlphaTile newAlphaTile = newAlphaLetter.Tile;

            // A letter created on a star or bomb removed that object in AddAlphaTile. The object
            // stays visible until the letter appears and is then hidden. Taking it out of the
            // removed list makes only one letter handle it.
            GameObject theRemovedAlphaStar = null;
            foreach (GameObject removedAlphaStar in removedAlphaStars) {
                if (newAlphaTile.x == removedAlphaStar.GetComponent<AlphaTile>().x &&
                        newAlphaTile.y == removedAlphaStar.GetComponent<AlphaTile>().y) {
                    theRemovedAlphaStar = removedAlphaStar;
                }
            }
            if (theRemovedAlphaStar != null) {
                removedAlphaStars.Remove(theRemovedAlphaStar);
            }

            GameObject theRemovedAlphaBomb = null;
            foreach (GameObject removedAlphaBomb in removedAlphaBombs) {
                if (newAlphaTile.x == removedAlphaBomb.GetComponent<AlphaTile>().x &&
                        newAlphaTile.y == removedAlphaBomb.GetComponent<AlphaTile>().y) {
                    theRemovedAlphaBomb = removedAlphaBomb;
                }
            }
            if (theRemovedAlphaBomb != null) {
                removedAlphaBombs.Remove(theRemovedAlphaBomb);
            }
            sequence.InsertCallback(sequenceTime, delegate () {
                newAlphaTile.Appear();

                if (OnAlphaLettersChanged != null) {
                    OnAlphaLettersChanged(newAlphaTile.x, newAlphaTile.y);
                }
                if (theRemovedAlphaStar != null && theRemovedAlphaStar.activeSelf) {
                    elementFactory.ForceDisappear(theRemovedAlphaStar);
                }
                if (theRemovedAlphaBomb != null && theRemovedAlphaBomb.activeSelf) {
                    elementFactory.ForceDisappear(theRemovedAlphaBomb);
                }
            });
            sequenceTime += 0.1f * timeMulti;
        }

        foreach (GameObject newAlphaStarGO in newAlphaStars) {
            GameObject theNewAlphaStar = newAlphaStarGO;
            sequence.InsertCallback(sequenceTime, delegate () {
                AlphaTile theNewAlphaTile = theNewAlphaStar.GetComponent<AlphaTile>();
                theNewAlphaTile.Appear();
            });
            sequenceTime += 0.1f * timeMulti;
        }

        foreach (GameObject newAlphaBombGO in newAlphaBombs) {
            GameObject theNewAlphaBomb = newAlphaBombGO;
            sequence.InsertCallback(sequenceTime, delegate () {
                AlphaTile theNewAlphaTile = theNewAlphaBomb.GetComponent<AlphaTile>();
                theNewAlphaTile.Appear();
            });
            sequenceTime += 0.1f * timeMulti;
        }
        // Releases the timer pause and reports completion 0.7 s after the last new tile, but only
        // if no later AnimateStateChange has started.
        sequence.InsertCallback(sequenceTime + 0.7f, delegate () {
            if (AnimateStateChangeID == ID) {
                timerPauser.EnsureCancelled();
                if (FinishedAnimatingStateChange != null) {
                    FinishedAnimatingStateChange();
                }

            }
        });

        sequence.Play();

        // The listener kills this sequence if the board is disabled first, and removes itself when
        // it runs.
        UnityAction killTweenAction = null;
        killTweenAction = delegate () {
            sequence.Kill();
            OnDestroyEvent.RemoveListener(killTweenAction);
        };
        OnDestroyEvent.AddListener(killTweenAction);
    }

    public System.Action FinishedAnimatingStateChange;
    int AnimateStateChangeID = 0;
    /// <summary>
    /// End-of-match scoring: input is blocked, and bears score from smallest to largest area. Each
    /// bear gets a fading duplicate, then the merge and score animations, then a floating "pts"
    /// text 0.9 s later. Once every text has moved to the score display, input is released and
    /// callback runs.
    /// </summary>
    public void AnimateScoreBears(Action callback = null) {
        CancellationToken inputBan = new CancellationToken();
        InputManager.instance.DisallowInputUntil(inputBan, "animate bears");
        Sequence sequence = new Sequence();
        // Gives the sequence a span long enough to contain the callbacks inserted below.
        sequence.AppendInterval(0.5f * 60f);

        float sequenceTime = 0f;
        float timeMultiplier = 1f;

        List<Transform> floatingTexts = new List<Transform>();

        // Sorts the shared alphaBears list in place, so later readers such as AllAlphaBears and
        // OnSave see the bears in area order.
        alphaBears.Sort(BearEndSequenceSorter);

        Color bearScoreFloaterCol = SingletonBehaviour<AlphaMenu>.Instance.uiConstants.bigBearScoreColor;
        for (int i = 0; i < alphaBears.Count; i++) {
            AlphaBear alphaBear = alphaBears[i];
            sequence.InsertCallback(sequenceTime, delegate () {

                AlphaTile bearTile = alphaBear.Tile;
                int duplicateY = bearTile.y - 1;
                // The duplicate is made by the factory but never passed to AddAlphaTile, so it
                // stays out of the grid and the bear lists; its grid coordinates are overridden by
                // copying the original's position.
                AlphaBear duplicateAlphaBear = elementFactory.AppearAlphaBear(0, duplicateY, bearTile.width, bearTile.height, transform, false);
                alphaBear.currentSkin.Apply(duplicateAlphaBear);
                duplicateAlphaBear.transform.localScale = alphaBear.transform.localScale;
                duplicateAlphaBear.transform.position = alphaBear.transform.position;
                duplicateAlphaBear.GetComponent<Animator>().enabled = false;
                HOTween.To(duplicateAlphaBear.GetComponent<SetAlphaChildren>(), 0.3f, new TweenParms().Prop("alpha", 1)
                          .OnComplete(delegate () {
                              duplicateAlphaBear.GetComponent<Animator>().enabled = true;
                              duplicateAlphaBear.GetComponent<AlphaBear>().SetMerge();
                              alphaBear.GetComponent<AlphaBear>().SetScore();
                          })
                         );
            });

            // Only the first bear and bears larger than 1x1 play the counting sound.
            bool isAudibleBear = i == 0 || alphaBear.Tile.width > 1 || alphaBear.Tile.height > 1;
            sequence.InsertCallback(sequenceTime + 0.9f * timeMultiplier, delegate () {
                string theScore = alphaBear.GetScore() + "pts";


                GameObject floatingText = elementFactory.AppearFloatingText(alphaBear.transform, theScore, transform, bearScoreFloaterCol);
                floatingTexts.Add(floatingText.transform);

                if (isAudibleBear) {
                    SingletonBehaviour<SoundManager>.Instance.PointsCountingUpInGame.Play();
                }
            });
            // The gap before the next bear comes from MapValue on the next bear's area, mapping
            // the range 1..7 onto 0..0.7 s; after the last bear, float.MaxValue is passed.
            AlphaBear nextBear = (i < alphaBears.Count - 1) ? alphaBears[i + 1] : null;
            float nextArea = (nextBear == null) ? float.MaxValue : nextBear.Tile.width * nextBear.Tile.height;
            float addedTime = MathPlus.MapValue(nextArea, 1f, 7f, 0f, 0.7f * timeMultiplier);
            sequenceTime += addedTime;
        }
        sequenceTime += 1f * timeMultiplier;
        sequence.InsertCallback(sequenceTime, delegate () {
            foreach (Transform floatingText in floatingTexts) {
                TweenToScore(floatingText);
            }
        });
        sequence.InsertCallback(sequenceTime + 1f, delegate () {
            inputBan.EnsureCancelled();
            if (callback != null) {
                callback();
            }
        });
        sequence.Play();

        UnityAction killTweenAction = null;
        killTweenAction = delegate () {
            sequence.Kill();
            inputBan.EnsureCancelled();
            OnDestroyEvent.RemoveListener(killTweenAction);
        };
        OnDestroyEvent.AddListener(killTweenAction);
    }

    /// <summary>
    /// Orders bears by ascending area; List.Sort does not keep the order of bears with equal area.
    /// </summary>
    int BearEndSequenceSorter(AlphaBear lhs, AlphaBear rhs) {
        int lhsArea = lhs.Tile.width * lhs.Tile.height;
        int rhsArea = rhs.Tile.width * rhs.Tile.height;
        return lhsArea.CompareTo(rhsArea);
    }

    /// <summary>
    /// Counts the bears whose skin name matches, draws k uniformly from UnityEngine.Random, which
    /// is not the board seed, and returns the k-th match. Example: three matches and k = 1 return
    /// the second. It returns null when none match.
    /// </summary>
    public AlphaBear FindRandomBearInSkin(string skinNameToFind) {
        int cntBears = 0;
        for (int i = 0; i < this.AllAlphaBears.Count; i++) {
            bool isBearWDesiredSkin = (this.AllAlphaBears[i].currentSkin.name == skinNameToFind);
            if (isBearWDesiredSkin) {
                cntBears++;
            }
        }
        if (cntBears == 0) {
            return null;
        }
        int randBear = UnityEngine.Random.Range(0, cntBears);
        for (int i = 0; i < this.AllAlphaBears.Count; i++) {
            bool isBearWDesiredSkin = (this.AllAlphaBears[i].currentSkin.name == skinNameToFind);
            if (isBearWDesiredSkin) {
                if (randBear == 0) {
                    return this.AllAlphaBears[i];
                }
                randBear--;
            }
        }
        return null;



    }

    /// <summary>
    /// Counts distinct in-bounds orthogonal neighbours of the given letters that hold no tile.
    /// Stars and bombs count as occupied here, although TryCreateAlphaLetter would place letters on
    /// them. Example: one letter in a corner with both neighbours empty gives 2.
    /// </summary>
    public int CountExpansionsAround(IList<AlphaLetter> letters) {
        List<Point> buf = new List<Point>();
        for (int i = 0; i < letters.Count; i++) {
            AlphaTile tile = letters[i].GetComponent<AlphaTile>();
            Point p = new Point(tile.x, tile.y);
            for (int j = 0; j < 4; j++) {
                Point newP = p + Point.Neighbors4[j];

                bool newPointNotInBounds = (!CoordInBounds(newP));
                bool newPointAlreadyAdded = buf.IsContains(newP);

                if (newPointNotInBounds) {
                    continue;
                }
                if (newPointAlreadyAdded) {
                    continue;
                }
                if (grid.getCell(newP) != null) {
                    continue;
                }
                buf.Add(newP);
            }
        }
        return buf.Count;
    }

    /// <summary>
    /// Fades the floater's backing image, moves the floater to the score target over 0.7 s, then
    /// shrinks it over 0.2 s after a 0.5 s delay. When the shrink ends, the floater is returned to
    /// the factory and the match's ScoreOffset is reset.
    /// </summary>
    private void TweenToScore(Transform content) {
        Image backing = content.GetComponent<Image>();
        if (backing != null) {
            HOTween.To(backing, 0.5f, "color", backing.color.SetA(0), false);
        }
        HOTween.To(content, 0.7f, new TweenParms().Prop("position", SingletonBehaviour<AlphaMatch>.Instance.scoreTextTarget.position)
                  .Ease(EaseType.EaseInOutQuad));
        HOTween.To(content, 0.2f, new TweenParms().Prop("localScale", Vector3.zero).Delay(0.5f)
                  .OnComplete(delegate () {
                      elementFactory.DisappearFloatingText(backing.gameObject);
                      SingletonBehaviour<AlphaMatch>.Instance.ScoreOffset = 0;
                  })
                 );
    }

    /// <summary>
    /// Disables the cell's collider until the token is cancelled; the cell must hold a tile.
    /// </summary>
    public void BlockInput(int x, int y, CancellationToken blockDurationToken) {
        GameObject cell = GetCell(x, y);
        BoxCollider2D cellCollider = cell.GetComponent<BoxCollider2D>();
        cellCollider.enabled = false;
        blockDurationToken.OnCancel += delegate () {
            cellCollider.enabled = true;
        };
    }

    /// <summary>
    /// Multicast of one-shot thaw handlers; each removes itself when AnimateStateChange invokes
    /// them.
    /// </summary>
    private System.Action OnBeforeNewAlphaBearsShowUp;
    private int numUnfrozenTiles;
    /// <summary>
    /// Removing Frozen by subtraction is valid only because the flag was just checked to be set.
    /// DontAgeThisTurn then makes age() skip the thawed letter for one turn. numUnfrozenTiles adds
    /// a 1 s pause before bears appear.
    /// </summary>
    private void TryToUnfrozen(int x, int y) {
        if (CoordInBounds(x, y)) {
            GameObject cell = GetCell(x, y);
            if (cell != null) {
                AlphaLetter letter = cell.GetComponent<AlphaLetter>();
                if ((letter != null) && ((letter.TheAttributes & AlphaLetter.Attributes.Frozen) != 0)) {
                    letter.TheAttributes -= AlphaLetter.Attributes.Frozen;
                    letter.TheAttributes |= AlphaLetter.Attributes.DontAgeThisTurn;
                    numUnfrozenTiles++;
                    Action actionalpha = null;
                    actionalpha = delegate () {

                        OnBeforeNewAlphaBearsShowUp -= actionalpha;
                        if (letter.frozenAnimator != null) {
                            letter.AnimateThaw();
                        }

                    };

                    OnBeforeNewAlphaBearsShowUp += actionalpha;
                }
            }
        }
    }

    /// <summary>
    /// Draws the character from the cell's RNG before the skin draw, so for a fixed seed and cell
    /// both are reproducible. In the tutorial, five fixed cells get fixed characters and a 4-turn
    /// lifetime. All tutorial letters are created without attributes.
    /// </summary>
    private void InstantiateAlphaLetter(int x, int y, Genesis genesisReason, int turnsToLive = -1,
                                        AlphaLetter.Attributes attributes = 0) {
        System.Random rng = CreateRNGForPosition(x, y);
        string preferredCharacter = GetPreferredCharacter(rng);
        if (isTutorial) {
            if (x == -1 && y == 0) {
                InstantiateAlphaLetter(x, y, 4, "h", rng, genesisReason, AlphaLetter.Attributes.None);
            } else if (x == 1 && y == 0) {
                InstantiateAlphaLetter(x, y, 4, "i", rng, genesisReason, AlphaLetter.Attributes.None);
            } else if (x == -1 && y == 1) {
                InstantiateAlphaLetter(x, y, 4, "i", rng, genesisReason, AlphaLetter.Attributes.None);
            } else if (x == 0 && y == 1) {
                InstantiateAlphaLetter(x, y, 4, "b", rng, genesisReason, AlphaLetter.Attributes.None);
            } else if (x == 1 && y == 1) {
                InstantiateAlphaLetter(x, y, 4, "g", rng, genesisReason, AlphaLetter.Attributes.None);
            } else {
                InstantiateAlphaLetter(x, y, turnsToLive, preferredCharacter, rng, genesisReason, AlphaLetter.Attributes.None);
            }
        } else {
            InstantiateAlphaLetter(x, y, turnsToLive, preferredCharacter, rng, genesisReason, attributes);
        }
    }
    /// <summary>
    /// Creates the letter object, skins it and puts it on the grid. Lifetime precedence: a bomb
    /// cell gives BombLifetime; otherwise a super cell or forced-super character gives
    /// SuperLetterLifetime; otherwise -1 means LetterLifetime. A forced lifetime on the character
    /// then overrides everything. Example: an Expand letter with LetterLifetime 5 and extra time 1
    /// lives 5 + 1 + 1 = 7 turns.
    /// </summary>
    private void InstantiateAlphaLetter(int x, int y, int turnsToLive,
                                        string characters, System.Random letterRNG,
                                        Genesis genesisReason, AlphaLetter.Attributes attributes = 0) {

        LanguageCharacters languageCharacters = SingletonBehaviour<AlphaMatch>.Instance.languageConfig.GetLanguageCharacters(characters);

        GameObject prefab = null;
        if (SingletonBehaviour<AlphaMatch>.Instance.languageConfig.isVowel(characters)) {
            int randLetterSkin = letterRNG.Next(0, AlphaVowelLetterSkinPrefabs.Count);
            prefab = AlphaVowelLetterSkinPrefabs[randLetterSkin];
        } else {
            int randLetterSkin = letterRNG.Next(0, AlphaLetterSkinPrefabs.Count);
            prefab = AlphaLetterSkinPrefabs[randLetterSkin];
        }

        // Expand letters get one extra turn.
        int plus = (genesisReason == Genesis.Expand) ? 1 : 0;
        if (bombKeys.IsContains(grid.coordToKey(x, y))) {
            turnsToLive = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.BombLifetime + plus;
        }
        else {
            bool forceSuper = superTilesKeys.IsContains(grid.coordToKey(x, y)) || SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.IsForcedSuperLetter(characters);

            if (forceSuper) {
                turnsToLive = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.SuperLetterLifetime + plus;
            }
            else if (turnsToLive == -1) {
                turnsToLive = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.LetterLifetime + plus;
            }
        }

        if (languageCharacters.forceTurnsToLive) {
            turnsToLive = languageCharacters.forceTurnsToLiveTurns + plus;
        }

        // Saved lifetimes skip only the extra time; bomb, super and forced-lifetime overrides
        // above still apply on load.
        if (genesisReason != Genesis.LoadSave) {
            turnsToLive += SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.GetExtraTimeToLiveForLetters(characters);
        }

        // AddAlphaTile removes whatever already occupies the cell before storing the letter, and
        // the toggle listener forwards selection changes to OnToggle.
        GameObject instance = elementFactory.AppearAlphaLetter(x, y, turnsToLive, characters, transform, attributes).gameObject;
        prefab.GetComponent<SkinAlphaLetter>().Apply(instance);
        PositionAlphaTile(instance);

        AddAlphaTile(instance);

        AToggle toggle = instance.GetComponent<AToggle>();
        toggle.onToggle.AddListener((bool pressed) => { OnToggle(instance); });
    }

    /// <summary>
    /// Returns a weighted vowel when the board's vowel share is below the language's weighted
    /// share, and a consonant otherwise. Example: 3 vowels among 10 letters gives 0.3, so with an
    /// ideal of 0.38 a vowel is drawn. On an empty board 0/0 is NaN, the comparison is false, and a
    /// consonant is drawn. The new letter is not yet counted.
    /// </summary>
    private string GetPreferredCharacter(System.Random letterRNG) {
        LanguageConfig languageConfig = SingletonBehaviour<AlphaMatch>.Instance.languageConfig;
        // get ratio of vowels to all letters on the board
        int numVowels = VowelsOnBoard();
        int numLetters = alphaLetters.Count;
        float vowelRatio = (float)(numVowels) / (numLetters);
        // get weighted ratio of vowels to all characters in language
        float idealVowelRatio = (float)languageConfig.totalWeightVowels() / languageConfig.totalWeightCharacters();
        // if not enough vowels
        if (vowelRatio < idealVowelRatio) {
            // generate a vowel
            return languageConfig.getWeightedRandomCharactersFromCharacters(allowedVowels, letterRNG, letterWeightBonuses);
        } else {
            // generate a consonant
            return languageConfig.getWeightedRandomCharactersFromCharacters(allowedConsonants, letterRNG, letterWeightBonuses);
        }
    }

    private int VowelsOnBoard() {
        int vowels = 0;
        foreach (AlphaLetter letter in this.alphaLetters) {
            if (SingletonBehaviour<AlphaMatch>.Instance.languageConfig.isVowel(letter.GetComponent<AlphaLetter>().Characters)) {
                vowels++;
            }
        }
        return vowels;
    }

    /// <summary>
    /// Stars and bombs are placed and registered like other tiles, so they enter the grid and the
    /// new-tile lists.
    /// </summary>
    private void InstantiateAlphaStar(int x, int y) {
        AlphaStar star = elementFactory.AppearAlphaStar(x, y, transform);
        PositionAlphaTile(star.gameObject);
        AddAlphaTile(star.gameObject);
    }

    private void InstantiateAlphaBomb(int x, int y) {
        AlphaBomb bomb = elementFactory.AppearAlphaBomb(x, y, transform);
        PositionAlphaTile(bomb.gameObject);
        AddAlphaTile(bomb.gameObject);
    }

    /// <summary>
    /// AuthoredRandomness maps a digit to option strings. One option is drawn uniformly with the
    /// layout RNG, and only its first character is used. Example: "3" mapped to ["a", "x"] gives a
    /// letter or a rock. The depth passed in guards chains of digits.
    /// </summary>
    private void InstantiateAuthored(int x, int y, char type, int depth, System.Random rng) {
        Dictionary<string, string[]> randomness = SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.AuthoredRandomness;
        if (randomness == null) {
            Debug.LogError("AuthoredRandomness is undefined");
            return;
        }
        if (!randomness.ContainsKey(type.ToString())) {
            Debug.LogError("AuthoredTandomness is missing definition for '" + type + "'");
            return;
        }
        string[] options = randomness[type.ToString()];
        int rand = rng.Next(options.Length);
        string option = options[rand];
        GenerateTile(x, y, option[0], rng, depth);
    }

    /// <summary>
    /// The skin is drawn from the RNG of the bear's lower-left cell, so a bear rebuilt on the same
    /// rectangle under the same seed gets the same skin.
    /// </summary>
    private void InstantiateAlphaBear(int x, int y, int width, int height) {
        AlphaBear alphaBear = elementFactory.AppearAlphaBear(x, y, width, height, transform, false);
        System.Random rng = CreateRNGForPosition(x, y);
        int bearPrefabIndex = rng.Next(0, bearSkinPrefabs.Length);
        SkinAlphaBear bearPrefab = bearSkinPrefabs[bearPrefabIndex];
        bearPrefab.Apply(alphaBear);
        PositionAlphaTile(alphaBear.gameObject);
        AddAlphaTile(alphaBear.gameObject);

        alphaBear.GetComponent<AButton>().onClick.AddListener(() => OnAlphaBearClicked(alphaBear));
    }

    private void InstantiateAlphaRock(int x, int y, string characters) {
        GameObject instance = elementFactory.AppearAlphaRock(x, y, characters, transform).gameObject;
        PositionAlphaTile(instance);
        AddAlphaTile(instance);
    }

    /// <summary>
    /// Placeholders are made directly from the prefab rather than by the factory and are kept in
    /// placeholders, so FindBiggestBear can destroy them.
    /// </summary>
    private void InstantiatePlaceholder(int x, int y) {
        GameObject instance = Instantiate(alphaPlaceholderPrefab) as GameObject;
        placeholders.Add(instance);

        AlphaTile alphaTile = instance.GetComponent<AlphaTile>();
        alphaTile.Initialize(gameObject, x, y, 1, 1);
        PositionAlphaTile(instance);
        AddAlphaTile(instance);
    }

    /// <summary>
    /// Sets local x and y from the grid coordinates, keeps the existing z, and resets the scale to
    /// one.
    /// </summary>
    private void PositionAlphaTile(GameObject g) {
        AlphaTile tile = g.GetComponent<AlphaTile>();
        Vector2 tilePos = coordToPosition(tile.x, tile.y, tile.width, tile.height);
        Vector3 localPos = tile.transform.localPosition;
        localPos.x = tilePos.x;
        localPos.y = tilePos.y;
        tile.transform.localPosition = localPos;
        tile.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Offsets multi-cell tiles to the middle of their rectangle. Example: a 2x2 bear at (0,0) with
    /// xSpacing 1.5 gets x = 1.5 * (0 + 0.5) = 0.75.
    /// </summary>
    public Vector2 coordToPosition(float x, float y, float width = 1, float height = 1) {
        Vector2 pos= new Vector2();
        pos.x = xSpacing * (x + ((width - 1) / 2));
        pos.y = ySpacing * (y + ((height - 1) / 2));
        return pos;
    }

    /// <summary>
    /// Each cell the tile covers is freed first: an occupant goes through StartToRemoveAlphaTile,
    /// which clears all of that occupant's cells, even those outside the new tile. The tile is then
    /// added to the list and new-list of each tile type it has a component for.
    /// </summary>
    private void AddAlphaTile(GameObject g) {
        AlphaTile alpha = g.GetComponent<AlphaTile>();
        for (int x = alpha.x; x < alpha.x + alpha.width; x++) {
            for (int y = alpha.y; y < alpha.y + alpha.height; y++) {
                GameObject currentOcc = grid.getCell(x, y);
                if (currentOcc != null) {
                    StartToRemoveAlphaTile(currentOcc);
                }
                grid.setCell(x, y, g);
            }
        }

        AlphaLetter letter = g.GetComponent<AlphaLetter>();
        if (letter != null) {
            alphaLetters.Add(letter);
            newAlphaLetters.Add(letter);
            alpha.PreAppear();
        }

        AlphaBear bear = g.GetComponent<AlphaBear>();
        if (bear != null) {
            alphaBears.Add(bear);
            newAlphaBears.Add(g);
            alpha.PreAppear();
            OnAlphaBearsChanged(alpha.x, alpha.y);
        }

        AlphaRock rock = g.GetComponent<AlphaRock>();
        if (rock != null) {
            alphaRocks.Add(rock);
            newAlphaRocks.Add(g);
            alpha.PreAppear();
            OnAlphaRocksChanged(alpha.x, alpha.y);
        }

        AlphaStar star = g.GetComponent<AlphaStar>();
        if (star != null) {
            alphaStars.Add(star);
            newAlphaStars.Add(g);
            alpha.PreAppear();
        }

        AlphaBomb bomb = g.GetComponent<AlphaBomb>();
        if (bomb != null) {
            alphaBombs.Add(bomb);
            newAlphaBombs.Add(g);
            alpha.PreAppear();
        }
    }

    /// <summary>
    /// Takes a tile off the board and records it for animation. A letter or bear created this turn
    /// is simply dropped from its new list, and a new bear is hidden at once. Rocks are always
    /// hidden at once. Letters lose their toggle listeners and selection, so later toggles no
    /// longer fire selection events. Finally, every cell of the tile's rectangle is cleared.
    /// </summary>
    private void StartToRemoveAlphaTile(GameObject g) {
        AlphaTile alpha = g.GetComponent<AlphaTile>();
        if (Log.LogSpawns) {
            Debug.Log("removing tile " + alpha);
        }

        AlphaLetter letter = alpha.GetComponent<AlphaLetter>();
        if (letter != null) {
            if (Log.LogSpawns) {
                Debug.Log("...is letter");
            }
            alphaLetters.Remove(letter);
            AToggle toggle = g.GetComponent<AToggle>();
            toggle.onToggle.RemoveAllListeners();
            toggle.isOn = false;

            if (newAlphaLetters.Contains(letter)) {
                newAlphaLetters.Remove(letter);
            } else {
                removedAlphaLetters.Add(letter);
            }
            OnAlphaLettersChanged(alpha.x, alpha.y);
        }

        AlphaBear bear = alpha.GetComponent<AlphaBear>();
        if (bear != null) {
            if (Log.LogSpawns) {
                Debug.Log("...is bear");
            }
            alphaBears.Remove(bear);
            if (newAlphaBears.Contains(g)) {
                elementFactory.ForceDisappear(g);
                newAlphaBears.Remove(g);
            } else {
                removedAlphaBears.Add(g);
            }
        }

        AlphaRock rock = alpha.GetComponent<AlphaRock>();
        if (rock != null) {
            if (Log.LogSpawns) {
                Debug.Log("...is rock");
            }
            alphaRocks.Remove(rock);
            elementFactory.ForceDisappear(alpha.gameObject);
        }

        AlphaStar star = alpha.GetComponent<AlphaStar>();
        if (star != null) {
            if (Log.LogSpawns) {
                Debug.Log("...is star");
            }
            alphaStars.Remove(star);
            if (newAlphaStars.Contains(g)) {
                newAlphaStars.Remove(g);
            } else {
                removedAlphaStars.Add(g);
            }
        }

        AlphaBomb bomb = alpha.GetComponent<AlphaBomb>();
        if (bomb != null) {
            if (Log.LogSpawns) {
                Debug.Log("...is bomb");
            }
            alphaBombs.Remove(bomb);
            if (newAlphaBombs.Contains(g)) {
                newAlphaBombs.Remove(g);
            } else {
                removedAlphaBombs.Add(g);
            }
        }
        for (int x = alpha.x; x < alpha.x + alpha.width; x++) {
            for (int y = alpha.y; y < alpha.y + alpha.height; y++) {
                grid.setCell(x, y, null);
            }
        }
    }

    /// <summary>
    /// Called from the letter's toggle listener; forwards the new selection state to the selection
    /// events and plays the matching sound.
    /// </summary>
    private void OnToggle(GameObject g) {
        AToggle toggle = g.GetComponent<AToggle>();
        AlphaLetter letter = g.GetComponent<AlphaLetter>();
        if (toggle.isOn) {
            OnAlphaLetterSelected(letter);
            SingletonBehaviour<SoundManager>.Instance.TapALetter.Play();
        } else {
            OnAlphaLetterDeselected(letter);
            SingletonBehaviour<SoundManager>.Instance.UntapALetter.Play();
        }
    }

    /// <summary>
    /// Forms bears from the selected letters. In the tutorial, letters are then added on empty
    /// cells above and below the origin bear; (0,1) becomes "b" through the tutorial branch.
    /// </summary>
    public void ExpandWord() {
        FindBiggestBear();
        if (isTutorial) {
            // stick letters onto top and bottom of bear
            TryCreateAlphaLetter(0, -1, Genesis.TurnZero);
            TryCreateAlphaLetter(0, 1, Genesis.TurnZero);
        }
    }
    /// <summary>
    /// Lists every rectangle size from IncSize down to 1x1, largest area first and squarer shapes
    /// first among equal areas. Example for IncSize 2x2: (2,2), then (2,1) and (1,2) in either
    /// order, then (1,1).
    /// </summary>
    public void InitRectsToTry() {
        RectsToTry = new List<Point>();
        for (int xSize = Dimensions.IncSize.x; xSize > 0; xSize--) {
            for (int ySize = Dimensions.IncSize.y; ySize > 0; ySize--) {
                RectsToTry.Add(new Point(xSize, ySize));
            }
        }
        RectsToTry.Sort(CompareDescendingRectsToTry);
    }
    List<Point> RectsToTry;

    private int CompareDescendingRectsToTry(Point a, Point b) {
        int aArea = a.x * a.y;
        int bArea = b.x * b.y;
        if (aArea > bArea) return -1;
        if (aArea < bArea) return 1;
        if (Mathf.Abs(a.x - a.y) < Mathf.Abs(b.x - b.y)) return -1;
        if (Mathf.Abs(a.x - a.y) > Mathf.Abs(b.x - b.y)) return 1;
        return 0;
    }

    /// <summary>
    /// Tries each rectangle size from biggest to smallest at every position, scanning x then y, and
    /// makes a bear wherever one fits. Later, smaller tries see bears made earlier in the same
    /// search. Cells freed outside a new bear hold placeholders until the search ends, when they
    /// are destroyed.
    /// </summary>
    public void FindBiggestBear() {
        numUnfrozenTiles = 0;
        IntBounds bounds = Dimensions;
        for (int rectToTry = 0; rectToTry < RectsToTry.Count; rectToTry++) {
            Point size = RectsToTry[rectToTry];
            for (int x = bounds.Min.x; x <= bounds.Max.x - (size.x - 1); x++) {
                for (int y = bounds.Min.y; y <= bounds.Max.y - (size.y - 1); y++) {
                    if (CanMakeBearOn(x, y, x + size.x - 1, y + size.y - 1)) {
                        MakeBearOn(x, y, x + size.x - 1, y + size.y - 1);
                    }
                }
            }
        }
        for (int i = 0; i < placeholders.Count; i++) {
            Destroy(placeholders[i]);
        }
        placeholders.Clear();
    }

    /// <summary>
    /// A rectangle qualifies when each cell holds a selected letter, a placeholder, a bear of
    /// smaller area, or a bear of equal area that is less square. Empty cells, unselected letters,
    /// rocks, stars and bombs block it. Example: a 2x2 can replace a 1x4 bear, since |1 - 4| = 3
    /// &gt; 0, but a 1x4 cannot replace a 2x2, and no rectangle replaces a bear of its own shape.
    /// </summary>
    private bool CanMakeBearOn(int xMin, int yMin, int xMax, int yMax) {
        for (int x = xMin; x <= xMax; x++) {
            for (int y = yMin; y <= yMax; y++) {
                GameObject cell = grid.getCell(x, y);
                if (cell == null) {
                    return false;
                }
                AlphaLetter letter = cell.GetComponent<AlphaLetter>();
                if (letter != null) {
                    if (letter.IsSelected) {
                        continue;
                    }
                    return false;
                }
                AlphaBear bear = cell.GetComponent<AlphaBear>();
                if (bear != null) {
                    AlphaTile otherBear = cell.GetComponent<AlphaTile>();
                    if (otherBear.width * otherBear.height > (xMax - xMin + 1) * (yMax - yMin + 1)) {
                        return false;
                    } else if (otherBear.width * otherBear.height == (xMax - xMin + 1) * (yMax - yMin + 1)) {
                        if (Mathf.Abs(otherBear.width - otherBear.height) > Mathf.Abs((xMax - xMin + 1) - (yMax - yMin + 1))) {
                            continue;
                        } else {
                            return false;
                        }
                    } else {
                        continue;
                    }
                }
                AlphaPlaceholder placeholder = cell.GetComponent<AlphaPlaceholder>();
                if (placeholder != null) {
                    continue;
                }
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Removes every occupant inside the rectangle; after the first cell of a multi-cell occupant,
    /// its other cells read null and are skipped. Then the bear is placed. Around each consumed
    /// letter, frozen neighbours are thawed first, then new Expand letters are tried on free
    /// orthogonal neighbours; neighbours inside the new bear are already occupied.
    /// </summary>
    private void MakeBearOn(int xMin, int yMin, int xMax, int yMax) {
        List<Point> tilesToLetters = new List<Point>();
        for (int x = xMin; x <= xMax; x++) {
            for (int y = yMin; y <= yMax; y++) {
                GameObject cell = grid.getCell(x, y);
                if (cell != null) {
                    AlphaTile tile = cell.GetComponent<AlphaTile>();
                    AlphaLetter letter = cell.GetComponent<AlphaLetter>();
                    if (letter != null) {
                        tilesToLetters.Add(new Point(tile.x, tile.y));
                    }
                    StartToRemoveAlphaTile(cell);
                    //fill the cells of the removed tile that lie outside the new bear with placeholders
                    //in case a bigger bear is created on top of an older bear
                    for (int cleanupx = tile.x; cleanupx < tile.x + tile.width; cleanupx++) {
                        for (int cleanupy = tile.y; cleanupy < tile.y + tile.height; cleanupy++) {
                            if (cleanupx < xMin || cleanupx > xMax ||
                                    cleanupy < yMin || cleanupy > yMax) {
                                InstantiatePlaceholder(cleanupx, cleanupy);
                            }
                        }
                    }
                }
            }
        }
        InstantiateAlphaBear(xMin, yMin, xMax - xMin + 1, yMax - yMin + 1);
        foreach (var point in tilesToLetters) {
            TryToUnfrozen(point.x - 1, point.y);
            TryToUnfrozen(point.x + 1, point.y);
            TryToUnfrozen(point.x, point.y - 1);
            TryToUnfrozen(point.x, point.y + 1);

            TryCreateAlphaLetter(point.x - 1, point.y, Genesis.Expand);
            TryCreateAlphaLetter(point.x + 1, point.y, Genesis.Expand);
            TryCreateAlphaLetter(point.x, point.y - 1, Genesis.Expand);
            TryCreateAlphaLetter(point.x, point.y + 1, Genesis.Expand);
        }
    }

    /// <summary>
    /// Iterates a copy because StartToRemoveAlphaTile changes alphaLetters. A letter reaching zero
    /// turns into a rock with the same characters on its cell, but is still added to
    /// agedAlphaLetters, so its countdown plays before it decays.
    /// </summary>
    public void age() {
        List<AlphaLetter> letters = new List<AlphaLetter>(alphaLetters);
        foreach (AlphaLetter letter in letters) {
            AlphaTile lateX = letter.GetComponent<AlphaTile>();
            if ((letter.TheAttributes & AlphaLetter.Attributes.DontAgeThisTurn) != 0) {
                // don't age this turn, just remove attribute for next
                letter.TheAttributes -= AlphaLetter.Attributes.DontAgeThisTurn;
                continue;
            }
            letter.TurnsToLive -= 1;
            if (letter.TurnsToLive == 0) {
                StartToRemoveAlphaTile(letter.gameObject);
                InstantiateAlphaRock(lateX.x, lateX.y, letter.Characters);
            }
            letter.VisualTurnsToLive += 1;
            agedAlphaLetters.Add(letter);
        }
    }

    /// <summary>
    /// Stars and bombs are allowed targets here and are replaced by the new letter.
    /// </summary>
    private void TryCreateAlphaLetter(int x, int y, Genesis genesisReason) {


        if (CoordInBounds(x, y) && IsCellEmptyOrAlphaStarOrBomb(x, y)) {
            InstantiateAlphaLetter(x, y, genesisReason);



        }
    }

    /// <summary>
    /// Stars and bombs are placed only on empty in-bounds cells, so a marked cell under a letter
    /// gets no object.
    /// </summary>
    private void TryCreateAlphaStar(int x, int y) {
        if (CoordInBounds(x, y) && grid.getCell(x, y) == null) {
            InstantiateAlphaStar(x, y);
        }
    }

    private void TryCreateBomb(int x, int y) {
        if (CoordInBounds(x, y) && grid.getCell(x, y) == null) {
            InstantiateAlphaBomb(x, y);
        }
    }


    /// <summary>
    /// Bears, letters and rocks are stored with their cells, letters also with characters,
    /// remaining turns and attributes. Super and bomb marks are copied as keys. The version is
    /// written alongside the board.
    /// </summary>
    public void OnSave(IPersistentStore store) {
        SaveBoard board = new SaveBoard();
        board.Seed = Seed;
        board.Dimensions = Dimensions;
        for (int i = 0; i < alphaBears.Count; i++) {
            AlphaBear bear = alphaBears[i];
            AlphaTile tile = bear.GetComponent<AlphaTile>();
            SaveTile saveTile = new SaveTile() {
                X = tile.x,
                Y = tile.y,
                Width = tile.width,
                Height = tile.height,
            };
            board.Bears.Add(saveTile);
        }
        for (int i = 0; i < alphaLetters.Count; i++) {
            AlphaLetter letterU = alphaLetters[i];
            AlphaTile tile = letterU.GetComponent<AlphaTile>();
            AlphaLetter letter = letterU.GetComponent<AlphaLetter>();

            SaveLetter saveLetter = new SaveLetter() {
                X = tile.x,
                Y = tile.y,
                Characters = letter.Characters,
                TurnsRemaining = letter.TurnsToLive,
                Attributes = letter.TheAttributes
            };
            board.Letters.Add(saveLetter);
        }
        for (int i = 0; i < alphaRocks.Count; i++) {
            AlphaRock rock = alphaRocks[i];
            AlphaTile tile = rock.GetComponent<AlphaTile>();
            AlphaRock alphaRock = rock.GetComponent<AlphaRock>();
            SaveRock saveRock = new SaveRock() {
                X = tile.x,
                Y = tile.y,
                Characters = alphaRock.Characters,
            };
            board.Rocks.Add(saveRock);
        }
        board.SuperTiles.AddRange(superTilesKeys);
        board.Bomb.AddRange(bombKeys);
        store.Convert("board", ref board);
        int version = s_saveVersion;
        store.Convert("board-ver", ref version);
    }

    /// <summary>
    /// A missing version stays -1, so the seed is drawn fresh, which changes the skins re-derived
    /// from cell RNGs. Bears, letters and rocks are rebuilt in that order. The saved marks are
    /// added only afterwards, so lifetime overrides in InstantiateAlphaLetter see only keys already
    /// in the lists. Stars and bombs are then recreated on marked cells that are still empty.
    /// </summary>
    private void OnLoad(IPersistentStore saveGame) {
        int version = -1;
        saveGame.Convert("board-ver", ref version);
        SaveBoard board = null;
        saveGame.Convert("board", ref board);

        if (board == null) {
            Debug.LogWarning("failed to load saved board");
            return;
        }

        bool isAtLeastV2 = (version >= 2);
        Seed = (isAtLeastV2) ? board.Seed : new System.Random().Next();
        Dimensions = (version >= 4) ? board.Dimensions : SingletonBehaviour<AlphaMatch>.Instance.MatchDefinition.Rules.BoardBounds;

        List<SaveTile> bears = board.Bears;
        for (int i = 0; i < bears.Count; i++) {
            SaveTile save = bears[i];
            InstantiateAlphaBear(save.X, save.Y, save.Width, save.Height);
        }
        List<SaveLetter> letters = board.Letters;
        for (int i = 0; i < letters.Count; i++) {
            SaveLetter save = letters[i];
            System.Random rng = CreateRNGForPosition(save.X, save.Y);
            InstantiateAlphaLetter(save.X, save.Y, save.TurnsRemaining,
                                   save.Characters, rng, Genesis.LoadSave, save.Attributes);
        }
        List<SaveRock> rocks = board.Rocks;
        for (int i = 0; i < rocks.Count; i++) {
            SaveRock save = rocks[i];
            InstantiateAlphaRock(save.X, save.Y, save.Characters);
        }

        this.superTilesKeys.AddRange(board.SuperTiles);
        this.bombKeys.AddRange(board.Bomb);

        this.MakeAlphaStarsAndBombs();
        SetBoardGenerated(PopulationSource.Load);
    }

    /// <summary>
    /// Every rebuilt tile is still in the new-tile lists, so AnimateStateChange plays the whole
    /// board appearing.
    /// </summary>
    void SetBoardGenerated(PopulationSource popSource) {
        boardGenerated = true;
        if (OnBoardPopulated != null) {
            OnBoardPopulated(popSource);
        }
        AnimateStateChange();
    }

    /// <summary>
    /// Scans every cell. A cell marked both super and bomb gets only the star, because the bomb
    /// check then finds it occupied.
    /// </summary>
    private void MakeAlphaStarsAndBombs() {
        var bounds = Dimensions;
        for (int x = bounds.Min.x; x <= bounds.Max.x; x++) {
            for (int y = bounds.Min.y; y <= bounds.Max.y; y++) {
                if (superTilesKeys.IsContains(grid.coordToKey(x, y))) {
                    TryCreateAlphaStar(x, y);
                }
                if (bombKeys.IsContains(grid.coordToKey(x, y))) {
                    TryCreateBomb(x, y);
                }
            }
        }
    }
}
