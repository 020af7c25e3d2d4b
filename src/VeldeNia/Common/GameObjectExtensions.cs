using System.Text;
using UnityEngine;

namespace VeldeNia.Common
{
    public static class GameObjectExtensions
    {
        /// <summary>
        /// Clones the object and returns the clone's component of type T (null if it has none).
        /// </summary>
        public static T InstantiateGetComp<T>(this GameObject prefab) where T : Component
        {
            GameObject clone = Object.Instantiate(prefab);
            return clone.GetComponent<T>();
        }

        /// <summary>
        /// Clones the component's object and returns the clone's component of type T.
        /// </summary>
        public static T InstantiateGetComp<T>(this Component prefab) where T : Component
        {
            return prefab.gameObject.InstantiateGetComp<T>();
        }

        /// <summary>
        /// The names from the scene root down to this object, joined by '/', e.g. "/Root/Menu/Ok".
        /// </summary>
        public static string GetScenePath(this GameObject go)
        {
            var path = new StringBuilder();
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                path.Insert(0, "/" + t.gameObject.name);
            }
            return path.ToString();
        }
    }
}
