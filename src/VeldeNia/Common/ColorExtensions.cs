using UnityEngine;

namespace VeldeNia.Common
{
    public static class ColorExtensions
    {
        /// <summary>
        /// The same colour with alpha a.
        /// </summary>
        public static Color SetA(this Color color, float a)
        {
            color.a = a;
            return color;
        }
    }
}
