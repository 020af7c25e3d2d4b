/*
 * Keeps its game object only if the player's group in the named A/B test fits the configured rule.
 * Otherwise it destroys the object the first time test groups are reported.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

class VisibilityDependsOnABTest : MonoBehaviour
{
    enum VisibilityType { VisibleWhileInGroup, VisibleWhileNotInGroup }

    [SerializeField] string abTestName;
    [SerializeField] VisibilityType visibility;
    [SerializeField] string shownWhileInGroup;

    void Awake()
    {
        SingletonBehaviour<AlphaGame>.Instance.Tests.TestsUpdated += OnTestsUpdated;
    }

    void OnDestroy()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.Tests.TestsUpdated -= OnTestsUpdated;
        }
    }

    void OnTestsUpdated(IEnumerable<KeyValuePair<string, string>> tests)
    {
        // Example: with VisibleWhileNotInGroup, a player whose group equals shownWhileInGroup
        // loses the object.
        bool isShownWhileInGroup = SingletonBehaviour<AlphaGame>.Instance.Tests.GetGroup(abTestName) == shownWhileInGroup;
        bool isVisible = (isShownWhileInGroup && visibility == VisibilityType.VisibleWhileInGroup) ||
                            (!isShownWhileInGroup && visibility == VisibilityType.VisibleWhileNotInGroup);
        if (!isVisible)
            Destroy(gameObject);
    }
}
