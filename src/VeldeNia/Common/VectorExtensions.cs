using UnityEngine;

namespace VeldeNia.Common
{
    public static class VectorExtensions
    {
        /// <summary>
        /// The same vector with y replaced.
        /// </summary>
        public static Vector3 SetY(this Vector3 v, float y)
        {
            v.y = y;
            return v;
        }
    }
}
