/*
 * Reads a WWW request's text as JSON into a string-to-string dictionary via LitJson.
 */
using LitJson;
using System.Collections.Generic;
using UnityEngine;

namespace VeldeNia.Common {
    public static class WWWExtensions {
        public static Dictionary<string, string> JSON2Dic(this WWW request) {
            return JsonMapper.ToObject<Dictionary<string, string>>(request.text);
        }
    }
}
