/*
 * Sets the grid's horizontal spacing every frame from the screen aspect ratio, including in edit
 * mode. For example, 1920x1080 gives 1.78, which is at or above a minWideAspectRatio of 1.5 and so
 * uses shortXSpacing.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[RequireComponent(typeof(GridLayoutGroup))]
class FoldGridBasedOnHeight : MonoBehaviour
{
    private GridLayoutGroup grid;

    [SerializeField]
    private float minWideAspectRatio;

    [SerializeField]
    private float tallXSpacing;

    [SerializeField]
    private float shortXSpacing;

    void Update()
    {
        // The grid is fetched lazily because in edit mode Update can run without Awake.
        if (grid == null)
        {
            grid = GetComponent<GridLayoutGroup>();
        }

        float wideness = (float)Screen.width / Screen.height;

        bool isLinear = wideness >= minWideAspectRatio;

        float targetSpacingX = isLinear
                               ? shortXSpacing
                               : tallXSpacing;

        grid.spacing = new Vector2(targetSpacingX, grid.spacing.y);
    }
}
