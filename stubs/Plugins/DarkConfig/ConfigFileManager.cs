// Stand-in replacement for the DarkConfig library: ConfigFileManager, YAML text to DocNode tree (written for this project on YamlDotNet).
using System;
using System.Collections.Generic;
using System.IO;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace DarkConfig {
    public static class ConfigFileManager {
        /// <summary>Parses YAML text; the first document becomes the root node (an empty dictionary when there is none).
        /// filename is only used in error messages.</summary>
        public static DocNode LoadDocFromString(string contents, string filename) {
            var stream = new YamlStream();
            try {
                stream.Load(new StringReader(contents ?? string.Empty));
            }
            catch (YamlException e) {
                throw new FormatException(filename + ": YAML error at line " + e.Start.Line + ": " + e.Message, e);
            }
            catch (InvalidOperationException e) {
                // YamlDotNet's scanner throws this on some malformed input (e.g. an unclosed flow list).
                throw new FormatException(filename + ": malformed YAML: " + e.Message, e);
            }
            if (stream.Documents.Count == 0) {
                return new DocNode(new List<KeyValuePair<string, DocNode>>(), filename);
            }
            return Convert(stream.Documents[0].RootNode, filename);
        }

        static DocNode Convert(YamlNode node, string filename) {
            string source = filename + ":" + node.Start.Line;
            switch (node) {
                case YamlScalarNode scalar: {
                    string value = scalar.Value ?? string.Empty;
                    bool isNull = scalar.Style == ScalarStyle.Plain
                        && (value.Length == 0 || value == "~" || value == "null" || value == "Null" || value == "NULL");
                    return new DocNode(value, isNull, source);
                }
                case YamlSequenceNode sequence: {
                    var items = new List<DocNode>(sequence.Children.Count);
                    foreach (var child in sequence.Children) {
                        items.Add(Convert(child, filename));
                    }
                    return new DocNode(items, source);
                }
                case YamlMappingNode mapping: {
                    var pairs = new List<KeyValuePair<string, DocNode>>(mapping.Children.Count);
                    foreach (var child in mapping.Children) {
                        var key = child.Key as YamlScalarNode;
                        if (key == null) {
                            throw new FormatException(filename + ":" + child.Key.Start.Line + ": dictionary keys must be scalars");
                        }
                        pairs.Add(new KeyValuePair<string, DocNode>(key.Value ?? string.Empty, Convert(child.Value, filename)));
                    }
                    return new DocNode(pairs, source);
                }
                default:
                    throw new FormatException(source + ": unsupported YAML node " + node.NodeType);
            }
        }
    }
}
