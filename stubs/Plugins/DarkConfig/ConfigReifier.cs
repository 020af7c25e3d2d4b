// Stand-in replacement for the DarkConfig library: ConfigReifier, filling objects from a DocNode by reflection (written for this project on YamlDotNet).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DarkConfig {
    [Flags]
    public enum ConfigOptions {
        /// <summary>Extra doc keys without a matching field are ignored; fields may be missing unless mandatory.</summary>
        None = 0,
        /// <summary>Strict: a doc key that matches no field is an error. Missing fields are treated as with None.</summary>
        IsHardReify = 1,
    }

    public static class ConfigReifier {
        /// <summary>Options used by SetFieldsOnObject, DocNode.As and Config.Apply.</summary>
        public static ConfigOptions DefaultOptions { get; set; } = ConfigOptions.None;

        /// <summary>Sets obj to the value read from doc. The type's static FromDoc(existing, doc) is used when it has one;
        /// a null class reference is replaced by a new instance; an existing object is updated in place.</summary>
        public static void Reify<T>(ref T obj, DocNode doc, ConfigOptions options) {
            Type type = obj != null && !typeof(T).IsValueType ? obj.GetType() : typeof(T);
            obj = (T)ReadValue(type, obj, doc, options);
        }

        /// <summary>Sets the fields of obj (created when null) from the keys of a dictionary doc, without calling the
        /// type's own FromDoc, using DefaultOptions.</summary>
        public static void SetFieldsOnObject<T>(ref T obj, DocNode doc) {
            object boxed = obj != null ? obj : CreateInstance(typeof(T), doc);
            SetFields(boxed, doc, DefaultOptions);
            obj = (T)boxed;
        }

        internal static object ReadValue(Type type, object existing, DocNode doc, ConfigOptions options) {
            MethodInfo fromDoc = FromDocs.GetOrAdd(type, FindFromDoc);
            if (fromDoc != null) {
                return fromDoc.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { existing, doc }, null);
            }

            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) {
                return doc.Type == DocNodeType.Scalar && doc.IsNull ? null : ReadValue(underlying, null, doc, options);
            }
            if (type == typeof(string)) {
                return doc.Type == DocNodeType.Scalar && doc.IsNull ? null : ParseScalar(type, ScalarOf(doc, type), doc);
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan)) {
                return ParseScalar(type, ScalarOf(doc, type), doc);
            }
            if (!type.IsValueType && doc.Type == DocNodeType.Scalar && doc.IsNull) {
                return null;
            }

            if (type.IsArray) {
                Type elementType = type.GetElementType();
                List<DocNode> items = ListOf(doc, type);
                Array array = Array.CreateInstance(elementType, items.Count);
                for (int i = 0; i < items.Count; i++) {
                    array.SetValue(ReadValue(elementType, null, items[i], options), i);
                }
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
                Type elementType = type.GetGenericArguments()[0];
                List<DocNode> items = ListOf(doc, type);
                var list = (IList)Activator.CreateInstance(type, items.Count);
                foreach (DocNode item in items) {
                    list.Add(ReadValue(elementType, null, item, options));
                }
                return list;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
                Type[] args = type.GetGenericArguments();
                if (doc.Type != DocNodeType.Dictionary) {
                    throw Error(doc, "expected a Dictionary for " + TypeName(type) + ", got a " + doc.Type);
                }
                var dict = (IDictionary)Activator.CreateInstance(type);
                foreach (var pair in doc.Pairs) {
                    object key = ParseScalar(args[0], pair.Key, pair.Value);
                    dict[key] = ReadValue(args[1], null, pair.Value, options);
                }
                return dict;
            }

            object target = existing != null ? existing : CreateInstance(type, doc);
            SetFields(target, doc, options);
            return target;
        }

        static void SetFields(object target, DocNode doc, ConfigOptions options) {
            Type type = target.GetType();
            if (doc.Type != DocNodeType.Dictionary) {
                throw Error(doc, "expected a Dictionary to set the fields of " + TypeName(type) + ", got a " + doc.Type);
            }
            Member[] members = Members.GetOrAdd(type, FindMembers);
            foreach (Member member in members) {
                DocNode child;
                if (doc.TryGetValue(member.Field.Name, out child)) {
                    object current = member.Field.GetValue(target);
                    member.Field.SetValue(target, ReadValue(member.Field.FieldType, current, child, options));
                }
                else if (member.Mandatory) {
                    throw Error(doc, "missing mandatory field '" + member.Field.Name + "' of " + TypeName(type));
                }
            }
            if ((options & ConfigOptions.IsHardReify) != 0) {
                foreach (var pair in doc.Pairs) {
                    if (Array.FindIndex(members, m => m.Field.Name == pair.Key) < 0) {
                        throw Error(pair.Value, "key '" + pair.Key + "' matches no field of " + TypeName(type));
                    }
                }
            }
        }

        static object ParseScalar(Type type, string text, DocNode doc) {
            try {
                if (type == typeof(string)) return text;
                if (type == typeof(bool)) return ParseBool(text);
                if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
                if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(TimeSpan)) {
                    TimeSpan span;
                    // As in the game's TimeSpanFromDoc: an unparsable string gives TimeSpan.Zero.
                    TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out span);
                    return span;
                }
                if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException) {
                throw Error(doc, "cannot read '" + text + "' as " + TypeName(type) + ": " + e.Message);
            }
            throw Error(doc, "cannot read a scalar as " + TypeName(type));
        }

        static bool ParseBool(string text) {
            switch (text.Trim().ToLowerInvariant()) {
                case "true": case "yes": case "on": case "1": return true;
                case "false": case "no": case "off": case "0": return false;
                default: throw new FormatException("not a boolean");
            }
        }

        static string ScalarOf(DocNode doc, Type type) {
            if (doc.Type != DocNodeType.Scalar) {
                throw Error(doc, "expected a Scalar for " + TypeName(type) + ", got a " + doc.Type);
            }
            return doc.StringValue;
        }

        static List<DocNode> ListOf(DocNode doc, Type type) {
            if (doc.Type != DocNodeType.List) {
                throw Error(doc, "expected a List for " + TypeName(type) + ", got a " + doc.Type);
            }
            return doc.Items;
        }

        static object CreateInstance(Type type, DocNode doc) {
            if (type.IsAbstract || type.IsInterface) {
                throw Error(doc, "cannot create an instance of abstract type " + TypeName(type));
            }
            return Activator.CreateInstance(type, true);
        }

        static Exception Error(DocNode doc, string message) {
            return new FormatException(doc.SourceInformation + ": " + message);
        }

        static string TypeName(Type type) {
            return type.FullName ?? type.Name;
        }

        // ---- reflection, cached per type ----

        sealed class Member {
            public FieldInfo Field;
            public bool Mandatory;
        }

        static readonly ConcurrentDictionary<Type, MethodInfo> FromDocs = new ConcurrentDictionary<Type, MethodInfo>();
        static readonly ConcurrentDictionary<Type, Member[]> Members = new ConcurrentDictionary<Type, Member[]>();

        /// <summary>A static, non-generic FromDoc(T-or-base existing, DocNode doc) declared on the type itself,
        /// returning the type (or object).</summary>
        static MethodInfo FindFromDoc(Type type) {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
            foreach (MethodInfo method in type.GetMethods(flags)) {
                if (method.Name != "FromDoc" || method.IsGenericMethodDefinition) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 2
                    && parameters[0].ParameterType.IsAssignableFrom(type)
                    && parameters[1].ParameterType == typeof(DocNode)
                    && (type.IsAssignableFrom(method.ReturnType) || method.ReturnType == typeof(object))) {
                    return method;
                }
            }
            return null;
        }

        /// <summary>Instance fields (public or not, base classes first), minus [ConfigIgnore], readonly and compiler-generated ones.
        /// Mandatory: the field's own attribute, else the nearest class attribute, else not mandatory.</summary>
        static Member[] FindMembers(Type type) {
            bool classMandatory = false;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType) {
                if (t.IsDefined(typeof(ConfigMandatoryAttribute), false)) { classMandatory = true; break; }
                if (t.IsDefined(typeof(ConfigAllowMissingAttribute), false)) { break; }
            }

            var hierarchy = new List<Type>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType) {
                hierarchy.Insert(0, t);
            }
            var byName = new Dictionary<string, int>();
            var members = new List<Member>();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (Type t in hierarchy) {
                foreach (FieldInfo field in t.GetFields(flags)) {
                    if (field.IsInitOnly || field.IsDefined(typeof(ConfigIgnoreAttribute), false)
                        || field.IsDefined(typeof(CompilerGeneratedAttribute), false)) {
                        continue;
                    }
                    bool mandatory = field.IsDefined(typeof(ConfigMandatoryAttribute), false)
                        || (classMandatory && !field.IsDefined(typeof(ConfigAllowMissingAttribute), false));
                    var member = new Member { Field = field, Mandatory = mandatory };
                    int index;
                    if (byName.TryGetValue(field.Name, out index)) {
                        members[index] = member; // a derived field hides the base one
                    }
                    else {
                        byName[field.Name] = members.Count;
                        members.Add(member);
                    }
                }
            }
            return members.ToArray();
        }
    }
}
