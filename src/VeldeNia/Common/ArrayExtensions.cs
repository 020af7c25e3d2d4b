namespace VeldeNia.Common
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Shuffles the array in place (Fisher-Yates), drawing from rng.
        /// </summary>
        public static void InPlaceShuffle<T>(this T[] items, RandomGenerator rng)
        {
            for (int i = items.Length - 1; i > 0; --i)
            {
                int j = rng.GetNext(i + 1);
                T swap = items[i];
                items[i] = items[j];
                items[j] = swap;
            }
        }
    }
}
