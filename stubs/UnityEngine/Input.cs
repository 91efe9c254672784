// Stand-in for Unity's input types (Event, EventType, KeyCode): EngineLoop queues the events
// that the start passes on from a person's commands. Not Unity.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    // Unity's names and values for the usual keys.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public int button;
        public char character;
        public KeyCode keyCode;
        public Vector2 delta;

        // Screen position; mousePosition reads it relative to the current window, area and scroll view.
        internal Vector2 screenPosition;

        public Vector2 mousePosition
        {
            get { return GUIClip.ToLocal(screenPosition); }
            set { screenPosition = GUIClip.ToScreen(value); }
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }
}
