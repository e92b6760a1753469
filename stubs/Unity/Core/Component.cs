// Stand-in for the Unity engine, written for this project: Component, Behaviour and MonoBehaviour
// (enabled state, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject != null ? m_GameObject.transform : null; } }
        public new string name { get { return m_GameObject != null ? m_GameObject.name : base.name; } set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_GameObject.GetComponentInParent<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Engine.OnEnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled { get { return m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_OnEnableCalled;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, this stub starts the routine even when the GameObject is inactive.
            // Unity logs an error and returns null in that case instead.
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            co.Advance();
            return co;
        }
        public void StopAllCoroutines() { foreach (var co in m_Coroutines.ToArray()) co.m_Done = true; m_Coroutines.Clear(); }
    }

    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return !m_Predicate(); } }
    }

    /// A running coroutine: a stack of enumerators, resumed once a frame after Update.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private float m_WaitUntilTime = -1f;
        private Coroutine m_WaitFor;
        internal bool m_Done;
        internal int m_LastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner; m_Root = routine; m_Stack.Push(routine);
        }

        internal bool Waiting()
        {
            if (m_WaitUntilTime >= 0f && Time.time < m_WaitUntilTime - 1e-5f) return true;
            if (m_WaitFor != null && !m_WaitFor.m_Done) return true;
            return false;
        }

        /// Runs the routine until its next yield. Returns false once it has ended.
        internal void Advance()
        {
            // A routine runs at most once a frame: one started this frame resumes next frame.
            if (m_Done || m_LastFrame == Engine.FrameCount) return;
            if (Waiting()) return;
            m_LastFrame = Engine.FrameCount;
            m_WaitUntilTime = -1f; m_WaitFor = null;
            while (m_Stack.Count > 0)
            {
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!more) { m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { m_WaitUntilTime = Time.time + w.m_Seconds; return; }
                if (y is Coroutine c) { m_WaitFor = c; if (!c.m_Done) return; continue; }
                if (y is IEnumerator nested) { m_Stack.Push(nested); continue; }
                return; // null and anything else: next frame
            }
            Finish();
        }

        private void Finish() { m_Done = true; m_Owner.m_Coroutines.Remove(this); }
    }
}
