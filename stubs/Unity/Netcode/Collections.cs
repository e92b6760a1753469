// Stand-in for Unity.Collections, written for this project: the Allocator enum and the three
// fixed-size UTF-8 strings the game stores in NetworkVariables and match reports. Each keeps at
// most its byte capacity (29, 61, 125 UTF-8 bytes), cut at a character boundary.
using System;
using System.Text;

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp, with Unity's value 2, exists in this stub; the Allocator in Unity.Collections
    /// also defines None, TempJob and Persistent, among others.
    /// </summary>
    public enum Allocator { Temp = 2 }

    internal static class FixedText
    {
        internal static string Truncate(string s, int capacity)
        {
            if (string.IsNullOrEmpty(s)) return "";
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            if (bytes.Length <= capacity) return s;
            int cut = capacity;
            while (cut > 0 && (bytes[cut] & 0xC0) == 0x80) cut--; // do not split a character
            return Encoding.UTF8.GetString(bytes, 0, cut);
        }
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        public const int UTF8MaxLengthInBytes = 29;
        private string m_Value;
        public FixedString32Bytes(string source) { m_Value = FixedText.Truncate(source, UTF8MaxLengthInBytes); }
        public static implicit operator FixedString32Bytes(string s) { return new FixedString32Bytes(s); }
        public override string ToString() { return m_Value ?? ""; }
        public bool Equals(FixedString32Bytes other) { return ToString() == other.ToString(); }
        public override bool Equals(object obj) { return obj is FixedString32Bytes o && Equals(o); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) { return a.Equals(b); }
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) { return !a.Equals(b); }
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        private string m_Value;
        public FixedString64Bytes(string source) { m_Value = FixedText.Truncate(source, UTF8MaxLengthInBytes); }
        public static implicit operator FixedString64Bytes(string s) { return new FixedString64Bytes(s); }
        public override string ToString() { return m_Value ?? ""; }
        public bool Equals(FixedString64Bytes other) { return ToString() == other.ToString(); }
        public override bool Equals(object obj) { return obj is FixedString64Bytes o && Equals(o); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) { return a.Equals(b); }
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) { return !a.Equals(b); }
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        public const int UTF8MaxLengthInBytes = 125;
        private string m_Value;
        public FixedString128Bytes(string source) { m_Value = FixedText.Truncate(source, UTF8MaxLengthInBytes); }
        public static implicit operator FixedString128Bytes(string s) { return new FixedString128Bytes(s); }
        public override string ToString() { return m_Value ?? ""; }
        public bool Equals(FixedString128Bytes other) { return ToString() == other.ToString(); }
        public override bool Equals(object obj) { return obj is FixedString128Bytes o && Equals(o); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) { return a.Equals(b); }
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) { return !a.Equals(b); }
    }
}
