// Stand-in for the Unity engine, written for this project: GUILayout, GUILayoutOption and
// GUILayoutUtility. The Layout pass records every layout call of a behaviour (areas, vertical and
// horizontal groups, controls, spaces, scroll views) and computes their rects with plain sizes; the
// later passes of the frame get the same rects back in call order.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Lays out GUILayout calls in two steps. During the Layout pass each call is stored as an
    /// entry in a tree and gets the placeholder rect. EndPass then measures sizes bottom-up and
    /// places rects top-down, and later passes take the stored entries back in call order. Sizes
    /// come from GUIStyle's plain text metrics, and Width and Height are the only layout options.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal readonly bool isWidth;
        internal readonly float value;
        internal GUILayoutOption(bool isWidth, float value) { this.isWidth = isWidth; this.value = value; }
    }

    public static class GUILayout
    {
        private const float SliderWidth = 100f, SliderHeight = 18f;

        public static GUILayoutOption Width(float width) { return new GUILayoutOption(true, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(false, height); }

        public static void BeginArea(Rect screenRect) { BeginArea(screenRect, null); }
        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            if (style != null && !ReferenceEquals(style, GUIStyle.none)) GUISystem.Record("box", "", screenRect);
            GUISystem.Layout.BeginArea(screenRect, style);
            GUISystem.PushClip(screenRect, screenRect.position);
        }
        public static void EndArea()
        {
            if (GUISystem.Layout.EndArea()) GUISystem.PopClip();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { BeginGroup(LayoutKind.Horizontal, null, options); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { BeginGroup(LayoutKind.Horizontal, style, options); }
        public static void EndHorizontal() { GUISystem.Layout.EndGroup(); }
        public static void BeginVertical(params GUILayoutOption[] options) { BeginGroup(LayoutKind.Vertical, null, options); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { BeginGroup(LayoutKind.Vertical, style, options); }
        public static void EndVertical() { GUISystem.Layout.EndGroup(); }

        private static void BeginGroup(LayoutKind kind, GUIStyle style, GUILayoutOption[] options)
        {
            var e = LayoutEntry.Group(kind, style, options);
            Rect r = GUISystem.Layout.BeginGroup(e);
            if (style != null && !ReferenceEquals(style, GUIStyle.none)) GUISystem.Record("box", "", r);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            var layout = GUISystem.Layout;
            var e = layout.BeginGroup(LayoutEntry.Group(LayoutKind.Scroll, null, options), out LayoutEntry placed);
            int id = GUISystem.NextId();
            return GUISystem.BeginScroll(id, e, scrollPosition, Vector2.zero, placed.content, !layout.IsLayoutPass);
        }
        public static void EndScrollView()
        {
            if (GUISystem.Layout.EndScroll()) GUISystem.EndScroll();
        }

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUISystem.Record("box", text, Control(text, style, options));
        }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUISystem.Record("label", text, Control(text, style, options));
        }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = Control(text, style, options);
            return GUI.DoButton(r, GUISystem.NextId(), text, style);
        }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var e = LayoutEntry.Control(text, style, options);
            e.flexW = e.fixedW < 0f;
            Rect r = GUISystem.Layout.Leaf(e);
            return GUI.DoTextField(r, GUISystem.NextId(), text);
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue)
        {
            var e = new LayoutEntry { kind = LayoutKind.Control, natW = SliderWidth, natH = SliderHeight, fillW = true, flexW = true };
            Rect r = GUISystem.Layout.Leaf(e);
            return GUI.DoHorizontalSlider(r, GUISystem.NextId(), value, leftValue, rightValue);
        }

        public static void Space(float pixels)
        {
            bool horizontal = GUISystem.Layout.InHorizontal;
            GUISystem.Layout.Leaf(new LayoutEntry { kind = LayoutKind.Space, natW = horizontal ? pixels : 0f, natH = horizontal ? 0f : pixels });
        }
        public static void FlexibleSpace() { GUISystem.Layout.Leaf(new LayoutEntry { kind = LayoutKind.Flexible, flexW = true }); }

        private static Rect Control(string text, GUIStyle style, GUILayoutOption[] options)
        {
            return GUISystem.Layout.Leaf(LayoutEntry.Control(text, style, options));
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() { return GUISystem.Layout.LastRect; }
        public static Rect GetRect(float width, float height) { return GetRect(width, height, null); }
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            var e = new LayoutEntry { kind = LayoutKind.Control, natW = width, natH = height };
            e.ApplyOptions(options);
            return GUISystem.Layout.Leaf(e);
        }
    }

    internal enum LayoutKind { Control, Space, Flexible, Vertical, Horizontal, Scroll, Area }

    /// One layout call: its rect (in the coordinates of its area or scroll view), natural size and fill rules.
    internal sealed class LayoutEntry
    {
        public LayoutKind kind;
        public Rect rect;
        public float natW, natH;
        public float fixedW = -1f, fixedH = -1f;
        public bool fillW;      // takes the whole width in a vertical group
        public bool flexW;      // shares the leftover width in a horizontal group
        public GUIStyle style;
        public List<LayoutEntry> children;
        public Vector2 content; // scroll view: the content's size

        public bool IsGroup { get { return kind >= LayoutKind.Vertical; } }
        public float PadL { get { return style != null && style.padding != null ? style.padding.left : 0f; } }
        public float PadT { get { return style != null && style.padding != null ? style.padding.top : 0f; } }
        public float PadH { get { return style != null ? style.PadH : 0f; } }
        public float PadV { get { return style != null ? style.PadV : 0f; } }

        public void ApplyOptions(GUILayoutOption[] options)
        {
            if (options != null)
                foreach (var o in options)
                {
                    if (o == null) continue;
                    if (o.isWidth) fixedW = o.value; else fixedH = o.value;
                }
            if (fixedW >= 0f) natW = fixedW;
            if (fixedH >= 0f) natH = fixedH;
        }

        public static LayoutEntry Control(string text, GUIStyle style, GUILayoutOption[] options)
        {
            var size = (style ?? GUIStyle.none).CalcSize(text);
            var e = new LayoutEntry { kind = LayoutKind.Control, natW = size.x, natH = size.y, fillW = true };
            e.ApplyOptions(options);
            return e;
        }

        public static LayoutEntry Group(LayoutKind kind, GUIStyle style, GUILayoutOption[] options)
        {
            var e = new LayoutEntry { kind = kind, style = style, children = new List<LayoutEntry>() };
            e.ApplyOptions(options);
            e.fillW = e.flexW = e.fixedW < 0f;
            return e;
        }

        /// Natural size of a group from its children (fixed sizes win).
        public void Measure()
        {
            if (!IsGroup) return;
            float w = 0f, h = 0f;
            foreach (var c in children)
            {
                c.Measure();
                if (kind == LayoutKind.Horizontal) { w += c.natW; h = Mathf.Max(h, c.natH); }
                else { w = Mathf.Max(w, c.natW); h += c.natH; }
            }
            if (kind == LayoutKind.Scroll) { content = new Vector2(w, h); natW = w; natH = h; }
            else { natW = w + PadH; natH = h + PadV; }
            if (fixedW >= 0f) natW = fixedW;
            if (fixedH >= 0f) natH = fixedH;
        }

        /// Places this entry at r and its children inside it.
        public void Arrange(Rect r)
        {
            rect = r;
            if (!IsGroup) return;
            if (kind == LayoutKind.Scroll)
            {
                float contentH = Mathf.Max(content.y, r.height);
                content = new Vector2(Mathf.Max(content.x, r.width), content.y);
                ArrangeChildren(children, false, new Rect(0f, 0f, r.width, contentH));
            }
            else if (kind == LayoutKind.Area)
                ArrangeChildren(children, false, new Rect(PadL, PadT, Mathf.Max(0f, r.width - PadH), Mathf.Max(0f, r.height - PadV)));
            else
                ArrangeChildren(children, kind == LayoutKind.Horizontal, Inner(r));
        }

        public Rect Inner(Rect r)
        {
            return new Rect(r.x + PadL, r.y + PadT, Mathf.Max(0f, r.width - PadH), Mathf.Max(0f, r.height - PadV));
        }

        public static void ArrangeChildren(List<LayoutEntry> children, bool horizontal, Rect inner)
        {
            // Entries sit edge to edge here, since GUIStyle has no margin in this stub, whereas
            // Unity separates layout entries by their styles' margins.
            if (!horizontal)
            {
                float used = 0f; int flex = 0;
                foreach (var c in children) { if (c.kind == LayoutKind.Flexible) flex++; else used += c.natH; }
                float flexH = flex > 0 ? Mathf.Max(0f, inner.height - used) / flex : 0f;
                float y = inner.y;
                foreach (var c in children)
                {
                    float h = c.kind == LayoutKind.Flexible ? flexH : c.natH;
                    float w = c.fixedW >= 0f ? c.fixedW : (c.fillW ? inner.width : c.natW);
                    c.Arrange(new Rect(inner.x, y, w, h));
                    y += h;
                }
            }
            else
            {
                float used = 0f; int flex = 0;
                foreach (var c in children) { used += c.natW; if (c.flexW) flex++; }
                float extra = flex > 0 ? Mathf.Max(0f, inner.width - used) / flex : 0f;
                float x = inner.x;
                foreach (var c in children)
                {
                    float w = c.natW + (c.flexW ? extra : 0f);
                    c.Arrange(new Rect(x, inner.y, w, c.natH));
                    x += w;
                }
            }
        }
    }

    /// One behaviour's GUILayout state: the Layout pass's entries of this frame, and the open groups of a pass.
    internal sealed class LayoutState
    {
        private static readonly Rect Placeholder = new Rect(0f, 0f, 1f, 1f);

        private sealed class Open
        {
            public LayoutEntry entry;
            public Rect inner;
            public Vector2 cursor;
            public bool Horizontal { get { return entry.kind == LayoutKind.Horizontal; } }
        }

        private readonly List<LayoutEntry> m_Flat = new List<LayoutEntry>();
        private readonly List<LayoutEntry> m_Areas = new List<LayoutEntry>();
        private readonly List<Open> m_Stack = new List<Open>();
        private LayoutEntry m_Root;
        private int m_Frame = -1;
        private bool m_LayoutPass = true, m_Diverged;
        private int m_Index, m_AreaIndex;

        public Rect LastRect { get; private set; }
        public bool IsLayoutPass { get { return m_LayoutPass; } }
        public bool InHorizontal { get { return m_Stack.Count > 0 && m_Stack[m_Stack.Count - 1].Horizontal; } }

        public void BeginPass(bool layoutPass)
        {
            m_LayoutPass = layoutPass;
            m_Index = m_AreaIndex = 0;
            m_Stack.Clear();
            LastRect = Placeholder;
            if (layoutPass)
            {
                m_Flat.Clear(); m_Areas.Clear(); m_Root = null;
                m_Frame = Engine.FrameCount;
            }
            // Without this frame's Layout pass, every rect is computed on the fly.
            m_Diverged = !layoutPass && m_Frame != Engine.FrameCount;
        }

        /// After the Layout pass: sizes measured bottom-up, rects placed top-down.
        public void EndPass()
        {
            m_Stack.Clear();
            if (!m_LayoutPass) return;
            if (m_Root != null)
            {
                m_Root.Measure();
                m_Root.Arrange(ScreenRect());
            }
            foreach (var a in m_Areas) { a.Measure(); a.Arrange(a.rect); }
        }

        private static Rect ScreenRect() { return new Rect(0f, 0f, Screen.width, Screen.height); }

        private Open Top()
        {
            if (m_Stack.Count == 0)
            {
                if (m_Root == null) m_Root = LayoutEntry.Group(LayoutKind.Vertical, null, null);
                var screen = ScreenRect();
                m_Stack.Add(new Open { entry = m_Root, inner = screen, cursor = screen.position });
            }
            return m_Stack[m_Stack.Count - 1];
        }

        /// A control, space or GetRect: its rect (a placeholder during the Layout pass).
        public Rect Leaf(LayoutEntry e)
        {
            var parent = Top();
            if (m_LayoutPass)
            {
                parent.entry.children.Add(e);
                m_Flat.Add(e);
                LastRect = Placeholder;
                return Placeholder;
            }
            var placed = Next(e, parent);
            LastRect = placed.rect;
            return placed.rect;
        }

        public Rect BeginGroup(LayoutEntry e) { return BeginGroup(e, out _); }

        public Rect BeginGroup(LayoutEntry e, out LayoutEntry placed)
        {
            var parent = Top();
            if (m_LayoutPass)
            {
                parent.entry.children.Add(e);
                m_Flat.Add(e);
                m_Stack.Add(new Open { entry = e });
                placed = e;
                return Placeholder;
            }
            placed = Next(e, parent);
            Rect inner = placed.kind == LayoutKind.Scroll
                ? new Rect(0f, 0f, placed.rect.width, Mathf.Max(placed.content.y, placed.rect.height))
                : placed.Inner(placed.rect);
            m_Stack.Add(new Open { entry = placed, inner = inner, cursor = inner.position });
            return placed.rect;
        }

        public void EndGroup()
        {
            // An End call with no matching group open just returns here, where Unity logs that the
            // layout group was never begun.
            if (m_Stack.Count == 0) return;
            var top = m_Stack[m_Stack.Count - 1];
            if (top.entry.kind != LayoutKind.Vertical && top.entry.kind != LayoutKind.Horizontal) return;
            if (ReferenceEquals(top.entry, m_Root)) return;
            m_Stack.RemoveAt(m_Stack.Count - 1);
            LastRect = m_LayoutPass ? Placeholder : top.entry.rect;
        }

        public bool EndScroll()
        {
            if (m_Stack.Count == 0 || m_Stack[m_Stack.Count - 1].entry.kind != LayoutKind.Scroll) return false;
            var top = m_Stack[m_Stack.Count - 1];
            m_Stack.RemoveAt(m_Stack.Count - 1);
            LastRect = m_LayoutPass ? Placeholder : top.entry.rect;
            return true;
        }

        public void BeginArea(Rect r, GUIStyle style)
        {
            LayoutEntry a;
            if (m_LayoutPass)
            {
                a = LayoutEntry.Group(LayoutKind.Area, style, null);
                a.rect = r;
                m_Areas.Add(a);
            }
            else
            {
                a = m_AreaIndex < m_Areas.Count ? m_Areas[m_AreaIndex++] : null;
                if (a == null) { a = LayoutEntry.Group(LayoutKind.Area, style, null); a.rect = r; }
                else if (a.rect.width != r.width || a.rect.height != r.height) a.Arrange(r); // the area moved or resized since Layout
            }
            var inner = new Rect(a.PadL, a.PadT, Mathf.Max(0f, r.width - a.PadH), Mathf.Max(0f, r.height - a.PadV));
            m_Stack.Add(new Open { entry = a, inner = inner, cursor = inner.position });
        }

        /// Closes the innermost area (and anything left open inside it); false when no area is open.
        public bool EndArea()
        {
            for (int i = m_Stack.Count - 1; i >= 0; i--)
            {
                if (m_Stack[i].entry.kind != LayoutKind.Area) continue;
                m_Stack.RemoveRange(i, m_Stack.Count - i);
                return true;
            }
            return false;
        }

        /// The Layout pass's entry for this call, or one placed on the fly after the previous one.
        private LayoutEntry Next(LayoutEntry e, Open parent)
        {
            LayoutEntry placed;
            // When a later pass asks for a different kind than the Layout pass stored, or the
            // stored entries run out, Unity reports a layout mismatch; this stub instead places
            // the rest of the pass on the fly after the previous rect.
            if (!m_Diverged && m_Index < m_Flat.Count && m_Flat[m_Index].kind == e.kind) placed = m_Flat[m_Index++];
            else
            {
                m_Diverged = true;
                placed = e;
                float w, h = e.kind == LayoutKind.Flexible ? 0f : e.natH;
                if (parent.Horizontal) w = e.kind == LayoutKind.Flexible ? 0f : e.natW;
                else w = e.fixedW >= 0f ? e.fixedW : (e.fillW ? parent.inner.width : e.natW);
                placed.rect = new Rect(parent.cursor.x, parent.cursor.y, w, h);
                if (e.kind == LayoutKind.Scroll) placed.content = new Vector2(w, h);
            }
            if (parent.Horizontal) parent.cursor.x = placed.rect.xMax;
            else parent.cursor.y = placed.rect.yMax;
            return placed;
        }
    }
}
