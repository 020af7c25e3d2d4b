namespace VeldeNia.Common
{
    /// <summary>
    /// A source of random numbers.
    /// </summary>
    public interface RandomGenerator
    {
        /// <summary>
        /// A float from 0 to 1.
        /// </summary>
        float GetNextFloat();
        /// <summary>
        /// An int from 0 up to, not including, upperBoundExc.
        /// </summary>
        int GetNext(int upperBoundExc);
    }
}
