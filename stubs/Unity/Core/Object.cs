// Stand-in for the Unity engine, written for this project: Object with the Unity null rule,
// Destroy at the end of the frame, DontDestroyOnLoad, the Find functions and Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int s_nextId = 1;
        private string m_Name = "";
        internal bool m_Destroyed;
        internal readonly int m_Id = s_nextId++;

        public string name { get { return m_Name; } set { m_Name = value ?? ""; } }
        public int GetInstanceID() { return m_Id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        internal static bool IsAlive(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return IsAlive(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : (other == null && !IsAlive(this)); }
        public override int GetHashCode() { return m_Id; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            Engine.QueueDestroy(obj, Time.time + Mathf.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) { if (IsAlive(obj)) Engine.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go)) return;
            go.transform.root.gameObject.m_DontDestroy = true;
        }

        /// Engine-side hooks: right after a component is created (before Awake and before a copy's
        /// fields are filled), and when it is destroyed (after OnDestroy).
        internal virtual void OnCreatedInternal() { }
        internal virtual void OnDestroyedInternal() { }

        // ---- Find ----
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        { return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode); }

        /// <summary>
        /// The sortMode argument is ignored here, so InstanceID order is never applied as Unity
        /// does when asked for it.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        { return Engine.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray(); }

        public static T FindFirstObjectByType<T>() where T : Object
        { return (T)Engine.FindAll(typeof(T), false).FirstOrDefault(); }
        public static T FindAnyObjectByType<T>() where T : Object { return FindFirstObjectByType<T>(); }

        // ---- Instantiate ----
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        { return Cloner.Clone(original, null, true, position, rotation); }
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        { return Cloner.Clone(original, parent, true, position, rotation); }
        public static GameObject Instantiate(GameObject original, Transform parent)
        { return Cloner.Clone(original, parent, false, Vector3.zero, Quaternion.identity); }
        public static GameObject Instantiate(GameObject original)
        { return Cloner.Clone(original, null, false, Vector3.zero, Quaternion.identity); }
    }
}
