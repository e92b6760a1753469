// Stand-in for the Unity engine, written for this project: the IMGUI passes of a frame (Layout, one
// pass per queued input event, Repaint, ordered by GUI.depth), Event, the offset and clip stack of
// areas and scroll views under GUI.matrix, hot control and keyboard focus, and the screen record.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public sealed class Event
    {
        private static Event s_Current;
        /// The event being handled; outside a pass, a Layout event at the pointer.
        public static Event current
        {
            get { return s_Current ?? (s_Current = new Event { type = EventType.Layout }); }
            internal set { s_Current = value; }
        }

        internal Vector2 screenPosition;
        /// <summary>
        /// In Unity, type, delta, button, clickCount, keyCode, character and mousePosition all have
        /// public setters. In this stub, all but mousePosition can be set only from inside this
        /// assembly, and mousePosition cannot be set at all.
        /// </summary>
        public EventType type { get; internal set; }
        public Vector2 delta { get; internal set; }
        public int button { get; internal set; }
        public int clickCount { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        /// The pointer in the current GUI coordinates: inverse(GUI.matrix) * screen point, minus the offsets of
        /// the open areas and scroll views.
        public Vector2 mousePosition { get { return GUISystem.ToLocal(screenPosition); } }

        public void Use()
        {
            // On a Layout or Repaint event this stub leaves the type unchanged and reports
            // nothing, while Unity logs an error saying that Use() should not be called for events
            // of those types.
            if (type != EventType.Layout && type != EventType.Repaint) type = EventType.Used;
        }
    }

    public static class GUISystem
    {
        /// Elements drawn by the last frame's Repaint pass, back to front.
        public static readonly List<DrawnElement> Screen = new List<DrawnElement>();

        public static void Enqueue(GuiInput e) { s_Queue.Add(e); }

        private struct ControlKey
        {
            public MonoBehaviour owner;
            public int id;
            public bool Is(MonoBehaviour o, int i) { return owner != null && ReferenceEquals(owner, o) && id == i; }
        }
        private struct ClipFrame { public Vector2 offset; public Rect clip; }
        private sealed class ScrollFrame { public int id; public Rect position; public Vector2 scroll; public Vector2 max; public bool known; }
        private sealed class BehaviourState { public int depth; public readonly LayoutState layout = new LayoutState(); }

        private const float ScrollStep = 20f;
        private static readonly Rect s_NoClip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        private static readonly Regex s_RichTags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        private static readonly List<GuiInput> s_Queue = new List<GuiInput>();
        private static readonly Dictionary<MonoBehaviour, BehaviourState> s_States = new Dictionary<MonoBehaviour, BehaviourState>(ReferenceEqualityComparer.Instance);
        private static readonly List<ClipFrame> s_Clips = new List<ClipFrame>();
        private static readonly List<ScrollFrame> s_Scrolls = new List<ScrollFrame>();
        private static readonly Dictionary<(MonoBehaviour, int), Vector2> s_ScrollApply = new Dictionary<(MonoBehaviour, int), Vector2>();
        private static MonoBehaviour s_Owner;
        private static int s_NextId;
        private static bool s_DepthSet;
        private static Vector2 s_Pointer;
        private static ControlKey s_Hot, s_Focus;
        private static bool s_FocusTaken, s_FocusSeen;
        private static float s_LastDownTime = -10f;
        private static Vector2 s_LastDownPos;
        private static int s_LastDownButton, s_Clicks;
        private static GUISkin s_Skin;

        internal static LayoutState Layout = new LayoutState();
        internal static GUISkin Skin { get { return s_Skin ?? (s_Skin = new GUISkin()); } }

        // ---------------- the frame ----------------
        internal static void RunFrame(IList<MonoBehaviour> guiBehaviours)
        {
            foreach (var gone in s_States.Keys.Where(b => !b).ToList()) s_States.Remove(gone);
            var events = s_Queue.ToList();
            s_Queue.Clear();
            s_Pointer = Input.Pointer;

            var layout = new Event { type = EventType.Layout, screenPosition = s_Pointer };
            foreach (var b in BackToFront(guiBehaviours)) Call(b, layout, true);

            foreach (var input in events)
            {
                var e = MakeEvent(input);
                s_FocusTaken = false;
                var order = BackToFront(guiBehaviours);
                order.Reverse();
                foreach (var b in order) Call(b, e, false);
                if (input.type == EventType.MouseDown && !s_FocusTaken) s_Focus = default(ControlKey);
                if (input.type == EventType.MouseUp) s_Hot = default(ControlKey);
            }

            Screen.Clear();
            s_FocusSeen = false;
            var repaint = new Event { type = EventType.Repaint, screenPosition = s_Pointer };
            foreach (var b in BackToFront(guiBehaviours)) Call(b, repaint, false);
            if (!s_FocusSeen) s_Focus = default(ControlKey);

            s_ScrollApply.Clear();
            Event.current = new Event { type = EventType.Layout, screenPosition = s_Pointer };
        }

        internal static void Reset()
        {
            Screen.Clear(); s_Queue.Clear(); s_States.Clear(); s_Clips.Clear(); s_Scrolls.Clear(); s_ScrollApply.Clear();
            s_Owner = null; s_NextId = 0; s_Pointer = Vector2.zero;
            s_Hot = s_Focus = default(ControlKey);
            s_LastDownTime = -10f; s_Clicks = 0;
            s_Skin = null;
            Layout = new LayoutState();
            GUI.ResetState();
            Event.current = null;
        }

        /// Back to front: highest depth first, creation order among equals (later ones on top).
        private static List<MonoBehaviour> BackToFront(IList<MonoBehaviour> list)
        {
            return list.Select((b, i) => (b, i)).OrderByDescending(p => StateOf(p.b).depth).ThenBy(p => p.i).Select(p => p.b).ToList();
        }

        private static BehaviourState StateOf(MonoBehaviour b)
        {
            if (!s_States.TryGetValue(b, out var s)) s_States[b] = s = new BehaviourState();
            return s;
        }

        private static Event MakeEvent(GuiInput input)
        {
            bool mouse = input.type != EventType.KeyDown && input.type != EventType.KeyUp;
            if (mouse) s_Pointer = input.position;
            var e = new Event
            {
                type = input.type, screenPosition = s_Pointer, delta = input.delta, button = input.button,
                keyCode = input.keyCode, character = input.character
            };
            if (input.type == EventType.MouseDown)
            {
                bool again = Time.time - s_LastDownTime <= 0.35f + 1e-4f && input.button == s_LastDownButton
                    && Vector2.Distance(input.position, s_LastDownPos) <= 6f;
                s_Clicks = again ? s_Clicks + 1 : 1;
                s_LastDownTime = Time.time; s_LastDownPos = input.position; s_LastDownButton = input.button;
            }
            if (input.type == EventType.MouseDown || input.type == EventType.MouseUp) e.clickCount = s_Clicks;
            return e;
        }

        private static void Call(MonoBehaviour b, Event e, bool layoutPass)
        {
            if (!b || !b.isActiveAndEnabled) return;
            var state = StateOf(b);
            s_Owner = b; s_NextId = 0; s_DepthSet = false;
            GUI.ResetState();
            s_Clips.Clear(); s_Clips.Add(new ClipFrame { offset = Vector2.zero, clip = s_NoClip });
            s_Scrolls.Clear();
            Event.current = e;
            Layout = state.layout;
            Layout.BeginPass(layoutPass);
            Engine.Invoke(b, "OnGUI");
            Layout.EndPass();
            if (s_DepthSet) state.depth = GUI.depth;
            s_Owner = null;
            GUI.ResetState();
            s_Clips.Clear();
        }

        // ---------------- controls' shared state ----------------
        internal static int NextId() { return ++s_NextId; }
        internal static void DepthWasSet() { s_DepthSet = true; }
        internal static bool IsHot(int id) { return s_Hot.Is(s_Owner, id); }
        internal static void SetHot(int id) { s_Hot = new ControlKey { owner = s_Owner, id = id }; }
        internal static void ClearHot() { s_Hot = default(ControlKey); }
        internal static bool IsFocused(int id) { return s_Focus.Is(s_Owner, id); }
        internal static void SetFocus(int id) { s_Focus = new ControlKey { owner = s_Owner, id = id }; s_FocusTaken = true; }
        internal static void FocusDrawn() { s_FocusSeen = true; }

        // ---------------- coordinates and clipping ----------------
        private static ClipFrame Top { get { return s_Clips.Count > 0 ? s_Clips[s_Clips.Count - 1] : new ClipFrame { clip = s_NoClip }; } }

        private static Vector2 ToGui(Vector2 screen) { return GUI.matrix.inverse.MultiplyPoint3x4(screen); }

        internal static Vector2 ToLocal(Vector2 screen) { return ToGui(screen) - Top.offset; }

        /// Opens a clipped region: clipRect and the new origin are given in the current coordinates.
        internal static void PushClip(Rect clipRect, Vector2 origin)
        {
            var top = Top;
            var abs = new Rect(top.offset + clipRect.position, clipRect.size);
            s_Clips.Add(new ClipFrame { offset = top.offset + origin, clip = Intersect(top.clip, abs) });
        }
        internal static void PopClip() { if (s_Clips.Count > 1) s_Clips.RemoveAt(s_Clips.Count - 1); }

        /// Whether the current event's pointer is on this rect (current coordinates), inside the clip, with GUI enabled.
        internal static bool Hit(Rect local)
        {
            if (!GUI.enabled) return false;
            var top = Top;
            Vector2 gui = ToGui(Event.current.screenPosition);
            return top.clip.Contains(gui) && local.Contains(gui - top.offset);
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Mathf.Max(a.xMin, b.xMin), y0 = Mathf.Max(a.yMin, b.yMin);
            float x1 = Mathf.Min(a.xMax, b.xMax), y1 = Mathf.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Mathf.Max(0f, x1 - x0), Mathf.Max(0f, y1 - y0));
        }

        // ---------------- scroll views ----------------
        /// Opens a scroll view at position (current coordinates) over content of the given size; the view
        /// rect's own origin is viewOrigin. Returns the scroll, with a wheel change from an earlier pass applied.
        internal static Vector2 BeginScroll(int id, Rect position, Vector2 scroll, Vector2 viewOrigin, Vector2 contentSize, bool known)
        {
            if (s_ScrollApply.TryGetValue((s_Owner, id), out var applied)) { scroll = applied; s_ScrollApply.Remove((s_Owner, id)); }
            var max = new Vector2(Mathf.Max(0f, contentSize.x - position.width), Mathf.Max(0f, contentSize.y - position.height));
            if (known) scroll = new Vector2(Mathf.Clamp(scroll.x, 0f, max.x), Mathf.Clamp(scroll.y, 0f, max.y));
            s_Scrolls.Add(new ScrollFrame { id = id, position = position, scroll = scroll, max = max, known = known });
            PushClip(position, position.position - scroll - viewOrigin);
            return scroll;
        }

        internal static Rect EndScroll()
        {
            if (s_Scrolls.Count == 0) return new Rect(0, 0, 1, 1);
            var f = s_Scrolls[s_Scrolls.Count - 1];
            s_Scrolls.RemoveAt(s_Scrolls.Count - 1);
            PopClip();
            var e = Event.current;
            if (f.known && e.type == EventType.ScrollWheel && Hit(f.position))
            {
                var s = f.scroll + e.delta * ScrollStep;
                s_ScrollApply[(s_Owner, f.id)] = new Vector2(Mathf.Clamp(s.x, 0f, f.max.x), Mathf.Clamp(s.y, 0f, f.max.y));
                e.Use();
            }
            return f.position;
        }

        // ---------------- the screen record ----------------
        internal static string StripRichText(string text) { return s_RichTags.Replace(text ?? "", ""); }

        /// Records a drawn element during Repaint: its rect (current coordinates) clipped and put in screen pixels.
        internal static void Record(string kind, string text, Rect local)
        {
            if (Event.current.type != EventType.Repaint) return;
            text = StripRichText(text);
            bool keepEmpty = kind == "box" || kind == "texture" || kind == "hitarea" || kind == "textfield" || kind == "slider";
            if (text.Length == 0 && !keepEmpty) return;
            var top = Top;
            var abs = Intersect(new Rect(top.offset + local.position, local.size), top.clip);
            if (abs.width <= 0f || abs.height <= 0f) return;
            var m = GUI.matrix;
            Vector2 a = m.MultiplyPoint3x4(new Vector3(abs.xMin, abs.yMin, 0f)), b = m.MultiplyPoint3x4(new Vector3(abs.xMax, abs.yMax, 0f));
            var screenRect = new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
            screenRect = Intersect(screenRect, new Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height));
            if (screenRect.width <= 0f || screenRect.height <= 0f) return;
            Screen.Add(new DrawnElement { kind = kind, text = text, rect = screenRect, disabled = !GUI.enabled });
        }
    }
}
