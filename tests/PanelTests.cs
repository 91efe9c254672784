/*
 * Checks the overlay panel through a Run. Commands click a text or a screen point, press or type
 * keys, turn the wheel or drag, and the tests read back the texts and rectangles of the last drawn
 * frame, the config file and the log. Fixed screen points assume the stub's 1920 by 1080 screen
 * and the panel's starting place, while stepper clicks are placed from a label's rectangle. Some
 * tests reach private members of Plugin, DirectNet and DirectOverlay by reflection, and several
 * restart in the same directory to prove a setting was saved.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using HowToFishDirect;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PanelTests
    {
        /// <summary>
        /// Formats with the invariant culture, so fractional coordinates always use a dot.
        /// </summary>
        private static void ClickAt(Run run, float x, float y)
        {
            run.Do(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", x, y));
        }

        // The steppers' minus and plus sit right of a row's label, which leaves them 150 px.
        private static void Step(Run run, string label, bool plus)
        {
            // For example, a label ending at x=400 puts the minus at 447 and the plus at 533.
            Rect l = run.RectOf(label);
            ClickAt(run, l.xMax + 150f - (plus ? 17f : 103f), l.center.y);
        }

        /// <summary>
        /// A fixed screen point, so it hits the back button only while the panel is at its starting
        /// place.
        /// </summary>
        private static void Back(Run run) => ClickAt(run, 1379f, 237f);

        [Fact]
        public void LoadingPatchesRegistersAndMakesAnInstallIdOnce()
        {
            string id;
            string dir;
            using (var run = new Run())
            {
                // All three startup steps must succeed and be reported together in one log line.
                Assert.True(Plugin.PatchesCriticalOk && Plugin.PatchesOptionalOk && Plugin.SerializersOk);
                Assert.Contains("critical patches=True, optional patches=True, serializers=True", run.Output);
                // On first start the install id is written to the config as 32 lowercase hex
                // digits.
                id = Regex.Match(run.Config, @"InstallId = ([0-9a-f]{32})\n").Groups[1].Value;
                Assert.NotEmpty(id);
                Assert.DoesNotContain("differs from the tested version", run.Output);
                dir = run.Dir;
            }
            // A second start in the same directory keeps the id, and warns because the given game
            // version differs from the tested one.
            using (var again = Run.In(dir, "--game-version", "1.2.0"))
            {
                Assert.Equal(id, Plugin.InstallId);
                Assert.Contains("Game version 1.2.0 differs from the tested version 1.1.3", again.Output);
            }
        }

        [Fact]
        public void FailedInitializationIsShownAndDisablesCreateAndJoin()
        {
            using (var run = new Run())
            {
                // The setter is reached by reflection, and the short wait lets the panel redraw
                // with the failure.
                typeof(Plugin).GetProperty("SerializersOk").SetValue(null, false);
                run.Wait(0.1f);
                Assert.True(run.Shows("Initialization failed"));
                run.Do(Run.JoinCard);
                Assert.True(run.Shows("Patches not applied — cannot join"));
                run.Do(Run.JoinCard);
                // No join may start while initialization has failed.
                Assert.False(DirectNet.DirectSessionActive);
                Assert.DoesNotContain("Join start", run.Output);
            }
        }

        [Fact]
        public void ToggleKeyAndCloseButtonHideThePanelAndTheConfigRemembers()
        {
            string dir;
            using (var run = new Run())
            {
                // F7 is the default toggle key, and an empty Texts means nothing was drawn.
                run.Do("key F7");
                Assert.Empty(run.Texts);
                run.Do("key F7");
                Assert.True(run.Shows("Pick one to start"));
                // The close button's point at the panel's starting place.
                ClickAt(run, 1871f, 237f);
                Assert.Empty(run.Texts);
                Assert.Contains("ShowOverlay = false", run.Config);
                dir = run.Dir;
            }
            // Restarting in the same directory keeps the panel hidden until the key is pressed,
            // which saves ShowOverlay back to true.
            using (var again = Run.In(dir))
            {
                Assert.Empty(again.Texts);
                again.Do("key F7");
                Assert.True(again.Shows("Pick one to start"));
                Assert.Contains("ShowOverlay = true", again.Config);
            }
        }

        [Fact]
        public void TypingIntoAFieldNeverTogglesThePanel()
        {
            using (var run = new Run())
            {
                // Rebinds the toggle key to A by clicking the key field and pressing A.
                run.Do(Run.SettingsCard, "click click to change", "key A");
                Assert.Contains("ToggleKey = A", run.Config);
                Back(run);
                // Typing a into the focused host field adds the letter instead of toggling the
                // panel.
                run.Do(Run.JoinCard, "click 127.0.0.1", "type a");
                Assert.True(run.Shows("127.0.0.1a"));
                // A bare key press, with no character, still toggles.
                run.Do("key A");
                Assert.Empty(run.Texts);
            }
        }

        [Fact]
        public void HomeCardsOpenTheirPagesAndBackReturns()
        {
            using (var run = new Run())
            {
                Assert.True(run.Shows("Not connected"));
                Assert.True(run.Shows("Quick start"));
                // The header names the mod and the game version it targets.
                Assert.True(run.Shows("HowToFishDirect v1.3.0 · for game 1.1.3"));
                foreach (var (card, title) in new[] { (Run.CreateCard, "Create Room"), (Run.JoinCard, "Join Room"), (Run.SettingsCard, "Mod Settings") })
                {
                    run.Do(card);
                    // Texts[0] is the first text drawn, the page title.
                    Assert.Equal(title, run.Texts[0]);
                    Back(run);
                    Assert.True(run.Shows("Pick one to start"));
                }
                // Once the game leaves the menu, the status line says host and join need the menu.
                MainMenuManager.IsInMenu = false;
                run.Wait(0.1f);
                Assert.True(run.Shows("In game (return to the main menu to host/join)"));
            }
        }

        [Fact]
        public void EachNewStatusLineIsAToastForThreeAndAHalfSeconds()
        {
            using (var run = new Run())
            {
                DirectTransport.SetStatus("Hosting on UDP port 1, max players 1");
                // The toast still shows 3.3 s after the status is set and is gone by 3.6 s, which
                // brackets its 3.5 s life.
                run.Wait(3.3f);
                Assert.True(run.Shows("Hosting on UDP port 1"));
                run.Wait(0.3f);
                Assert.False(run.Shows("Hosting on UDP port 1"));
            }
        }

        [Fact]
        public void ToastKindsPutErrorWordsBeforeSuccessWords()
        {
            // ToastKind is private and static: 2 marks an error, 1 a success and 0 anything else.
            MethodInfo kind = typeof(DirectOverlay).GetMethod("ToastKind", BindingFlags.NonPublic | BindingFlags.Static);
            int Kind(string s) => (int)kind.Invoke(null, new object[] { s });
            // This text holds both a success word and a failure word, and must come out as an
            // error.
            Assert.Equal(2, Kind("已复制失败"));
            Assert.Equal(2, Kind("Connection failed: Timeout"));
            Assert.Equal(2, Kind("Error: save not found: x"));
            Assert.Equal(1, Kind("Copied IP: 10.0.0.1"));
            Assert.Equal(1, Kind("Defaults restored"));
            Assert.Equal(0, Kind("Connecting to 10.0.0.1:7777 …"));
            Assert.Equal(0, Kind("Disconnected"));
        }

        [Fact]
        public void LocalIpsAreListedAndAClickCopiesOne()
        {
            // The expected list mirrors what the page should show: IPv4 unicast addresses of
            // interfaces that are up and not loopback.
            var expected = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString()).ToList();
            using (var run = new Run())
            {
                run.Do(Run.CreateCard);
                foreach (string ip in expected) Assert.True(run.Shows(": " + ip));
                Assert.False(run.Shows("127.0.0.1"));
                // On a machine with no such address the page says so, and there is nothing to
                // click.
                if (expected.Count == 0)
                {
                    Assert.True(run.Shows("(no usable IP found)"));
                    return;
                }
                // Each address is drawn after a colon. Clicking one puts it in the clipboard and
                // shows a toast.
                run.Do("click : " + expected[0]);
                Assert.Equal(expected[0], GUIUtility.systemCopyBuffer);
                Assert.True(run.Shows("Copied IP: " + expected[0]));
            }
        }

        [Fact]
        public void JoinPortAndHistoryComeFromTheConfigDedupedAndCappedThenFillAndClear()
        {
            // Rewrites the config before the start: ten history entries, two of them the same
            // apart from case and spaces, and port 7001.
            using (var run = Run.AgainWithConfig(cfg => cfg.Replace("RecentJoinTargets = ",
                "RecentJoinTargets = a.lan:1| A.LAN:1 |b:2|c:3|d:4|e:5|f:6|g:7|h:8|i:9").Replace("Port = 7777", "Port = 7001")))
            {
                run.Do(Run.JoinCard);
                Assert.Contains("7001", run.Texts);
                // Ten entries minus one duplicate leave nine, capped at eight, so h:8 shows and
                // i:9 does not.
                Assert.True(run.Shows("8 entries, click to fill"));
                Assert.True(run.Shows("h:8"));
                Assert.False(run.Shows("i:9"));
                // Clicking an entry splits it into the host field and the port field.
                run.Do("click b:2");
                Assert.Contains("b", run.Texts);
                Assert.Contains("2", run.Texts);
                // Clear empties the list and the config value.
                run.Do("click Clear");
                Assert.True(run.Shows("No records"));
                Assert.Contains("RecentJoinTargets = \n", run.Config);
            }
        }

        [Fact]
        public void EverySettingChangeLandsInTheConfig()
        {
            using (var run = new Run())
            {
                run.Do(Run.SettingsCard);
                // The title's height before the font changes.
                float before = run.RectOf("Mod Settings").height;
                // Font size steps up from its default 16 to 17, and the title must not shrink.
                Step(run, "Font size", true);
                run.Wait(0.1f);
                Assert.Contains("FontSize = 17", run.Config);
                Assert.Contains("17", run.Texts);
                Assert.True(run.RectOf("Mod Settings").height >= before);
                // Scroll speed steps down from 3 to 2.
                Step(run, "Scroll speed", false);
                Assert.Contains("ScrollSpeed = 2", run.Config);
                run.Do("click Verbose log");
                Assert.Contains("VerboseLogging = false", run.Config);
                // Escape while the key field waits cancels the rebinding, leaving F7.
                run.Do("click click to change", "key Escape");
                Assert.Contains("ToggleKey = F7", run.Config);
                run.Do("click click to change", "key F9");
                Assert.Contains("ToggleKey = F9", run.Config);
                Assert.True(run.Shows("Toggle key set to F9"));
                // Reset restores every value changed above, and the page still shows the install
                // id cut to 12 characters.
                run.Do("click Reset to defaults");
                Assert.Contains("FontSize = 16", run.Config);
                Assert.Contains("ScrollSpeed = 3", run.Config);
                Assert.Contains("VerboseLogging = true", run.Config);
                Assert.Contains("ToggleKey = F7", run.Config);
                Assert.True(run.Shows(Plugin.InstallId.Substring(0, 12) + "…"));
                Assert.True(run.Shows("Patch status"));
                // Show panel is a switch here: clicking it hides the panel and saves that.
                run.Do("click Show panel");
                Assert.Empty(run.Texts);
                Assert.Contains("ShowOverlay = false", run.Config);
            }
        }

        [Fact]
        public void ScrollSpeedMultipliesTheWheelOverThePanel()
        {
            using (var run = new Run())
            {
                // Enough saves that the Create Room page scrolls.
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(run.Dir, "Saves"));
                // Six minimal saves make the page taller than its view.
                for (int i = 0; i < 6; i++) System.IO.File.WriteAllText(System.IO.Path.Combine(run.Dir, "Saves", "world" + i + ".txt"), "island=0\n");
                run.Do(Run.CreateCard);
                // The wait lets the page settle before a position is read.
                run.Wait(0.3f);
                float top = run.RectOf("UDP port").y;
                run.Do("wheel 1");
                // At the default speed 3, one wheel notch moves the content 60 px, that is 20 px
                // per speed step.
                Assert.Equal(top - 60f, run.RectOf("UDP port").y);
                Back(run);
                run.Do(Run.SettingsCard);
                // Two steps down take the speed from 3 to 1, so the same notch moves only 20 px.
                Step(run, "Scroll speed", false);
                Step(run, "Scroll speed", false);
                Back(run);
                // The page reopens at its top, so top is still the reference point.
                run.Do(Run.CreateCard, "wheel 1");
                run.Wait(0.3f);
                Assert.Equal(top - 20f, run.RectOf("UDP port").y);
            }
        }

        [Fact]
        public void ThePanelFollowsTheGameLanguageThenSteamThenTheOs()
        {
            // A Steam language alone gives the Chinese title.
            using (var run = new Run("--steam-language", "schinese"))
            {
                Assert.True(run.Shows("How to Fish · 直连"));
            }
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            try
            {
                // With the OS culture set to Chinese and no Steam language the panel is Chinese; a
                // Steam language of english overrides the OS.
                System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("zh-CN");
                using (var run = new Run())
                {
                    Assert.True(run.Shows("How to Fish · 直连"));
                }
                using (var run = new Run("--steam-language", "english"))
                {
                    Assert.True(run.Shows("How to Fish · Direct"));
                }
            }
            finally
            {
                // Restores the caller's culture so the change does not outlive this test.
                System.Globalization.CultureInfo.CurrentUICulture = culture;
            }
            // A game language given by --language is used, and the language command switches it
            // while running.
            using (var run = new Run("--language", "3"))
            {
                Assert.True(run.Shows("How to Fish · 直连"));
                run.Do("language 1");
                Assert.True(run.Shows("How to Fish · Direct"));
                DirectTransport.SetStatus("Disconnected");
                run.Wait(0.2f);
                Assert.Contains("Disconnected", run.Texts);
                // Changing the language again drops the status text drawn in the previous
                // language.
                run.Do("language 2");
                Assert.DoesNotContain("Disconnected", run.Texts);
            }
        }

        [Fact]
        public void UnloadDetachesUnpatchesAndDestroysTheOverlay()
        {
            // Disposing unloads the plug-in: no overlay object is left, no Harmony patches remain
            // under its id, and the cached network manager is cleared.
            var run = new Run();
            run.Dispose();
            Assert.Null(Object.FindObjectOfType<DirectOverlay>());
            Assert.False(HarmonyLib.Harmony.HasAnyPatches(Plugin.Guid));
            Assert.Null(typeof(DirectNet).GetField("_networkManager", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public void RefusedHostAddressesEachSayWhy()
        {
            // Returns the error message for an address that must be refused.
            string Why(string address)
            {
                string error;
                Assert.False(DirectTransport.TryValidateHostAddress(address, out error));
                return error;
            }
            // A blank entry, an IPv6 address and an address with a port each have their own
            // message.
            Assert.Equal("Please enter the host IP", Why("  "));
            Assert.Equal("IPv6 is not supported; use an IPv4 address or domain", Why("::1"));
            Assert.Equal("Do not include the port; put it in the 'UDP port' field", Why("10.0.0.1:7777"));
            // Each address in two spellings that IPv4 parsing reads the same.
            foreach (string unusable in new[] { "0.0.0.0", "0", "255.255.255.255", "4294967295" })
                Assert.Equal("0.0.0.0 / 255.255.255.255 cannot be used as a host address", Why(unusable));
            // A space, a slash, a backslash, a pipe and a leading dot are all format errors.
            foreach (string noise in new[] { "my host", "host/x", "a\\b", "a|b", ".lan" })
                Assert.Equal("Invalid host address format", Why(noise));
            string none;
            // Surrounding spaces are allowed, and so are domain names.
            Assert.True(DirectTransport.TryValidateHostAddress(" 192.168.0.10 ", out none));
            Assert.True(DirectTransport.TryValidateHostAddress("friend.example.org", out none));
        }

        [Fact]
        public void CreateAndJoinCheckThePortTheSaveAndTheAddressBeforeTheNetwork()
        {
            using (var run = new Run())
            {
                // An address with a port is refused, and the saved LastHostIp keeps its old value.
                run.Do(Run.JoinCard, "click 127.0.0.1", "key Backspace 9", "type 10.0.0.1:1", "click Join Room 2");
                Assert.True(run.Shows("Error: Do not include the port"));
                Assert.Contains("LastHostIp = 127.0.0.1\n", run.Config);
                // An out-of-range port is refused.
                run.Do("click 7777", "key Backspace", "type 99999", "click Join Room 2");
                Assert.True(run.Shows("Error: invalid UDP port"));
                Back(run);
                // Create needs a save first, and port 0 is refused too.
                run.Do(Run.CreateCard, "click Create Room 2");
                Assert.True(run.Shows("Error: select a save first"));
                run.Do("click 7777", "key Backspace 4", "type 0", "click Create Room 2");
                Assert.True(run.Shows("Error: invalid UDP port"));
                // No host or join start was ever logged.
                Assert.DoesNotContain("start:", run.Output);
            }
        }

        [Fact]
        public void AToggleKeyIsReadIgnoringCaseAndAnUnknownOneMeansF7()
        {
            // Each stored value is paired with the key that must work: case is ignored, and a
            // number, an unknown name and None all fall back to F7.
            foreach (var (stored, works) in new[] { ("f8", KeyCode.F8), ("300", KeyCode.F7), ("junk", KeyCode.F7), ("None", KeyCode.F7) })
            {
                // The config holds only this key, so every other setting takes its default.
                using (var run = Run.AgainWithConfig(cfg => "[UI]\nToggleKey = " + stored + "\n"))
                {
                    // The settings page shows the key in use, and pressing that key hides the
                    // panel.
                    Assert.Contains(works.ToString(), run.Texts);
                    run.Do("key " + works);
                    Assert.Empty(run.Texts);
                }
            }
        }

        [Fact]
        public void ADragOnTheTopBarMovesThePanelAndLeavesItWholeOnScreen()
        {
            using (var run = new Run())
            {
                (string, float, float)[] Shifted(float dx, float dy) =>
                    EngineLoop.LastFrameTexts.Select(t => (t.Text, t.Rect.x + dx, t.Rect.y + dy)).ToArray();
                // A text drawn at its full size is not clipped by the screen's edge.
                (string, float, float)[] Sizes() =>
                    EngineLoop.LastFrameTexts.Select(t => (t.Text, t.Rect.width, t.Rect.height)).ToArray();
                // Snapshots of each text's place and size before any drag.
                var before = Shifted(0f, 0f);
                var fullSizes = Sizes();
                // The drag from (1504, 223) to (1204, 423) moves everything by (-300, +200), so
                // adding (300, -200) to the new places gives back the old ones.
                run.Do("drag 1504 223 1204 423");
                Assert.Equal(before, Shifted(300f, -200f));

                // A drag started on the panel body must move nothing.
                Rect body = run.RectOf("Pick one to start");
                var moved = Shifted(0f, 0f);
                run.Do(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} 100 100", body.center.x, body.center.y));
                Assert.Equal(moved, Shifted(0f, 0f));

                // Dragging the title toward the bottom-right corner must stop with every text on
                // screen and at full size.
                Rect title = run.RectOf("How to Fish · Direct");
                run.Do(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} 1915 1075", title.center.x, title.center.y));
                Assert.Equal(fullSizes, Sizes());
                Assert.All(EngineLoop.LastFrameTexts, t => Assert.True(t.Rect.x >= 0f && t.Rect.y >= 0f && t.Rect.xMax <= 1920f && t.Rect.yMax <= 1080f));
            }
        }
    }
}
