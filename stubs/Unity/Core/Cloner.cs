// Stand-in for the Unity engine, written for this project: Instantiate's deep copy of a
// GameObject tree. Each component is created new (its field initialisers run), then its public
// and [SerializeField] fields are copied; references into the copied tree point at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Transform parent, bool setWorld, Vector3 pos, Quaternion rot,
            Dictionary<object, object> map = null)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            map = map ?? new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
            bool active = copy.m_ActiveSelf;
            copy.m_ActiveSelf = false;
            if (parent != null) copy.transform.SetParent(parent, false);
            if (setWorld) { copy.transform.position = pos; copy.transform.rotation = rot; }
            if (active) copy.SetActive(true);
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name, true);
            g.m_ActiveSelf = src.m_ActiveSelf;
            g.layer = src.layer;
            g.tag = src.tag;
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || !Object.IsAlive(c)) continue;
                var nc = g.CreateComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                map[c] = nc;
            }
            g.m_ActiveSelf = false; // children wake only once the whole copy is built
            foreach (var child in src.transform.m_Children.ToArray())
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.m_Parent = g.transform;
                g.transform.m_Children.Add(cc.transform);
            }
            g.m_ActiveSelf = src.m_ActiveSelf;
            return g;
        }

        /// The fields a copy takes: a script's public and [SerializeField] fields; for the engine's
        /// own components, every field of theirs not marked [NonSerialized] (their settings).
        internal static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            var engine = typeof(Cloner).Assembly;
            for (var cur = t; cur != null && cur != typeof(object) && cur != typeof(Object) && cur != typeof(Component)
                 && cur != typeof(Behaviour) && cur != typeof(MonoBehaviour) && cur.Name != "NetworkBehaviour"; cur = cur.BaseType)
                foreach (var f in cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (cur.Assembly != engine && (f.IsInitOnly || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null))) continue;
                    yield return f;
                }
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in SerializedFields(src.GetType()))
            {
                if (!Copyable(f.FieldType)) continue;
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map));
            }
        }

        private static bool Copyable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Copyable(t.GetElementType());
            // Collections nest here, so a List of Lists or an array of Lists is copied element by
            // element, while Unity's serializer does not carry nested collections and Instantiate
            // would leave them unset.
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Copyable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            // Any struct passes this check, with or without [Serializable], while Unity copies a
            // custom struct only when it is marked [Serializable]. An unmarked struct field would
            // keep its initialiser value in Unity but is copied in this stub.
            return t.IsValueType || t.IsSerializable || t.Assembly == typeof(Cloner).Assembly;
        }

        private static object CopyValue(object v, Type declared, Dictionary<object, object> map)
        {
            if (v == null) return null;
            // The copy follows the value's runtime type, so a field declared as a base class but
            // holding a derived instance keeps the derived type and its extra fields. Unity copies
            // such a field as the declared type, unless it uses [SerializeReference].
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (v is Array arr)
            {
                var et = t.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), et, map), i);
                return na;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var x in list) nl.Add(CopyValue(x, et, map));
                return nl;
            }
            if (t.Assembly == typeof(Cloner).Assembly || t.Assembly == typeof(object).Assembly) return v; // engine values, shared helpers
            if (!t.IsSerializable && !t.IsValueType) return v;
            object copy = t.IsValueType ? v : Activator.CreateInstance(t, true);
            foreach (var f in SerializedFields(t))
                if (Copyable(f.FieldType)) f.SetValue(copy, CopyValue(f.GetValue(v), f.FieldType, map));
            return copy;
        }
    }
}
