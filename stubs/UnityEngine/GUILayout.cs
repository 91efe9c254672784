// Stand-in for Unity's GUILayout and GUILayoutUtility. Not Unity: the Layout pass records areas,
// groups, spaces and rects, works out where each goes (rows stack downwards, expanding ones share
// what is left), and the passes after it hand those rects out in the same order.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUILayout
    {
        private class Entry
        {
            public float Width;
            public float Height;
            public bool ExpandWidth;
            public bool ExpandHeight;
            public Rect Rect = new Rect(-10000f, -10000f, 0f, 0f);
        }

        private sealed class Group : Entry
        {
            public bool Vertical = true;
            public bool Scroll;
            public float ScrollbarWidth;
            public float ContentHeight;
            public Vector2 Position;
            public readonly List<Entry> Entries = new List<Entry>();
            public int Cursor;
        }

        // The Layout pass's areas for each OnGUI component, handed out again by the next pass.
        private static readonly Dictionary<Component, List<Group>> Areas = new Dictionary<Component, List<Group>>();
        private static readonly Dictionary<int, Vector2> PendingScroll = new Dictionary<int, Vector2>();
        private static readonly Stack<Group> Groups = new Stack<Group>();
        private static List<Group> _areas;
        private static int _areaIndex;
        private static int _scrollIndex;

        internal static void BeginPass(Component owner)
        {
            Groups.Clear();
            _areaIndex = 0;
            _scrollIndex = 0;
            if (GUI.Layouting || !Areas.TryGetValue(owner, out _areas))
            {
                _areas = new List<Group>();
                Areas[owner] = _areas;
            }
        }

        public static void BeginArea(Rect screenRect)
        {
            Group area;
            if (GUI.Layouting)
            {
                area = new Group { Width = screenRect.width, Height = screenRect.height };
                _areas.Add(area);
            }
            else
            {
                area = _areaIndex < _areas.Count ? _areas[_areaIndex] : new Group();
                _areaIndex++;
                area.Cursor = 0;
            }
            GUIClip.Push(screenRect, Vector2.zero);
            Groups.Push(area);
        }

        public static void EndArea()
        {
            Group area = Groups.Count > 0 ? Groups.Pop() : null;
            GUIClip.Pop();
            if (GUI.Layouting && area != null) Place(area, 0f, 0f, area.Width, area.Height);
        }

        /// <summary>
        /// Only the vertical offset is clamped and moved by the wheel, and the always-show flags,
        /// the horizontal scrollbar and the background style are never read, while Unity's scroll
        /// view also scrolls sideways and honours those arguments.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background)
        {
            int index = _scrollIndex++;
            Vector2 pending;
            if (PendingScroll.TryGetValue(index, out pending))
            {
                scrollPosition = pending;
                PendingScroll.Remove(index);
            }

            Group view = BeginGroup(true, new[] { ExpandWidth(true), ExpandHeight(true) });
            view.Scroll = true;
            view.ScrollbarWidth = verticalScrollbar.fixedWidth + verticalScrollbar.margin.left;
            if (!GUI.Layouting) scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, view.ContentHeight - view.Rect.height));
            view.Position = scrollPosition;
            GUIClip.Push(view.Rect, scrollPosition);
            return scrollPosition;
        }

        /// <summary>A wheel over the view moves it 20 px a step of the event's delta.</summary>
        public static void EndScrollView()
        {
            Group view = Groups.Count > 0 ? Groups.Peek() : null;
            GUIClip.Pop();
            Event e = Event.current;
            if (view != null && view.Scroll && e.type == EventType.ScrollWheel && view.Rect.Contains(GUIClip.ToLocal(e.screenPosition)))
            {
                float max = Mathf.Max(0f, view.ContentHeight - view.Rect.height);
                PendingScroll[_scrollIndex - 1] = new Vector2(view.Position.x, Mathf.Clamp(view.Position.y + e.delta.y * 20f, 0f, max));
                e.Use();
            }
            EndGroup();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(false, options);

        public static void EndHorizontal() => EndGroup();

        public static void BeginVertical(params GUILayoutOption[] options) => BeginGroup(true, options);

        public static void EndVertical() => EndGroup();

        public static void Space(float pixels)
        {
            Group parent = Groups.Count > 0 ? Groups.Peek() : null;
            bool vertical = parent == null || parent.Vertical;
            Next(new Entry { Width = vertical ? 0f : pixels, Height = vertical ? pixels : 0f });
        }

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);

        internal static Rect GetRect(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            Vector2 size = style.CalcSize(content);
            var entry = new Entry { Width = size.x, Height = size.y };
            Apply(entry, options);
            return Next(entry).Rect;
        }

        private static Group BeginGroup(bool vertical, GUILayoutOption[] options)
        {
            var group = new Group { Vertical = vertical, ExpandWidth = true };
            Apply(group, options);
            Entry got = Next(group);
            group = got as Group ?? group;
            group.Cursor = 0;
            Groups.Push(group);
            return group;
        }

        private static void EndGroup()
        {
            if (Groups.Count > 0) Groups.Pop();
        }

        // In the Layout pass the entry is recorded; after it, the recorded one comes back in order.
        private static Entry Next(Entry fresh)
        {
            Group parent = Groups.Count > 0 ? Groups.Peek() : null;
            if (parent == null) return fresh;
            if (GUI.Layouting)
            {
                parent.Entries.Add(fresh);
                return fresh;
            }
            if (parent.Cursor < parent.Entries.Count && parent.Entries[parent.Cursor].GetType() == fresh.GetType())
                return parent.Entries[parent.Cursor++];
            // The controls changed since the Layout pass (a click changed the page): nothing is placed.
            parent.Cursor++;
            // Unity raises an error on such a mismatch between the Layout pass and a later one,
            // while this stub carries on quietly.
            return fresh;
        }

        private static void Apply(Entry entry, GUILayoutOption[] options)
        {
            foreach (GUILayoutOption o in options)
            {
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: entry.Width = o.value; entry.ExpandWidth = false; break;
                    case GUILayoutOption.Kind.Height: entry.Height = o.value; entry.ExpandHeight = false; break;
                    case GUILayoutOption.Kind.ExpandWidth: entry.ExpandWidth = o.value > 0f; break;
                    case GUILayoutOption.Kind.ExpandHeight: entry.ExpandHeight = o.value > 0f; break;
                }
            }
        }

        /// <summary>The height an entry wants at a width.</summary>
        private static float Measure(Entry e, float width)
        {
            var g = e as Group;
            if (g == null || g.Scroll) return g == null ? e.Height : 0f;
            float h = 0f;
            float[] widths = g.Vertical ? null : Widths(g, width);
            for (int i = 0; i < g.Entries.Count; i++)
            {
                Entry c = g.Entries[i];
                if (g.Vertical) h += Measure(c, ChildWidth(c, width));
                else h = Mathf.Max(h, Measure(c, widths[i]));
            }
            return h;
        }

        private static float ChildWidth(Entry c, float width) => c.ExpandWidth ? width : Mathf.Min(c.Width, width);

        // Across a row: fixed entries keep their width, expanding ones share the rest.
        private static float[] Widths(Group g, float width)
        {
            float fixedSum = 0f;
            int expanding = 0;
            foreach (Entry c in g.Entries)
            {
                if (c.ExpandWidth) expanding++;
                else fixedSum += c.Width;
            }
            var widths = new float[g.Entries.Count];
            for (int i = 0; i < widths.Length; i++)
                widths[i] = g.Entries[i].ExpandWidth ? Mathf.Max(0f, width - fixedSum) / expanding : g.Entries[i].Width;
            return widths;
        }

        private static void Place(Entry e, float x, float y, float width, float height)
        {
            e.Rect = new Rect(x, y, width, height);
            var g = e as Group;
            if (g == null) return;

            if (!g.Vertical)
            {
                float[] widths = Widths(g, width);
                for (int i = 0; i < g.Entries.Count; i++)
                {
                    Place(g.Entries[i], x, y, widths[i], Measure(g.Entries[i], widths[i]));
                    // Entries sit edge to edge, because style margins are never counted here,
                    // unlike Unity's layout, which leaves them between neighbouring controls.
                    x += widths[i];
                }
                return;
            }

            // A scroll view's content starts at its own (0,0), one scrollbar narrower when taller than the view.
            float innerW = width;
            if (g.Scroll)
            {
                x = 0f;
                y = 0f;
                g.ContentHeight = Stack(g, innerW);
                if (g.ContentHeight > height)
                {
                    innerW = Mathf.Max(0f, width - g.ScrollbarWidth);
                    g.ContentHeight = Stack(g, innerW);
                }
            }

            float extra = g.Scroll ? 0f : height - Stack(g, innerW);
            int expanding = 0;
            foreach (Entry c in g.Entries) if (c.ExpandHeight) expanding++;
            foreach (Entry c in g.Entries)
            {
                float cw = ChildWidth(c, innerW);
                float ch = Measure(c, cw) + (c.ExpandHeight && extra > 0f ? extra / expanding : 0f);
                Place(c, x, y, cw, ch);
                y += ch;
            }
        }

        private static float Stack(Group g, float width)
        {
            float h = 0f;
            foreach (Entry c in g.Entries) h += Measure(c, ChildWidth(c, width));
            return h;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUILayout.GetRect(content, style, options);
        }
    }
}
