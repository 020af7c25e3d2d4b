// Stand-in replacement for the DarkConfig library: Config.Apply, loading a config file from Resources onto an object (written for this project on YamlDotNet).
using System;
using System.IO;
using UnityEngine;

namespace DarkConfig {
    public static class Config {
        /// <summary>Reads the text asset at filename under Resources (tried first without its extension, as Unity names
        /// resources, then as given) and fills obj from it, through obj's type's FromDoc when it has one.</summary>
        public static void Apply(string filename, object obj) {
            if (obj == null) {
                throw new ArgumentNullException("obj");
            }
            string resourcePath = Path.ChangeExtension(filename, null);
            TextAsset asset = Resources.Load<TextAsset>(resourcePath);
            if (asset == null && resourcePath != filename) {
                asset = Resources.Load<TextAsset>(filename);
            }
            if (asset == null) {
                throw new FileNotFoundException("DarkConfig: no text asset under Resources for '" + filename + "'", filename);
            }
            DocNode doc = ConfigFileManager.LoadDocFromString(asset.text, filename);
            ConfigReifier.ReadValue(obj.GetType(), obj, doc, ConfigReifier.DefaultOptions);
        }
    }
}
