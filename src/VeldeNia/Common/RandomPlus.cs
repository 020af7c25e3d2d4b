using System.Collections.Generic;

namespace VeldeNia.Common
{
    public static class RandomPlus
    {
        /// <summary>
        /// A uniformly chosen element, drawn from UnityEngine.Random; the default value for an
        /// empty list.
        /// </summary>
        public static T Choose<T>(IList<T> items)
        {
            if (items == null || items.Count == 0)
            {
                return default(T);
            }
            return items[UnityEngine.Random.Range(0, items.Count)];
        }

        /// <summary>
        /// A uniformly chosen element, drawn from rng; the default value for an empty list.
        /// </summary>
        public static T Choose<T>(IList<T> items, System.Random rng)
        {
            if (items == null || items.Count == 0)
            {
                return default(T);
            }
            return items[rng.Next(items.Count)];
        }
    }
}
