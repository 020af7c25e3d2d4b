// Stand-in replacement for the DarkConfig library: DocNode, the parsed YAML tree (written for this project on YamlDotNet).
using System;
using System.Collections.Generic;

namespace DarkConfig {
    public enum DocNodeType { Dictionary, List, Scalar }

    /// <summary>One node of a parsed config document: a scalar string, a list of nodes, or an ordered string-keyed dictionary of nodes.</summary>
    public sealed class DocNode {
        readonly string scalar;
        readonly List<DocNode> items;
        readonly List<KeyValuePair<string, DocNode>> pairs;
        readonly Dictionary<string, DocNode> byKey;

        internal DocNode(string value, bool isNull, string source) {
            Type = DocNodeType.Scalar;
            scalar = value ?? string.Empty;
            IsNull = isNull;
            SourceInformation = source;
        }

        internal DocNode(List<DocNode> items, string source) {
            Type = DocNodeType.List;
            this.items = items;
            SourceInformation = source;
        }

        internal DocNode(List<KeyValuePair<string, DocNode>> pairs, string source) {
            Type = DocNodeType.Dictionary;
            this.pairs = pairs;
            byKey = new Dictionary<string, DocNode>(pairs.Count);
            foreach (var pair in pairs) {
                byKey[pair.Key] = pair.Value;
            }
            SourceInformation = source;
        }

        public DocNodeType Type { get; }

        /// <summary>True for a plain YAML null scalar (empty, ~ or null).</summary>
        internal bool IsNull { get; }

        /// <summary>"file:line" of the node, for error messages.</summary>
        internal string SourceInformation { get; }

        public string StringValue {
            get { Expect(DocNodeType.Scalar, "StringValue"); return scalar; }
        }

        /// <summary>Number of items of a list, or of key/value pairs of a dictionary.</summary>
        public int Count {
            get {
                if (Type == DocNodeType.List) return items.Count;
                if (Type == DocNodeType.Dictionary) return pairs.Count;
                throw Error("Count is not available on a Scalar node");
            }
        }

        public DocNode this[int index] {
            get {
                Expect(DocNodeType.List, "int indexer");
                if (index < 0 || index >= items.Count) {
                    throw new IndexOutOfRangeException(SourceInformation + ": index " + index + " is out of range of a list of " + items.Count);
                }
                return items[index];
            }
        }

        public DocNode this[string key] {
            get {
                Expect(DocNodeType.Dictionary, "string indexer");
                DocNode value;
                if (!byKey.TryGetValue(key, out value)) {
                    throw new KeyNotFoundException(SourceInformation + ": no key '" + key + "' in this dictionary");
                }
                return value;
            }
        }

        public bool ContainsKey(string key) {
            Expect(DocNodeType.Dictionary, "ContainsKey");
            return byKey.ContainsKey(key);
        }

        /// <summary>The key/value pairs of a dictionary node, in document order.</summary>
        public IEnumerable<KeyValuePair<string, DocNode>> Pairs {
            get { Expect(DocNodeType.Dictionary, "Pairs"); return pairs; }
        }

        /// <summary>Builds a new T from this node with ConfigReifier and the default options.</summary>
        public T As<T>() {
            T obj = default(T);
            ConfigReifier.Reify(ref obj, this, ConfigReifier.DefaultOptions);
            return obj;
        }

        internal bool TryGetValue(string key, out DocNode value) {
            return byKey.TryGetValue(key, out value);
        }

        internal List<DocNode> Items { get { return items; } }

        void Expect(DocNodeType type, string what) {
            if (Type != type) {
                throw Error(what + " needs a " + type + " node, but this node is a " + Type);
            }
        }

        Exception Error(string message) {
            return new InvalidOperationException(SourceInformation + ": " + message);
        }
    }
}
