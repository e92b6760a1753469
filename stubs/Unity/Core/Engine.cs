// Stand-in for the Unity engine, written for this project: the engine's one global state - live
// objects, message dispatch, the frame loop at 1/60 s, end-of-frame destroys and scene loading -
// and the driver API that play/ and the tests use to run it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<int, Action> s_SceneBuilders = new Dictionary<int, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        private static int s_PendingScene = -1;

        internal static int SceneIndex;
        /// Exceptions thrown by script messages this run (logged and swallowed, as Unity does).
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static bool QuitRequested { get; internal set; }
        public static int FrameCount { get; private set; }

        // ---------------- driver API ----------------
        /// Back to an empty engine: no objects, time 0, no input, no network, no scene builders.
        public static void Reset()
        {
            foreach (var b in s_Behaviours) b.m_Destroyed = true;
            foreach (var g in s_GameObjects) { g.m_Destroyed = true; foreach (var c in g.m_Components) c.m_Destroyed = true; }
            s_GameObjects.Clear(); s_Behaviours.Clear(); s_PendingDestroy.Clear(); s_SceneBuilders.Clear();
            s_PendingScene = -1; SceneIndex = 0; FrameCount = 0; QuitRequested = false;
            Exceptions.Clear();
            Time.Reset(); Input.Reset(); Screen.Reset(); PlayerPrefs.Reset(); Cursor.Reset(); QualitySettings.Reset();
            GUISystem.Reset(); PhysicsSystem.Reset(); AudioSystem.Reset(); Unity.Netcode.NetworkSystem.Reset();
        }

        public static void RegisterScene(int buildIndex, Action builder) { s_SceneBuilders[buildIndex] = builder; }

        /// Loads a scene at once (the driver's start; SceneManager.LoadScene waits for the frame's end).
        public static void LoadScene(int buildIndex)
        {
            foreach (var g in s_GameObjects.ToArray())
                if (g.transform.parent == null && !g.m_DontDestroy && Object.IsAlive(g)) DestroyNow(g);
            SceneIndex = buildIndex;
            if (!s_SceneBuilders.TryGetValue(buildIndex, out var build))
                throw new InvalidOperationException("No scene registered for build index " + buildIndex);
            build();
        }
        internal static void RequestScene(int buildIndex) { s_PendingScene = buildIndex; }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !QuitRequested; i++) RunFrame();
        }
        public static void Wait(float seconds) { Step(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime))); }

        public static IEnumerable<GameObject> LiveObjects()
        {
            return s_GameObjects.Where(g => Object.IsAlive(g)).ToArray();
        }

        // ---------------- frame loop ----------------
        private static void RunFrame()
        {
            Time.Advance(FrameTime);
            FrameCount++;
            AudioSystem.BeginFrame();
            RunStarts();
            PhysicsSystem.Step(FrameTime);
            RunStarts();
            foreach (var b in Snapshot()) if (b.m_Started) Invoke(b, "Update");
            foreach (var b in s_Behaviours.ToArray())
                if (b.gameObject != null && b.gameObject.activeInHierarchy && !b.m_Destroyed)
                    foreach (var co in b.m_Coroutines.ToArray()) co.Advance();
            foreach (var b in Snapshot()) if (b.m_Started) Invoke(b, "LateUpdate");
            AudioSystem.Step(FrameTime);
            GUISystem.RunFrame(Snapshot().Where(b => HasMethod(b.GetType(), "OnGUI")).ToList());
            FlushDestroys();
            Input.EndFrame();
            if (s_PendingScene >= 0) { int s = s_PendingScene; s_PendingScene = -1; LoadScene(s); }
        }

        private static List<MonoBehaviour> Snapshot()
        {
            var list = new List<MonoBehaviour>(s_Behaviours.Count);
            foreach (var b in s_Behaviours) if (b.isActiveAndEnabled) list.Add(b);
            return list;
        }

        private static void RunStarts()
        {
            for (int guard = 0; guard < 10; guard++)
            {
                var pending = s_Behaviours.Where(b => !b.m_Started && b.isActiveAndEnabled).ToList();
                if (pending.Count == 0) return;
                foreach (var b in pending)
                {
                    if (b.m_Started || !b.isActiveAndEnabled) continue;
                    b.m_Started = true;
                    Invoke(b, "Start");
                }
            }
        }

        private static void FlushDestroys()
        {
            for (int guard = 0; guard < 10 && s_PendingDestroy.Count > 0; guard++)
            {
                var due = s_PendingDestroy.Where(p => p.Value <= Time.time + 1e-5f).ToList();
                if (due.Count == 0) return;
                foreach (var p in due) s_PendingDestroy.Remove(p);
                foreach (var p in due) if (Object.IsAlive(p.Key)) DestroyNow(p.Key);
            }
        }

        // ---------------- registry and messages ----------------
        internal static void Register(GameObject g) { s_GameObjects.Add(g); }
        internal static void RegisterBehaviour(MonoBehaviour b) { s_Behaviours.Add(b); }
        internal static IEnumerable<GameObject> AllGameObjects() { return s_GameObjects.Where(g => Object.IsAlive(g)); }

        internal static IEnumerable<Object> FindAll(Type t, bool includeInactive)
        {
            foreach (var g in s_GameObjects.ToArray())
            {
                if (!Object.IsAlive(g) || (!includeInactive && !g.activeInHierarchy)) continue;
                if (t.IsInstanceOfType(g)) { yield return g; continue; }
                foreach (var c in g.m_Components.ToArray())
                    if (Object.IsAlive(c) && t.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static bool HasMethod(Type t, string name) { return FindMethod(t, name) != null; }

        private static MethodInfo FindMethod(Type t, string name)
        {
            if (s_Methods.TryGetValue((t, name), out var m)) return m;
            for (var cur = t; cur != null && cur != typeof(MonoBehaviour); cur = cur.BaseType)
            {
                m = cur.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && !x.IsAbstract);
                if (m != null) break;
            }
            s_Methods[(t, name)] = m;
            return m;
        }

        /// Calls a script message by name, as Unity does; an exception is logged and swallowed.
        internal static void Invoke(MonoBehaviour b, string name, params object[] args)
        {
            var m = FindMethod(b.GetType(), name);
            if (m == null) return;
            var ps = m.GetParameters();
            object[] callArgs = ps.Length == 0 ? null : (args.Length >= ps.Length ? args.Take(ps.Length).ToArray() : null);
            if (ps.Length > 0 && callArgs == null) return;
            try
            {
                var r = m.Invoke(b, callArgs);
                if (r is System.Collections.IEnumerator routine && m.ReturnType == typeof(System.Collections.IEnumerator)) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // ---------------- lifecycle ----------------
        internal static void AfterAdd(Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) { Awaken(mb); if (mb.m_Enabled) EnableCall(mb); }
        }

        private static void Awaken(MonoBehaviour b)
        {
            if (b.m_Awoken || b.m_Destroyed) return;
            b.m_Awoken = true;
            Invoke(b, "Awake");
        }
        private static void EnableCall(MonoBehaviour b)
        {
            if (b.m_OnEnableCalled || b.m_Destroyed) return;
            b.m_OnEnableCalled = true;
            Invoke(b, "OnEnable");
        }
        private static void DisableCall(MonoBehaviour b)
        {
            if (!b.m_OnEnableCalled) return;
            b.m_OnEnableCalled = false;
            Invoke(b, "OnDisable");
        }

        /// Wakes (or sleeps) every behaviour under a GameObject whose activeInHierarchy changed.
        internal static void OnHierarchyActiveChanged(GameObject root, bool active)
        {
            ActivateTree(root, active);
        }
        internal static void ActivateTree(GameObject root, bool active)
        {
            foreach (var g in root.SelfAndDescendants().ToArray())
            {
                if (g.activeInHierarchy != active) continue;
                foreach (var c in g.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || b.m_Destroyed) continue;
                    if (active) { Awaken(b); if (b.m_Enabled && g.activeInHierarchy) EnableCall(b); }
                    else { DisableCall(b); b.StopAllCoroutines(); }
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour c)
        {
            if (!(c is MonoBehaviour b) || !c.gameObject.activeInHierarchy) return;
            if (b.m_Enabled) { Awaken(b); EnableCall(b); } else DisableCall(b);
        }

        internal static void QueueDestroy(Object o, float when) { s_PendingDestroy.Add(new KeyValuePair<Object, float>(o, when)); }

        internal static void DestroyNow(Object o)
        {
            if (!Object.IsAlive(o)) return;
            if (o is GameObject g)
            {
                var tree = g.SelfAndDescendants().ToList();
                foreach (var x in tree)
                    foreach (var c in x.m_Components.ToArray())
                        if (c is MonoBehaviour b) DisableCall(b);
                foreach (var x in tree)
                    foreach (var c in x.m_Components.ToArray())
                    {
                        if (c is MonoBehaviour b && b.m_Awoken) Invoke(b, "OnDestroy");
                        c.OnDestroyedInternal();
                    }
                foreach (var x in tree)
                {
                    foreach (var c in x.m_Components) { c.m_Destroyed = true; if (c is MonoBehaviour b) { b.m_Coroutines.Clear(); s_Behaviours.Remove(b); } }
                    x.m_Destroyed = true;
                    s_GameObjects.Remove(x);
                }
                if (g.transform.m_Parent != null) g.transform.m_Parent.m_Children.Remove(g.transform);
                g.transform.m_Parent = null;
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                if (c is MonoBehaviour b) { DisableCall(b); if (b.m_Awoken) Invoke(b, "OnDestroy"); b.m_Coroutines.Clear(); s_Behaviours.Remove(b); }
                c.OnDestroyedInternal();
                c.m_Destroyed = true;
                c.gameObject?.m_Components.Remove(c);
            }
            else { o.OnDestroyedInternal(); o.m_Destroyed = true; }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = Engine.FrameTime;
        /// <summary>
        /// Each frame adds exactly Engine.FrameTime, so deltaTime stays at 1/60 s and time is the
        /// frame count divided by 60. In Unity, deltaTime follows the real length of each frame and
        /// is scaled by the time scale.
        /// </summary>
        internal static void Advance(float dt) { deltaTime = dt; time += dt; }
        internal static void Reset() { time = 0f; deltaTime = Engine.FrameTime; }
    }

    public static class Debug
    {
        public static bool Quiet;
        /// <summary>
        /// Messages go to standard error as plain text, with any warning, error or exception marked
        /// by a text prefix, and nothing is written while Quiet is set. Unity sends them to its
        /// Console and player log, tagged by log type.
        /// </summary>
        public static void Log(object message) { if (!Quiet) Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Log("Warning: " + message); }
        public static void LogError(object message) { Log("Error: " + message); }
        public static void LogException(Exception e)
        {
            Engine.Exceptions.Add(e);
            Log("Exception: " + e);
        }
    }
}
