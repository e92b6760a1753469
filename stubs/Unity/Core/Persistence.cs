// Stand-in for the Unity engine, written for this project: PlayerPrefs, kept in the file
// Application.persistentDataPath/PlayerPrefs.json, and JsonUtility, which follows Unity's
// serialization rules (public and [SerializeField] fields of serializable types, no properties,
// no dictionaries) over System.Text.Json's reader and writer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

#pragma warning disable SYSLIB0050 // Serializable and NonSerialized are what Unity's rules are about

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, int> s_Values;
        private static string s_LoadedFrom;

        /// <summary>
        /// Values live in a JSON file under persistentDataPath here, while Unity keeps them in a
        /// platform store such as the Windows registry or a macOS plist.
        /// </summary>
        private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        /// Read on first use, and again whenever persistentDataPath has changed.
        private static Dictionary<string, int> Values
        {
            get
            {
                string path = FilePath;
                if (s_Values == null || s_LoadedFrom != path) { s_Values = Load(path); s_LoadedFrom = path; }
                return s_Values;
            }
        }

        public static int GetInt(string key, int defaultValue) { return Values.TryGetValue(key, out int v) ? v : defaultValue; }

        /// <summary>
        /// The write to disk happens on every call here; Unity keeps set values in memory until
        /// Save is called or the application quits.
        /// </summary>
        public static void SetInt(string key, int value) { Values[key] = value; Save(); }

        /// Writes every key to the file (SetInt also saves at once).
        public static void Save()
        {
            var values = Values;
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                w.WriteStartObject("ints");
                foreach (var pair in values) w.WriteNumber(pair.Key, pair.Value);
                w.WriteEndObject();
                w.WriteEndObject();
            }
        }

        private static Dictionary<string, int> Load(string path)
        {
            var values = new Dictionary<string, int>();
            if (!File.Exists(path)) return values;
            try
            {
                using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return values;
                    foreach (var group in doc.RootElement.EnumerateObject())
                    {
                        if (group.Value.ValueKind != JsonValueKind.Object) continue;
                        foreach (var p in group.Value.EnumerateObject())
                        {
                            if (group.Name == "ints" && p.Value.TryGetInt32(out int i)) values[p.Name] = i;
                        }
                    }
                }
            }
            catch (JsonException e) { Debug.LogWarning("PlayerPrefs: unreadable " + path + ": " + e.Message); }
            return values;
        }

        /// Forgets the cached values; the next access reads the file again.
        internal static void Reset() { s_Values = null; s_LoadedFrom = null; }
    }

    public static class JsonUtility
    {
        private const int MaxDepth = 10; // Unity's limit for nested serializable classes

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (!IsComposite(t) && !(obj is Object)) return "{}";
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var stream = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(stream, options)) WriteObject(w, obj, 0);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// A new T made with its constructor (field initialisers), then the fields present in the JSON set.
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            var t = typeof(T);
            if (typeof(Object).IsAssignableFrom(t))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + t.Name + ".'");
            if (!IsComposite(t)) throw new ArgumentException("JSON can only be read into a serializable class or struct, not " + t.Name);
            object target = NewInstance(t);
            Populate(json, target);
            return (T)target;
        }

        private static void Populate(string json, object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadObject(doc.RootElement, target);
            }
        }

        // ---------------- which fields ----------------
        private static readonly Assembly s_Engine = typeof(JsonUtility).Assembly;
        private static readonly Dictionary<Type, List<FieldInfo>> s_Fields = new Dictionary<Type, List<FieldInfo>>();

        private static bool IsUnityStruct(Type t)
        {
            return t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) || t == typeof(Vector2Int)
                || t == typeof(Color) || t == typeof(Quaternion) || t == typeof(Rect);
        }

        private static bool IsSimple(Type t)
        {
            return (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr)) || t == typeof(string) || t.IsEnum;
        }

        /// A [Serializable] class or struct of the project (or a Unity value type), written as an object.
        private static bool IsComposite(Type t)
        {
            if (IsUnityStruct(t)) return true;
            if (IsSimple(t) || t.IsAbstract || t.IsInterface || t.IsArray || typeof(Object).IsAssignableFrom(t)) return false;
            if (typeof(IEnumerable).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == s_Engine || t.Assembly == typeof(object).Assembly) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        private static Type ElementType(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        private static bool IsSerializableType(Type t)
        {
            var et = ElementType(t);
            if (et != null) return IsSimple(et) || IsComposite(et); // no lists of lists
            return IsSimple(t) || IsComposite(t);
        }

        /// Public fields and [SerializeField] private ones, base class first; not static, readonly,
        /// const or [NonSerialized]; of a serializable type. Properties are never serialized.
        private static List<FieldInfo> Fields(Type t)
        {
            if (s_Fields.TryGetValue(t, out var cached)) return cached;
            var chain = new List<Type>();
            if (IsUnityStruct(t)) chain.Add(t);
            else for (var cur = t; cur != null && cur != typeof(object) && cur != typeof(ValueType) && cur.Assembly != s_Engine; cur = cur.BaseType) chain.Insert(0, cur);
            var list = new List<FieldInfo>();
            foreach (var cur in chain)
                foreach (var f in cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSerializableType(f.FieldType)) continue;
                    list.Add(f);
                }
            s_Fields[t] = list;
            return list;
        }

        private static object NewInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---------------- writing ----------------
        private static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (obj is Rect r)
            {
                WriteFloat(w, "x", r.x); WriteFloat(w, "y", r.y); WriteFloat(w, "width", r.width); WriteFloat(w, "height", r.height);
            }
            else if (depth <= MaxDepth)
                foreach (var f in Fields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth);
                }
            w.WriteEndObject();
        }

        private static void WriteFloat(Utf8JsonWriter w, string name, float v) { w.WritePropertyName(name); WriteValue(w, v, typeof(float), 0); }

        private static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (!double.IsFinite(d)) w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                else if (t == typeof(float)) w.WriteNumberValue((float)v);
                else w.WriteNumberValue(d);
                return;
            }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t == typeof(char)) { w.WriteNumberValue((int)(char)v); return; }
            if (t.IsEnum || t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            var et = ElementType(t);
            if (et != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (var x in (IEnumerable)v) WriteValue(w, x, et, depth);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? NewInstance(t), depth + 1); // a null nested object is written as a default one, as Unity does
        }

        // ---------------- reading ----------------
        private static void ReadObject(JsonElement e, object target)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out var p)) continue;
                if (TryRead(p, f.FieldType, f.GetValue(target), out var value)) f.SetValue(target, value);
            }
        }

        private static bool TryRead(JsonElement p, Type t, object current, out object value)
        {
            value = null;
            var kind = p.ValueKind;
            if (kind == JsonValueKind.Null || kind == JsonValueKind.Undefined) return false;
            if (t == typeof(string))
            {
                if (kind != JsonValueKind.String) return false;
                value = p.GetString(); return true;
            }
            if (t == typeof(bool))
            {
                if (kind == JsonValueKind.True || kind == JsonValueKind.False) { value = kind == JsonValueKind.True; return true; }
                if (kind == JsonValueKind.Number) { value = p.GetDouble() != 0; return true; }
                return false;
            }
            if (t == typeof(float) || t == typeof(double))
            {
                double d;
                if (kind == JsonValueKind.Number) d = p.GetDouble();
                else if (kind != JsonValueKind.String || !double.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
                value = t == typeof(float) ? (object)(float)d : d; return true;
            }
            if (t.IsEnum || t.IsPrimitive)
            {
                if (kind != JsonValueKind.Number) return false;
                try
                {
                    if (t == typeof(ulong)) { value = p.TryGetUInt64(out ulong u) ? u : (ulong)p.GetDouble(); return true; }
                    long n = p.TryGetInt64(out long l) ? l : (long)p.GetDouble();
                    if (t.IsEnum) value = Enum.ToObject(t, n);
                    else if (t == typeof(char)) value = (char)n;
                    else value = Convert.ChangeType(n, t, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (OverflowException) { return false; }
            }
            var et = ElementType(t);
            if (et != null)
            {
                if (kind != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (var x in p.EnumerateArray())
                    items.Add(TryRead(x, et, null, out var item) ? item : (et.IsValueType ? Activator.CreateInstance(et) : (et == typeof(string) ? "" : null)));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    value = arr;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var x in items) list.Add(x);
                    value = list;
                }
                return true;
            }
            if (kind != JsonValueKind.Object) return false;
            if (t == typeof(Rect))
            {
                var r = current is Rect cr ? cr : default(Rect);
                if (p.TryGetProperty("x", out var x) && x.ValueKind == JsonValueKind.Number) r.x = x.GetSingle();
                if (p.TryGetProperty("y", out var y) && y.ValueKind == JsonValueKind.Number) r.y = y.GetSingle();
                if (p.TryGetProperty("width", out var rw) && rw.ValueKind == JsonValueKind.Number) r.width = rw.GetSingle();
                if (p.TryGetProperty("height", out var rh) && rh.ValueKind == JsonValueKind.Number) r.height = rh.GetSingle();
                value = r; return true;
            }
            // A nested object present in the object already is filled in place, so fields missing
            // from the JSON keep their values; otherwise a new one is made with its constructor.
            object target = current ?? NewInstance(t);
            ReadObject(p, target);
            value = target;
            return true;
        }
    }
}
