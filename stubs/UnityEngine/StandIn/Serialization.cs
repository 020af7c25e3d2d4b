// Stand-in for what Unity's editor and deserializer would have set on a component (written for
// this project): each serialized field still unset gets (1) its value from
// Resources/Serialized/<TypeName>.json, (2) else the SingletonBehaviour instance or a component
// of its type up the parent chain, (3) else a blank object of its type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine.StandIn
{
    public static class Serialization
    {
        const int MaxDepth = 10;
        static readonly Dictionary<string, JsonElement?> jsonCache = new Dictionary<string, JsonElement?>();
        [ThreadStatic] static int depth;

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            if (f.Name.Contains("<")) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            var chain = new List<Type>();
            for (var cur = t; cur != null && cur != typeof(MonoBehaviour) && cur != typeof(ScriptableObject) && cur != typeof(Object) && cur != typeof(object); cur = cur.BaseType) chain.Insert(0, cur);
            foreach (var c in chain)
                foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) yield return f;
        }

        static JsonElement? LoadJson(Type t)
        {
            if (jsonCache.TryGetValue(t.Name, out var cached)) return cached;
            var path = Path.Combine(Resources.RootPath, "Serialized", t.Name + ".json");
            JsonElement? result = null;
            if (File.Exists(path)) result = JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone();
            jsonCache[t.Name] = result;
            return result;
        }


        static void Fill(object target, GameObject host, JsonElement? json)
        {
            if (depth > MaxDepth) return;
            depth++;
            try
            {
                foreach (var f in SerializedFields(target.GetType()))
                {
                    if (json.HasValue && json.Value.ValueKind == JsonValueKind.Object && json.Value.TryGetProperty(f.Name, out var jv))
                    {
                        f.SetValue(target, FromJson(jv, f.FieldType, host, f.Name, f.GetValue(target)));
                        continue;
                    }
                    var value = f.GetValue(target);
                    var blank = Blank(f.FieldType, value, host, f.Name);
                    if (!ReferenceEquals(blank, value)) f.SetValue(target, blank);
                }
            }
            finally { depth--; }
        }

        static bool IsSerializableClass(Type t)
        {
            return t.IsClass && !typeof(Object).IsAssignableFrom(t) && t != typeof(string) && t.IsSerializable && !t.IsAbstract
                && !typeof(IDictionary).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null;
        }

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        static object Blank(Type t, object value, GameObject host, string fieldName)
        {
            if (t == typeof(string)) return value ?? "";
            var elem = ElementType(t);
            if (elem != null)
            {
                var count = value == null ? 0 : ((ICollection)value).Count;
                if (count > 0) return value;
                var items = new List<object>();
                if (typeof(Object).IsAssignableFrom(elem)) { var one = MakeReference(elem, host, fieldName); if (one != null) items.Add(one); }
                return MakeCollection(t, elem, items);
            }
            if (typeof(Object).IsAssignableFrom(t)) return value is Object o && o ? value : MakeReference(t, host, fieldName);
            if (IsSerializableClass(t))
            {
                var n = value ?? Activator.CreateInstance(t);
                Fill(n, host, null);
                return n;
            }
            return value;
        }

        static object MakeCollection(Type t, Type elem, List<object> items)
        {
            if (t.IsArray)
            {
                var arr = Array.CreateInstance(elem, items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                return arr;
            }
            var list = (IList)Activator.CreateInstance(t);
            foreach (var i in items) list.Add(i);
            return list;
        }

        internal static bool IsSingletonType(Type t)
        {
            for (var cur = t; cur != null; cur = cur.BaseType)
                if (cur.IsGenericType && cur.GetGenericTypeDefinition().Name.StartsWith("SingletonBehaviour")) return true;
            return false;
        }

        /// <summary>A field named for a prefab refers to an asset, kept out of the scene (inactive,
        /// so it never wakes); any other object is a child of the object that holds the field.
        /// Its values may say otherwise: "$asset": true or false.</summary>
        static Transform ParentFor(GameObject host, string fieldName, JsonElement? json)
        {
            bool asset = json.HasValue && json.Value.ValueKind == JsonValueKind.Object && json.Value.TryGetProperty("$asset", out var a)
                ? a.ValueKind == JsonValueKind.True : fieldName.EndsWith("prefab", StringComparison.OrdinalIgnoreCase);
            return asset ? Placeholders.PrefabRoot : host.transform;
        }

        static Object MakeReference(Type t, GameObject host, string fieldName, JsonElement? json = null)
        {
            if (t.IsInterface) return null;
            if (typeof(Component).IsAssignableFrom(t))
            {
                if (!json.HasValue)
                {
                    if (IsSingletonType(t))
                    {
                        var existing = Runtime.AllGameObjects().SelectMany(g => g.components).FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
                        if (existing != null) return existing;
                    }
                    for (var p = host.transform; p != null; p = p.parent)
                    {
                        var found = p.gameObject.GetOwnComponent(t);
                        if (found != null) return found;
                    }
                }
                if (depth >= MaxDepth || t.IsAbstract) return null;
                // Blank objects get a RectTransform, which is also a Transform: UI code casts to it.
                var child = new GameObject(fieldName, typeof(RectTransform));
                child.placeholder = true;
                child.transform.SetParent(ParentFor(host, fieldName, json), false);
                SetActiveFromJson(child, json);
                if (t == typeof(Transform) || t == typeof(RectTransform)) { AddSceneContent(child, json); return child.transform; }
                return Runtime.AddComponentWith(child, t, json);
            }
            if (t.IsAbstract) return null;
            if (t == typeof(GameObject))
            {
                var go = new GameObject(fieldName, typeof(RectTransform));
                go.placeholder = true;
                go.transform.SetParent(ParentFor(host, fieldName, json), false);
                SetActiveFromJson(go, json);
                AddSceneContent(go, json);
                // An object whose components the values list is what it says: no more are added.
                if (json.HasValue && json.Value.ValueKind == JsonValueKind.Object && json.Value.TryGetProperty("$components", out _)) go.placeholder = false;
                return go;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(t))
            {
                var so = ScriptableObject.CreateInstance(t);
                Fill(so, host, json ?? LoadJson(t));
                return so;
            }
            var blank = (Object)Activator.CreateInstance(t, true);
            blank.name = fieldName;
            return blank;
        }

        /// <summary>What the editor put on an object beyond its fields: "$tag", "$components" (more
        /// components, each filled from its own values file) and "$children" (named child objects,
        /// each an object of the same form).</summary>
        internal static void AddSceneContent(GameObject go, JsonElement? json)
        {
            var children = AddChildren(go, json);
            AddComponents(go, json);
            FillChildren(children);
        }

        static void AddComponents(GameObject go, JsonElement? json)
        {
            if (!json.HasValue || json.Value.ValueKind != JsonValueKind.Object) return;
            if (json.Value.TryGetProperty("$tag", out var tag)) go.tag = tag.GetString();
            if (json.Value.TryGetProperty("$components", out var comps))
                foreach (var entry in comps.EnumerateArray())
                {
                    if (entry.ValueKind == JsonValueKind.String) Runtime.AddComponent(go, FindType(entry.GetString()), true);
                    else Runtime.AddComponentWith(go, FindType(entry.GetProperty("$type").GetString()), entry);
                }
        }

        /// <summary>The named children, made in order; their content comes with FillChildren.</summary>
        static List<(GameObject, JsonElement)> AddChildren(GameObject go, JsonElement? json)
        {
            var made = new List<(GameObject, JsonElement)>();
            if (!json.HasValue || json.Value.ValueKind != JsonValueKind.Object) return made;
            if (json.Value.TryGetProperty("$children", out var children))
                foreach (var child in children.EnumerateObject())
                {
                    var c = new GameObject(child.Name, typeof(RectTransform));
                    c.transform.SetParent(go.transform, false);
                    SetActiveFromJson(c, child.Value);
                    made.Add((c, child.Value));
                }
            return made;
        }

        static void FillChildren(List<(GameObject, JsonElement)> children)
        {
            foreach (var (c, json) in children) AddSceneContent(c, json);
        }

        static Type FindType(string name, Type of = null)
        {
            of = of ?? typeof(Component);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var t in asm.GetTypes())
                    if (t.Name == name && of.IsAssignableFrom(t)) return t;
            throw new ArgumentException("No " + of.Name + " type " + name);
        }

        /// <summary>"$active": false in an object's values: the editor saved it inactive.</summary>
        static void SetActiveFromJson(GameObject go, JsonElement? json)
        {
            if (json.HasValue && json.Value.ValueKind == JsonValueKind.Object && json.Value.TryGetProperty("$active", out var a) && a.ValueKind == JsonValueKind.False)
                go.SetActive(false);
        }

        /// <summary>An asset loaded from Resources: its fields by the same rule.</summary>
        internal static void FillAsset(ScriptableObject so)
        {
            Fill(so, Placeholders.PrefabRoot.gameObject, LoadJson(so.GetType()));
        }

        internal static void FillWith(Component c, JsonElement? json)
        {
            var values = json ?? LoadJson(c.GetType());
            // The named children exist before blank fields are made, so they come first in order
            // and a field can name one of them ("$ref"); the listed components come before the
            // children's content, whose fields may look up the parent chain for them.
            var children = AddChildren(c.gameObject, values);
            AddComponents(c.gameObject, values);
            FillChildren(children);
            Fill(c, c.gameObject, values);
        }

        static object FromJson(JsonElement j, Type t, GameObject host, string name, object current)
        {
            if (j.ValueKind == JsonValueKind.Null) return null;
            if (t == typeof(string)) return j.ValueKind == JsonValueKind.String ? j.GetString() : j.GetRawText();
            if (t == typeof(bool)) return j.ValueKind == JsonValueKind.True;
            if (t.IsEnum) return j.ValueKind == JsonValueKind.String ? Enum.Parse(t, j.GetString()) : Enum.ToObject(t, j.GetInt32());
            if (t.IsPrimitive) return Convert.ChangeType(j.GetDouble(), t);
            if (t == typeof(decimal)) return j.GetDecimal();
            if (j.ValueKind == JsonValueKind.String)
            {
                // A type the editor shows as text, such as an obscured string: its conversion from string.
                var convert = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == t && m.GetParameters()[0].ParameterType == typeof(string));
                if (convert != null) return convert.Invoke(null, new object[] { j.GetString() });
            }
            var elem = ElementType(t);
            if (elem != null)
            {
                var items = j.EnumerateArray().Select((e, i) => FromJson(e, elem, host, name + i, null)).ToList();
                return MakeCollection(t, elem, items);
            }
            if ((typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject)) && j.ValueKind == JsonValueKind.Object && j.TryGetProperty("$ref", out var r))
            {
                // The same object or component as another entry: {"$ref": "<path of a child of the holder>"}.
                var found = host.transform.Find(r.GetString()).gameObject;
                return t == typeof(GameObject) ? found : found.GetOwnComponent(t);
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                // A field whose value the editor set to a subclass of its type names it: {"$type": "..."}.
                if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("$type", out var sub)) t = FindType(sub.GetString(), t);
                return MakeReference(t, host, name, j);
            }
            if (typeof(Events.UnityEventBase).IsAssignableFrom(t) && j.TryGetProperty("$calls", out var calls))
            {
                var ev = (Events.UnityEventBase)(current ?? Activator.CreateInstance(t, true));
                foreach (var call in calls.EnumerateArray())
                    ev.persistentCalls.Add((Target(host, call.GetProperty("target").GetString()), call.GetProperty("method").GetString(),
                        call.TryGetProperty("argument", out var a) ? Argument(host, a) : null));
                return ev;
            }
            if (t == typeof(Vector2)) return new Vector2(Num(j, "x"), Num(j, "y"));
            if (t == typeof(Vector3)) return new Vector3(Num(j, "x"), Num(j, "y"), Num(j, "z"));
            if (t == typeof(Color)) return new Color(Num(j, "r"), Num(j, "g"), Num(j, "b"), j.TryGetProperty("a", out _) ? Num(j, "a") : 1f);
            var obj = current ?? Activator.CreateInstance(t, true);
            Fill(obj, host, j);
            return obj;
        }

        /// <summary>A call's argument: text, a number, or an object ({"$object": target}).</summary>
        static object Argument(GameObject host, JsonElement a)
        {
            if (a.ValueKind == JsonValueKind.Object) return Target(host, a.GetProperty("$object").GetString());
            return a.ValueKind == JsonValueKind.String ? a.GetString() : a.GetRawText();
        }

        /// <summary>"." is the object holding the event, ".." its parent; anything else a scene path.</summary>
        static object Target(GameObject host, string target)
        {
            if (target == ".") return host;
            if (target == "..") return host.transform.parent.gameObject;
            return target;
        }

        static float Num(JsonElement j, string key) { return j.TryGetProperty(key, out var v) ? v.GetSingle() : 0f; }
    }
}
