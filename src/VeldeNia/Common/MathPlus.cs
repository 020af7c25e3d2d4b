namespace VeldeNia.Common
{
    public static class MathPlus
    {
        /// <summary>
        /// Maps value from the range inMin..inMax onto outMin..outMax. Values outside the input
        /// range are clamped to its ends, so the result always lies between outMin and outMax.
        /// </summary>
        public static float MapValue(float value, float inMin, float inMax, float outMin, float outMax)
        {
            if (inMax == inMin)
            {
                return value < inMin ? outMin : outMax;
            }

            float t = (value - inMin) / (inMax - inMin);
            if (t < 0f)
            {
                t = 0f;
            }
            else if (t > 1f)
            {
                t = 1f;
            }
            return outMin + (outMax - outMin) * t;
        }
    }
}
