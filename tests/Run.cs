using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HowToFishDirect;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A start of the program as the README gives it, in a game folder of its own, driven through
    /// the start's commands; what it prints is kept. Quits (and unloads) on dispose.
    /// </summary>
    public class Run : IDisposable
    {
        // The home page's cards, clicked by their descriptions, which no other text holds.
        public const string CreateCard = "click Host a game and send your IP";
        public const string JoinCard = "click Enter a friend's IP";
        public const string SettingsCard = "click Font, scroll, hotkey";

        public readonly string Dir;
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        public Run(params string[] args) : this(Path.Combine(Path.GetTempPath(), "dc-test-" + Guid.NewGuid().ToString("N")), args, true)
        {
        }

        private Run(string dir, string[] args, bool fresh)
        {
            Dir = dir;
            // One process holds what would be a new program each start.
            SteamUser.LocalSteamId = null;
            SteamUtils.UILanguage = null;
            Application.version = "1.1.3";
            ConnectionManager.IsUsingSteam = true;
            DirectTransport.SetStatus("");
            GUIUtility.systemCopyBuffer = "";
            foreach (string f in new[] { "_gameSet", "_guess" })
                typeof(Plugin).Assembly.GetType("HowToFishDirect.Loc").GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Console.SetOut(_out);
            Assert.True(Example.Start.Load(new[] { "--dir", Dir }.Concat(args).ToArray()));
        }

        /// <summary>A later start in the same game folder.</summary>
        public static Run In(string dir, params string[] args) => new Run(dir, args, false);

        /// <summary>A second start in a first start's game folder, its config edited in between.</summary>
        public static Run AgainWithConfig(Func<string, string> edit)
        {
            var first = new Run();
            first.Dispose();
            File.WriteAllText(first.ConfigPath, edit(first.Config));
            return In(first.Dir);
        }

        public string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "com.htfdirect.directconnect.cfg");

        public string Config => File.ReadAllText(ConfigPath);

        public string Output => _out.ToString();

        public List<string> Texts => EngineLoop.LastFrameTexts.Select(t => t.Text).ToList();

        public bool Shows(string text) => Texts.Any(t => t.Contains(text));

        public Rect RectOf(string text) => EngineLoop.LastFrameTexts.First(t => t.Text.Contains(text)).Rect;

        public void Do(params string[] commands)
        {
            // As the start does, a frame follows each command.
            foreach (string c in commands)
            {
                Example.Start.Execute(c);
                Example.Start.Frame();
            }
        }

        /// <summary>Steps the clock: whole seconds in frames of at most a tenth.</summary>
        public void Wait(float seconds)
        {
            for (; seconds > 0f; seconds -= 0.1f) EngineLoop.RunFrame(Math.Min(0.1f, seconds));
        }

        public void Dispose()
        {
            EngineLoop.Quit();
            Console.SetOut(_console);
        }
    }
}
