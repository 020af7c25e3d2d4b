/*
 * Holds a value with a weight that sorts heaviest first, and adapts Unity's global random source
 * to the RandomGenerator interface.
 */
using System;
using UnityEngine.UI;
using UnityEngine;
using VeldeNia.Common;

public class WeightedPair<T> : IComparable<WeightedPair<T>> {
  public T Value;
  public float Weight;

  /// <summary>
  /// Compares the other weight against this one, so an ascending sort puts larger weights first.
  /// </summary>
  public int CompareTo(WeightedPair<T> other) {
    if (other == null)
      return 1;
    else
      return other.Weight.CompareTo(Weight);
  }
}

public struct UnityRandomGenerator : RandomGenerator {
  public float GetNextFloat() {
    return UnityEngine.Random.value;
  }

  public int GetNext(int upperBoundExc) {
    return UnityEngine.Random.Range(0, upperBoundExc);
  }
}
