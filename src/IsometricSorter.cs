/*
 * Rewrites the sortingOrder of every captured renderer so that objects on rows with a larger tile
 * y draw behind. Each renderer's own IsometricOffset and its original sorting order are added to
 * that row value. Renderers come from children found in Awake, from the serialized disabled list
 * and from RenderersRequested subscribers. Enabled sorters share a static round-robin list: each
 * frame the sorter whose turn it is re-sorts, as does any sorter still holding free updates after
 * being enabled, and LateUpdate advances the shared index. Clear puts the original orders back
 * before dropping its lists.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Renderers = System.Collections.Generic.IList<UnityEngine.Renderer>;

[RequireComponent(typeof(AlphaTile))]
class IsometricSorter : MonoBehaviour {

    [SerializeField] Renderer[] disabledRenderers;
    List<Renderer> basicRenderers;
    /// <summary>
    /// renderers, offsets and siblingOffsets are parallel lists: index i in each describes the same
    /// renderer, so they are only added to and cleared together.
    /// </summary>
    List<Renderer> renderers = new List<Renderer>();
    List<IsometricOffset> offsets = new List<IsometricOffset>();
    List<int> siblingOffsets = new List<int>();
    AlphaTile tile;
    bool isFlaggedForUpdate = false;
    int freeUpdates = 0;
    //time slicing
    static List<IsometricSorter> s_timesliceBin = new List<IsometricSorter>();
    static int s_currentUpdaterIndex = 0;

    List<Renderer> providedRenderers = new List<Renderer>();
    public event Action<List<Renderer>> RenderersRequested;
    /// <summary>
    /// Clear runs first, so every sortingOrder is back to its original value before it is recorded
    /// again as a sibling offset; a renderer found through more than one source is captured once.
    /// </summary>
    public void RecaptureAllRenderers() {
        this.Clear();
        this.CaptureRenderers(this.basicRenderers);
        this.CaptureRenderers(this.disabledRenderers);
        this.providedRenderers.Clear();
        if(this.RenderersRequested != null) {
            this.RenderersRequested(this.providedRenderers);
        }
        this.CaptureRenderers(this.providedRenderers);
    }
    public void OnResetting() {
        this.Clear();
    }
    public IList<Renderer> Renderers{ get { return this.renderers; } }
    public bool WasFreeUpdated { get; private set; } // useful for performance optimizations on spawning lots of new characters

    void Awake() {
        this.basicRenderers = new List<Renderer>(this.GetComponentsInChildren<Renderer>());
    }

	void Start () {
        this.tile = this.GetComponent<AlphaTile>();
	}

    void OnEnable() {
        this.RecaptureAllRenderers();
        s_timesliceBin.Add(this);
        // OnDisable leaves the index at -1 when the last sorter leaves the bin; this brings it
        // back to 0 once the bin has a member again.
        s_currentUpdaterIndex = Mathf.Max(0, s_currentUpdaterIndex);
        this.freeUpdates = 2; // rendering quirk: 1 update seems to work fine if everything is being turned on from enabled=false state
        // however, enabled=false sets just LOST of renderering goes hilariously awry, so also making sure at least 2 updates happen on enable
    }
    void OnDestroy() {
        this.Clear();
    }
    void OnDisable() {
        this.Clear();
        s_timesliceBin.Remove(this);
        // Keeps the index inside the shrunken list, so IsOurTurnToUpdate does not read past its
        // end.
        s_currentUpdaterIndex = Mathf.Min(s_timesliceBin.Count - 1, s_currentUpdaterIndex);
    }

    void CaptureRenderers(IList<Renderer> newRenderers) {
        for(int i=0; i<newRenderers.Count; i++) {
            Renderer renderer = newRenderers[i];
            if(this.renderers.Contains(renderer)) {
                continue;
            }
            this.renderers.Add(renderer);
            IsometricOffset offset = renderer.GetComponent<IsometricOffset>();
            this.offsets.Add(offset);
            this.siblingOffsets.Add(renderer.sortingOrder);
        }
    }

    bool IsOurTurnToUpdate{get{return s_timesliceBin[s_currentUpdaterIndex] == this; } }

	void Update () {
        this.WasFreeUpdated = this.freeUpdates > 0;
        // OnEnable sets freeUpdates to 2, so the first two frames after enabling always sort,
        // whether or not it is this sorter's turn.
        this.isFlaggedForUpdate = this.WasFreeUpdated || this.IsOurTurnToUpdate;
        if(this.isFlaggedForUpdate) {
            this.UpdateOrdering();
        }
        this.freeUpdates = Mathf.Max(this.freeUpdates - 1, 0);
	}
    void LateUpdate() {
        if(this.isFlaggedForUpdate) {
            // Each flagged sorter advances the index by one, so a frame that also holds free
            // updates moves the turn past more than one sorter.
            s_currentUpdaterIndex = (s_currentUpdaterIndex + 1) % s_timesliceBin.Count;
            this.isFlaggedForUpdate = false;
        }
    }

    void Clear() {
        for(int i=0; i<this.renderers.Count; i++) {
            if(this.renderers[i] != null) {
                this.renderers[i].sortingOrder = this.siblingOffsets[i];
            }
        }
        this.renderers.Clear();
        this.offsets.Clear();
        this.siblingOffsets.Clear();
    }

    void UpdateOrdering() {
        // Example: tile y 3 gives -300; with an IsometricOffset of 5 and an original order of 12,
        // the new order is -300 + 5 + 12 = -283. Rows are 100 apart, so combined offsets of 100 or
        // more reach into a neighbouring row's range.
        int tileOffset = this.tile.y * -100;
        for(int i=0; i<this.renderers.Count; i++) {
            IsometricOffset offsetRef = this.offsets[i];
            int offset = (offsetRef == null) ? 0 : offsetRef.Offset;
            int newOrder = (tileOffset + offset + this.siblingOffsets[i]);
            // A renderer destroyed since capture compares equal to null in Unity and is skipped.
            if(this.renderers[i] != null) {
                this.renderers[i].sortingOrder = newOrder;
            }
        }
    }


}
