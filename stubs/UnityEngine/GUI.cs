// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUIUtility,
// Texture2D). Not Unity: nothing is rendered. OnGUI runs as in Unity, a Layout pass before every
// event, so GUILayout hands out the rects that the Layout pass worked out; texts drawn in the
// Repaint pass are kept, in screen pixels, for the start to print and click.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture => _white ?? (_white = new Texture2D(1, 1));

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * width + x] = color;
        }

        public void Apply()
        {
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public TextAnchor alignment;
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public float fixedWidth;

        public static GUIStyle none => new GUIStyle();

        private float Size => fontSize > 0 ? fontSize : 13f;

        private float LineHeight => Mathf.CeilToInt(Size * 1.3f);

        // An estimate: wide (CJK) characters a font size across, the rest a little over half.
        private float Width(string s)
        {
            float w = 0f;
            foreach (char c in s) w += c >= 0x2E80 ? Size : Size * 0.55f;
            return w;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            float w = 0f;
            foreach (string line in lines) w = Mathf.Max(w, Width(line));
            return new Vector2(w + padding.left + padding.right, lines.Length * LineHeight + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float inner = width - padding.left - padding.right;
            int count = 0;
            foreach (string line in (content.text ?? "").Split('\n'))
            {
                count++;
                if (!wordWrap) continue;
                float x = 0f;
                foreach (string word in line.Split(' '))
                {
                    float ww = Width(word + " ");
                    if (x > 0f && x + ww > inner)
                    {
                        count++;
                        x = 0f;
                    }
                    x += ww;
                }
            }
            return count * LineHeight + padding.top + padding.bottom;
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUIUtility
    {
        /// <summary>The id of the text field that has keyboard focus; 0 for none.</summary>
        public static int keyboardControl;

        public static string systemCopyBuffer = "";
    }

    /// <summary>The current window, area and scroll view: where local (0,0) is on screen, and what shows.</summary>
    internal static class GUIClip
    {
        private struct Clip
        {
            public Vector2 Offset;
            public Rect Visible;
        }

        private static readonly Stack<Clip> Clips = new Stack<Clip>();

        private static Clip Current => Clips.Count > 0 ? Clips.Peek() : new Clip { Visible = new Rect(0f, 0f, Screen.width, Screen.height) };

        internal static void Reset() => Clips.Clear();

        internal static void Push(Rect local, Vector2 scroll)
        {
            Clip c = Current;
            Rect screen = new Rect(c.Offset.x + local.x, c.Offset.y + local.y, local.width, local.height);
            Clips.Push(new Clip { Offset = new Vector2(screen.x - scroll.x, screen.y - scroll.y), Visible = Intersect(c.Visible, screen) });
        }

        internal static void Pop()
        {
            if (Clips.Count > 0) Clips.Pop();
        }

        // A point outside what shows is far away, so no control under it takes the mouse.
        internal static Vector2 ToLocal(Vector2 screen)
        {
            Clip c = Current;
            return c.Visible.Contains(screen) ? screen - c.Offset : new Vector2(-10000f, -10000f);
        }

        internal static Vector2 ToScreen(Vector2 local) => local + Current.Offset;

        /// <summary>The part of a local rect that shows, in screen pixels; width 0 when none.</summary>
        internal static Rect VisibleOnScreen(Rect local)
        {
            Clip c = Current;
            return Intersect(c.Visible, new Rect(local.x + c.Offset.x, local.y + c.Offset.y, local.width, local.height));
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white;

        private static List<DrawnText> _drawn = new List<DrawnText>();
        private static int _controlId;

        // The window being drawn, its rect as DragWindow moves it, and the window a drag holds.
        private static int _windowId;
        private static Rect _windowRect;
        private static int? _draggedWindow;

        internal static bool Repainting => Event.current != null && Event.current.type == EventType.Repaint;

        internal static bool Layouting => Event.current != null && Event.current.type == EventType.Layout;

        /// <summary>Every OnGUI gets a Layout pass before each input event, then Repaint, as in Unity.</summary>
        internal static void RunFrame(List<Component> components, List<Event> events)
        {
            _drawn = new List<DrawnText>();
            events.Add(new Event { type = EventType.Repaint, screenPosition = EngineLoop.MousePosition });
            foreach (Event e in events)
            {
                // A key press happens where the mouse is; a mouse event moves it.
                if (e.type == EventType.KeyDown) e.screenPosition = EngineLoop.MousePosition;
                else EngineLoop.MousePosition = e.screenPosition;
                foreach (Component c in components)
                {
                    if (c.destroyed) continue;
                    Pass(c, new Event { type = EventType.Layout, screenPosition = EngineLoop.MousePosition });
                    Pass(c, e);
                }
            }
            Event.current = null;
            GUIClip.Reset();
            EngineLoop.SetDrawn(_drawn);
        }

        private static void Pass(Component c, Event e)
        {
            Event.current = e;
            GUIClip.Reset();
            GUILayout.BeginPass(c);
            _controlId = 0;
            EngineLoop.Call(c, "OnGUI");
        }

        /// <summary>Draws the window; returns its rect as a drag inside it moved it.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            _windowId = id;
            _windowRect = clientRect;
            GUIClip.Push(clientRect, Vector2.zero);
            try
            {
                Label(new Rect(0f, 0f, clientRect.width, 20f), text, style);
                func(id);
            }
            finally
            {
                GUIClip.Pop();
            }
            return _windowRect;
        }

        /// <summary>
        /// A mouse-down inside position (window coordinates) that no control drawn before has used
        /// starts a drag; each mouse-drag then moves the window by its delta, until the mouse-up.
        /// </summary>
        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                _draggedWindow = _windowId;
                e.Use();
            }
            else if (_draggedWindow == _windowId && e.type == EventType.MouseDrag)
            {
                _windowRect.x += e.delta.x;
                _windowRect.y += e.delta.y;
                e.Use();
            }
            else if (_draggedWindow == _windowId && e.type == EventType.MouseUp)
            {
                _draggedWindow = null;
                e.Use();
            }
        }

        /// <summary>A mouse-down inside takes keyboard focus; typed characters are appended up to maxLength.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = ++_controlId;
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    if (text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            Label(position, text, style);
            return text;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (!Repainting || string.IsNullOrEmpty(text)) return;
            Rect shown = GUIClip.VisibleOnScreen(position);
            if (shown.width > 0f && shown.height > 0f) _drawn.Add(new DrawnText { Rect = shown, Text = text });
        }

        // Textures draw nothing here.
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
        }
    }
}
