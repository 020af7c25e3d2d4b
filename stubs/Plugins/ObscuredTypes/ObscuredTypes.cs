// Stand-in for the Anti-Cheat Toolkit's obscured types (written for this project): ObscuredInt, ObscuredBool and ObscuredString keep their value XOR-ed with a random per-instance key.
using System;
using UnityEngine;

namespace CodeStage.AntiCheat.ObscuredTypes
{
    static class CryptoKey
    {
        internal static int New() { return System.Random.Shared.Next(1, int.MaxValue); }
    }

    /// <summary>An int held encrypted; default(ObscuredInt) is 0.</summary>
    public struct ObscuredInt
    {
        readonly int key, hidden;
        ObscuredInt(int value) { key = CryptoKey.New(); hidden = value ^ key; }
        public static implicit operator ObscuredInt(int value) { return new ObscuredInt(value); }
        public static implicit operator int(ObscuredInt value) { return value.hidden ^ value.key; }
    }

    /// <summary>A bool held encrypted; default(ObscuredBool) is false.</summary>
    public struct ObscuredBool
    {
        readonly int key, hidden;
        ObscuredBool(bool value) { key = CryptoKey.New(); hidden = (value ? 1 : 0) ^ key; }
        public static implicit operator ObscuredBool(bool value) { return new ObscuredBool(value); }
        public static implicit operator bool(ObscuredBool value) { return (value.hidden ^ value.key) != 0; }
    }

    /// <summary>A string held encrypted; null converts to and from a null reference. It is a
    /// serialized field of a ScriptableObject: its serialized form is hiddenValue with cryptoKey
    /// (a cryptoKey of 0 leaves hiddenValue as the plain text).</summary>
    [Serializable]
    public sealed class ObscuredString
    {
        [SerializeField] string hiddenValue;
        [SerializeField] int cryptoKey;

        /// <summary>The empty string (the form a serializer creates before filling the fields).</summary>
        public ObscuredString() : this("") { }
        ObscuredString(string value) { cryptoKey = CryptoKey.New(); hiddenValue = Xor(value, cryptoKey); }

        static string Xor(string s, int key)
        {
            if (s == null) return null;
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++) chars[i] = (char)(chars[i] ^ (ushort)(key >> ((i & 1) << 4)));
            return new string(chars);
        }

        public static implicit operator ObscuredString(string value) { return value == null ? null : new ObscuredString(value); }
        public static implicit operator string(ObscuredString value) { return value == null ? null : Xor(value.hiddenValue, value.cryptoKey); }
    }
}
