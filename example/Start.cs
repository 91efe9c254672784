// The start: plays what BepInEx, Unity and the game do for the plug-in. BepInEx loads it, the game
// builds its main menu, then Unity runs frames while a person's commands (one a line on standard
// input) click, type and read the panel.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using HowToFishDirect;
using Steamworks;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Main, Frame and Wait share Clock and _lastFrame, so each frame's delta runs from the
    /// previous frame whichever of them ran it. Load must succeed before any frame or command,
    /// since commands read the texts drawn in the last frame.
    /// </summary>
    public static class Start
    {
        /// <summary>
        /// One sixtieth of a second; as the int milliseconds used for waiting and sleeping it
        /// truncates to 16.
        /// </summary>
        private const float FrameTime = 1f / 60f;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Zero until the first frame, so that frame's delta is the time since Clock started, which
        /// Frame clamps to at most 0.1 s.
        /// </summary>
        private static double _lastFrame;

        public static int Main(string[] args)
        {
            if (!Load(args)) return 2;
            var lines = new BlockingCollection<string>();
            // Console.ReadLine blocks, so it runs on its own thread and hands lines over through
            // the collection; as a background thread it does not keep the process alive once Main
            // returns.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            // Frames go on about 60 a second while the next command is awaited.
            while (true)
            {
                string line;
                // Waits at most 16 ms for a command; either way one frame follows, so a command's
                // own frames are always followed by one more.
                if (lines.TryTake(out line, (int)(FrameTime * 1000)))
                {
                    if (!Execute(line)) break;
                }
                else if (lines.IsCompleted)
                {
                    break;
                }
                Frame();
            }
            EngineLoop.Quit();
            return 0;
        }

        /// <summary>Reads the arguments, loads the plug-in as BepInEx does and builds the game's main menu.</summary>
        public static bool Load(string[] args)
        {
            string dir = null;
            int? language = null;
            // Arguments come in name and value pairs; the i + 1 bound skips a lone trailing name,
            // which the odd-length check below then rejects, as in --dir D --language.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--dir": dir = value; break;
                    case "--game-version": Application.version = value; break;
                    // Numbers are parsed with the invariant culture; one that does not parse
                    // throws instead of printing usage.
                    case "--steam-id": SteamUser.LocalSteamId = ulong.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--steam-language": SteamUtils.UILanguage = value; break;
                    case "--language": language = int.Parse(value, CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine("unknown argument " + args[i]); return false;
                }
            }
            if (dir == null || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: --dir DIR [--game-version V] [--steam-id N] [--steam-language L] [--language N]");
                return false;
            }

            // The config folder is set and created before the plug-in component is added and the
            // menu is built.
            Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            MainMenuScene.Load(dir, language);
            // One frame right away, so the menu has been drawn and the first screen or click
            // command finds texts.
            Frame();
            return true;
        }

        /// <summary>One frame, with the real time since the last one.</summary>
        public static void Frame()
        {
            double now = Clock.Elapsed.TotalSeconds;
            // The delta is clamped to between 0.001 and 0.1 s: after a command that took 2 s the
            // frame still sees 0.1, and two frames in the same millisecond see 0.001.
            EngineLoop.RunFrame((float)Math.Min(0.1, Math.Max(0.001, now - _lastFrame)));
            _lastFrame = now;
        }

        /// <summary>Runs one command; false when it is quit.</summary>
        public static bool Execute(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                // A blank line runs no frame here, though the main loop still runs one after it.
                case "": return true;
                case "quit": return false;
                case "wait": Wait(double.Parse(rest, CultureInfo.InvariantCulture)); return true;
                case "screen": Screen(); return true;
                case "click": Click(rest); return true;
                case "drag": Drag(rest); return true;
                case "type":
                    // Each character becomes a key-down carrying both its KeyFor code and the
                    // character itself; all are queued, then one frame takes them together.
                    foreach (char c in rest) Key(KeyFor(c), c);
                    Frame();
                    return true;
                case "key":
                    string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    KeyCode code;
                    // Names match KeyCode members ignoring case; "key Backspace 3" queues three
                    // key-downs with no character before one frame.
                    if (parts.Length == 0 || !Enum.TryParse(parts[0], true, out code))
                    {
                        Console.WriteLine("no such key: " + rest);
                        return true;
                    }
                    int count = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
                    for (int i = 0; i < count; i++) Key(code, '\0');
                    Frame();
                    return true;
                case "wheel":
                    // The scroll goes to the centre of what was last drawn, so it reaches the
                    // panel wherever it sits; the argument is the vertical delta.
                    EngineLoop.Queue(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, float.Parse(rest, CultureInfo.InvariantCulture)), mousePosition = PanelCentre() });
                    Frame();
                    return true;
                case "language":
                    LocalizationManager.SetLanguage(int.Parse(rest, CultureInfo.InvariantCulture));
                    Frame();
                    return true;
                case "chat":
                    Server.Instance.SendChatMessage(rest);
                    return true;
                default:
                    Console.WriteLine("unknown command: " + verb);
                    return true;
            }
        }

        /// <summary>
        /// Frames with real sleeps between them, so deltas stay near 1/60 s; zero or negative
        /// seconds runs none.
        /// </summary>
        private static void Wait(double seconds)
        {
            double end = Clock.Elapsed.TotalSeconds + seconds;
            while (Clock.Elapsed.TotalSeconds < end)
            {
                Frame();
                Thread.Sleep((int)(FrameTime * 1000));
            }
        }

        private static void Screen()
        {
            // Each drawn text as x,y width×height rounded to whole numbers, with line breaks shown
            // as " / " so one text stays on one output line.
            foreach (DrawnText t in EngineLoop.LastFrameTexts)
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0} {2:0}×{3:0}  {4}", t.Rect.x, t.Rect.y, t.Rect.width, t.Rect.height, t.Text.Replace("\n", " / ")));
            if (!string.IsNullOrEmpty(GUIUtility.systemCopyBuffer)) Console.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer);
        }

        // "click TEXT [N]" picks the Nth drawn text holding TEXT; "click X Y" a screen point.
        private static void Click(string target)
        {
            string[] parts = target.Split(' ');
            float x, y;
            Vector2 point;
            if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                point = new Vector2(x, y);
            }
            else
            {
                // A trailing integer is the occurrence, so "click Copy 2" takes the second match;
                // a text that itself ends in a number, such as "Level 5", needs "click Level 5 1".
                int n;
                int last = target.LastIndexOf(' ');
                if (last > 0 && int.TryParse(target.Substring(last + 1), out n)) target = target.Substring(0, last);
                else n = 1;
                DrawnText? found = null;
                foreach (DrawnText t in EngineLoop.LastFrameTexts)
                    if (t.Text.Contains(target) && --n == 0) { found = t; break; }
                if (found == null)
                {
                    Console.WriteLine("nothing drawn holds: " + target);
                    return;
                }
                point = found.Value.Rect.center;
            }
            Mouse(EventType.MouseDown, point, Vector2.zero);
            Mouse(EventType.MouseUp, point, Vector2.zero);
        }

        // "drag X1 Y1 X2 Y2": mouse down at the first point, one drag to the second, mouse up there.
        private static void Drag(string points)
        {
            float[] p = Array.ConvertAll(points.Split(' ', StringSplitOptions.RemoveEmptyEntries), v => float.Parse(v, CultureInfo.InvariantCulture));
            if (p.Length != 4)
            {
                Console.WriteLine("drag needs X1 Y1 X2 Y2");
                return;
            }
            Vector2 from = new Vector2(p[0], p[1]), to = new Vector2(p[2], p[3]);
            Mouse(EventType.MouseDown, from, Vector2.zero);
            // The whole movement arrives as one drag event whose delta is the full distance.
            Mouse(EventType.MouseDrag, to, to - from);
            Mouse(EventType.MouseUp, to, Vector2.zero);
        }

        // One left-button event at a screen point, then a frame.
        private static void Mouse(EventType type, Vector2 point, Vector2 delta)
        {
            EngineLoop.Queue(new Event { type = type, button = 0, delta = delta, mousePosition = point });
            Frame();
        }

        /// <summary>
        /// Only queues the event; callers run one frame after queueing all of their keys.
        /// </summary>
        private static void Key(KeyCode code, char character)
        {
            EngineLoop.Queue(new Event { type = EventType.KeyDown, keyCode = code, character = character });
        }

        private static KeyCode KeyFor(char c)
        {
            // Unity's letter and digit key codes are consecutive, so 'c' and 'C' both give
            // KeyCode.A + 2, which is C, and '7' gives Alpha7; anything else but space gives None.
            if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
            if (c >= 'A' && c <= 'Z') return KeyCode.A + (c - 'A');
            if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
            return c == ' ' ? KeyCode.Space : KeyCode.None;
        }

        private static Vector2 PanelCentre()
        {
            // The centre of the box around every text drawn last frame: texts spanning x 100 to
            // 300 and 400 to 500 give x 300.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (DrawnText t in EngineLoop.LastFrameTexts)
            {
                minX = Math.Min(minX, t.Rect.x);
                minY = Math.Min(minY, t.Rect.y);
                maxX = Math.Max(maxX, t.Rect.xMax);
                maxY = Math.Max(maxY, t.Rect.yMax);
            }
            // With no texts drawn, the minimums stay above the maximums and the current mouse
            // position is used.
            return minX > maxX ? EngineLoop.MousePosition : new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
        }
    }
}
