/*
 * Shows an IMGUI panel over the main menu for hosting or joining a direct IP session, drawing
 * every control with UiTheme instead of asset bundles. Update advances the animation and toast
 * timers, rescans local IPv4 addresses every 3 seconds and turns each new
 * DirectTransport.LastStatus message into a toast. OnGUI rebuilds the theme when the font size
 * changes, handles the toggle and rebind keys, keeps the window on screen and draws the current
 * page through GUI.Window. StartHost and StartJoin check the port, save settings to Plugin config,
 * call DirectTransport and then start a watchdog coroutine. The watchdog waits up to 40 seconds
 * for the session to become ready, be rejected or end, and it adds a join address to history only
 * once the session is ready. Widgets share the _hotControl key, which pairs each mouse-down with
 * its mouse-up, and the _hover dictionary of animation values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;

namespace HowToFishDirect
{
    /// <summary>
    /// Drop-in overlay for IP direct connect. Fully programmatic dark UI (no asset bundles)
    /// that sits on top of the vanilla main menu and scales with the overlay font size.
    /// Draws via IMGUI after the game UI.
    /// </summary>
    public class DirectOverlay : MonoBehaviour
    {
        // ---------------------------------------------------------------- State
        private enum Page
        {
            /// <summary>
            /// The four pages handled by the switch in DrawWindow; Home is the default branch of
            /// PageTitle and PageCaption.
            /// </summary>
            Home,
            Host,
            Join,
            Config
        }

        /// <summary>
        /// Upper bound on stored join addresses: AddHistory trims the list back to this length and
        /// LoadHistory stops reading once it reaches it.
        /// </summary>
        private const int MaxHistory = 8;
        /// <summary>
        /// Height of the header strip. Page content starts below it and the drag area covers
        /// exactly this band. ToggleRow also uses it as its row height.
        /// </summary>
        private const float TopBarH = 58f;
        /// <summary>
        /// Seconds a page transition takes. Update raises _pageAnim by deltaTime / 0.18 each frame,
        /// so a 0.06 s frame covers a third of the way.
        /// </summary>
        private const float TransitionTime = 0.18f;

        /// <summary>
        /// Built lazily by EnsureUi and rebuilt whenever the clamped font size differs from
        /// _uiFontSize. The starting value of -1 never matches a clamped size, so the first call
        /// always builds.
        /// </summary>
        private UiTheme _ui;
        private int _uiFontSize = -1;

        /// <summary>
        /// Stored window rect in screen pixels. OnGUI draws a clamped copy each frame and writes
        /// back only the position after a drag, so the width and height here stay at the design
        /// size.
        /// </summary>
        private Rect _window = new Rect(20f, 20f, 560f, 664f);
        /// <summary>
        /// The first visible OnGUI docks the window at the right edge, centered vertically, and
        /// then sets this so the user's later drags are kept.
        /// </summary>
        private bool _positionInitialized = false;
        private bool _visible = true;
        /// <summary>
        /// Set in OnGUI just before GUI.Window, using screen coordinates, and read in DrawWindow to
        /// decide whether to scale the wheel delta.
        /// </summary>
        private bool _mouseInWindow = false;
        /// <summary>
        /// Size clamped in the current OnGUI. It is handed to DrawWindow this way because the
        /// window callback only receives an id.
        /// </summary>
        private float _drawW = 560f;
        private float _drawH = 664f;

        private Page _page = Page.Home;
        private Vector2 _scroll = Vector2.zero;
        private float _pageAnim = 1f; // 1 = settled, counts toward 0 after a navigation
        /// <summary>
        /// Accumulates unscaled seconds. Its sine makes the status dot pulse while a connection is
        /// pending.
        /// </summary>
        private float _pulse = 0f;

        // Host form.
        private string _port = "7777";
        /// <summary>
        /// Replaced by the configured value in Awake when that entry exists.
        /// </summary>
        private int _maxPlayers = DirectTransport.VanillaMaxPlayers;

        // Join form.
        private string _joinIp = "127.0.0.1";
        private string _joinPort = "7777";

        /// <summary>
        /// Hover animation value in 0..1 for each control key, advanced only during Repaint by
        /// Hover. Keys carry the row value (for example "ip." plus an address), so each row
        /// animates on its own.
        /// </summary>
        private readonly Dictionary<string, float> _hover = new Dictionary<string, float>();

        // Toast.
        private int _toastKind = 0; // 0 info, 1 ok, 2 error
        /// <summary>
        /// 99 marks an idle toast: Update stops aging it there, and ShowToast resets it to 0.
        /// </summary>
        private float _toastAge = 99f;
        private string _toastText = string.Empty;

        /// <summary>
        /// Seconds since the last adapter scan; Update rescans and resets it at 3.
        /// </summary>
        private float _ipRefreshTimer = 0f;

        // Local IP list and the host's save selection.
        private readonly List<string> _ipLabels = new List<string>();
        /// <summary>
        /// Parallel to _ipLabels: entry i is the bare address copied when label i is clicked.
        /// </summary>
        private readonly List<string> _ipValues = new List<string>();
        /// <summary>
        /// Name of the save the host will load. Empty means none is chosen, and then
        /// ApplySaveSelection refuses to host.
        /// </summary>
        private string _selectedSaveName = string.Empty;
        /// <summary>
        /// Set after LoadAllServers succeeds, so EnsureSaveList(false) does not reload the list on
        /// every frame of the Host page.
        /// </summary>
        private bool _saveListLoaded = false;

        // Recent join history (plain "ip:port" strings persisted in config).
        private readonly List<string> _history = new List<string>();

        // Address captured when a manual join is requested. It is only written to the
        // real history after the session reaches SessionReady (no immediate success bias).
        private string _pendingHistoryIp;
        /// <summary>
        /// Port paired with _pendingHistoryIp; it is read only when that address is non-empty.
        /// </summary>
        private int _pendingHistoryPort;

        // Interactive key capture for the "切换按键" config row.
        private bool _awaitingKey = false;

        // Tracks the UI language so a stale toast is dropped when it changes.
        private bool _lastChinese;

        // Bounds the wait for an unreachable host.
        private Coroutine _watchdog = null;

        // Key of the control that received the current mouse-down; a click only fires
        // on the matching mouse-up over the same control.
        private string _hotControl;

        // ------------------------------------------------------------ Lifecycle

        private void Awake()
        {
            // Seed fields from the user's config so the overlay opens with saved values.
            try
            {
                // The whole block shares one try, so a throw while reading one entry skips the
                // entries after it and leaves their field defaults in place. The join port starts
                // from the same host port entry, because no separate join-port entry is read here.
                if (Plugin.CfgPort != null) _port = Plugin.CfgPort.Value.ToString();
                if (Plugin.CfgPort != null) _joinPort = Plugin.CfgPort.Value.ToString();
                if (Plugin.CfgMaxPlayers != null) _maxPlayers = Plugin.CfgMaxPlayers.Value;
                if (Plugin.CfgJoinIp != null) _joinIp = Plugin.CfgJoinIp.Value;
                if (Plugin.CfgShowOverlay != null) _visible = Plugin.CfgShowOverlay.Value;
            }
            catch { }

            // History and the IP list are filled once here so the first frame already has rows.
            // The language is captured here so Update does not treat the first frame as a language
            // switch.
            LoadHistory();
            RefreshLocalIps();
            _lastChinese = Loc.Chinese;
        }

        private void OnDestroy()
        {
            // Ends any running watchdog before releasing the theme. Dispose errors are swallowed
            // so teardown always finishes and _ui ends up null.
            StopWatchdog();
            try { if (_ui != null) _ui.Dispose(); } catch { }
            _ui = null;
        }

        private void Update()
        {
            // Unscaled time keeps animations, timers and the watchdog moving even when the game's
            // time scale is 0.
            _pulse += Time.unscaledDeltaTime;

            bool chinese = Loc.Chinese;
            // A language switch drops the current toast, because its text was built in the old
            // language; age 99 marks the toast as idle.
            if (chinese != _lastChinese)
            {
                _lastChinese = chinese;
                _toastText = string.Empty;
                _toastAge = 99f;
            }

            _ipRefreshTimer += Time.unscaledDeltaTime;
            // Rescans adapters every 3 s, so a newly connected virtual LAN adapter shows up
            // without pressing Refresh.
            if (_ipRefreshTimer >= 3f) { _ipRefreshTimer = 0f; RefreshLocalIps(); }

            // MoveTowards stops at 1, so after Go sets the value to 0 the transition settles in
            // TransitionTime seconds and then stays put.
            _pageAnim = Mathf.MoveTowards(_pageAnim, 1f, Time.unscaledDeltaTime / TransitionTime);

            // Once a toast is shown its age grows until it reaches 99. DrawToast hides the text
            // after 3.4 s.
            if (_toastAge < 99f) _toastAge += Time.unscaledDeltaTime;

            // Polling here means any status set through DirectTransport, including the ones from
            // CopyToClipboard and ApplyHistory, becomes a toast on the next frame.
            WatchStatus();
        }

        /// <summary>
        /// Last status string already handled, compared ordinally so only a changed message
        /// produces a new toast.
        /// </summary>
        private string _lastStatusSeen = string.Empty;

        private void WatchStatus()
        {
            string s = DirectTransport.LastStatus;
            // Repeating the same status shows nothing. An empty status updates the tracker without
            // a toast, so the same message set again after a clear pops up again.
            if (string.Equals(s, _lastStatusSeen, StringComparison.Ordinal)) return;
            _lastStatusSeen = s;
            if (string.IsNullOrEmpty(s)) return;
            ShowToast(s, ToastKind(s));
        }

        private static int ToastKind(string s)
        {
            // Error words, Chinese or case-insensitive English, are tested first and give 2;
            // success words give 1; anything else is 0. For example, "已复制 IP" returns 1, while
            // "复制失败…" matches 失败 first and returns 2 even though it also contains a success word.
            if (Contains(s, "错误") || Contains(s, "失败") || Contains(s, "异常") || Contains(s, "超时") || Contains(s, "拒绝")
                || Contains(s, "error", true) || Contains(s, "fail", true) || Contains(s, "exception", true)
                || Contains(s, "reject", true) || Contains(s, "timeout", true) || Contains(s, "invalid", true)
                || Contains(s, "not found", true)) return 2;
            // Checked only after no error word matched, so a message holding both kinds always
            // counts as an error.
            if (Contains(s, "已") || Contains(s, "copied", true) || Contains(s, "hosting", true)
                || Contains(s, "filled", true) || Contains(s, "restored", true)) return 1;
            return 0;
        }

        private static bool Contains(string s, string sub, bool ignoreCase = false)
        {
            // A null or empty status counts as no match, so ToastKind can be called with anything.
            if (string.IsNullOrEmpty(s)) return false;
            // Chinese keywords use an ordinal match; English keywords use OrdinalIgnoreCase, so
            // "Timeout" and "timeout" both match.
            return s.IndexOf(sub, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
        }

        // -------------------------------------------------------------- Drawing

        private void OnGUI()
        {
            try
            {
                // Theme setup and key handling run before the visibility check, so the toggle key
                // still works while the panel is hidden. Key capture itself returns early when the
                // panel is hidden.
                EnsureUi();
                HandleKeyCapture();
                HandleToggleKey();

                if (!_visible)
                {
                    // Clearing the armed control keeps a mouse-down from before hiding from firing
                    // a click once the panel reappears.
                    _hotControl = null;
                    return;
                }

                if (!_positionInitialized)
                {
                    _positionInitialized = true;
                    try
                    {
                        // One-time docking uses the width limited to the screen minus 20 px and
                        // leaves a 16 px right margin. On a 1920x1080 screen: w = 560, x = 1920 -
                        // 560 - 16 = 1344, y = (1080 - 664) / 2 = 208.
                        float wOnce = Mathf.Min(_window.width, Mathf.Max(1f, Screen.width - 20f));
                        float hOnce = Mathf.Min(_window.height, Mathf.Max(1f, Screen.height - 20f));
                        _window.x = Mathf.Max(0f, Screen.width - wOnce - 16f);
                        _window.y = Mathf.Max(0f, (Screen.height - hOnce) * 0.5f);
                    }
                    catch { }
                }

                Rect wr = _window;
                // The drawn rect is shrunk to the screen minus 20 px and its origin clamped so the
                // whole window stays visible. On a 1280x600 screen the height becomes 580 and y is
                // at most 20.
                wr.width = Mathf.Max(1f, Mathf.Min(_window.width, Screen.width - 20f));
                wr.height = Mathf.Max(1f, Mathf.Min(_window.height, Screen.height - 20f));
                wr.x = Mathf.Clamp(_window.x, 0f, Mathf.Max(0f, Screen.width - wr.width));
                wr.y = Mathf.Clamp(_window.y, 0f, Mathf.Max(0f, Screen.height - wr.height));
                _drawW = wr.width;
                _drawH = wr.height;

                // Track whether the mouse is over the window so wheel input can be scaled for our scroll view.
                Vector2 mp = (Event.current != null) ? Event.current.mousePosition : new Vector2(-1000f, -1000f);
                // Event.current is in screen coordinates here, outside the window callback,
                // matching wr.
                _mouseInWindow = wr.Contains(mp);

                // GUI.Window calls DrawWindow with coordinates local to the window and returns the
                // rect after any drag from the top bar.
                Rect newRect = GUI.Window(1213482033, wr, DrawWindow, "", _ui.Window);
                // Only the dragged position is stored, clamped loosely to the screen minus 40 px.
                // The next frame's clamp above then pulls the window fully back on screen.
                _window.x = Mathf.Clamp(newRect.x, 0f, Mathf.Max(0f, Screen.width - 40f));
                _window.y = Mathf.Clamp(newRect.y, 0f, Mathf.Max(0f, Screen.height - 40f));
            }
            catch (Exception e)
            {
                // Any failure is logged and the frame ends without rethrowing; the next OnGUI
                // tries again.
                Plugin.LogError("OnGUI failed: " + e);
            }
        }

        private void EnsureUi()
        {
            // The font size falls back to 16 when config is missing or throws, and is clamped to
            // 10..28. Changing it from the Config stepper disposes the old theme and builds a new
            // one here on the next OnGUI.
            int size = 16;
            try { if (Plugin.CfgFontSize != null) size = Mathf.Clamp(Plugin.CfgFontSize.Value, 10, 28); } catch { }
            if (_ui == null || size != _uiFontSize)
            {
                try { if (_ui != null) _ui.Dispose(); } catch { }
                _uiFontSize = size;
                _ui = new UiTheme(size);
            }
        }

        private void DrawWindow(int id)
        {
            // Uses the size clamped in OnGUI this frame, so the layout matches the rect GUI.Window
            // was given.
            float W = _drawW;
            float H = _drawH;

            DrawTopBar(W);

            // Content area starts below the top bar. Max(1, ...) keeps the area height positive
            // when the window is squeezed.
            GUILayout.BeginArea(new Rect(0f, TopBarH, W, Mathf.Max(1f, H - TopBarH)));
            // Page transition: a gentle rise + fade as content settles.
            float t = EaseOutCubic(Mathf.Clamp01(_pageAnim));
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(t * 1.2f));
            // Passes no styles for the horizontal bar and the background, so only the themed
            // vertical scrollbar can appear.
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, _ui.Scrollbar, GUIStyle.none);
            GUILayout.BeginHorizontal();
            GUILayout.Space(18f);
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            GUILayout.Space(14f + (1f - t) * 14f);

            // A page that throws is logged, and the End calls below still run, so the layout
            // groups stay balanced for the rest of the window.
            try
            {
                switch (_page)
                {
                    case Page.Home: DrawHome(); break;
                    case Page.Host: DrawHost(); break;
                    case Page.Join: DrawJoin(); break;
                    case Page.Config: DrawConfig(); break;
                }
            }
            catch (Exception e)
            {
                Plugin.LogError("Page draw failed: " + e);
            }

            GUILayout.Space(18f);
            GUILayout.EndVertical();
            GUILayout.Space(18f);
            GUILayout.EndHorizontal();

            // Scale the wheel delta for the scroll view while the mouse is over the window.
            Event ev = Event.current;
            // The wheel delta is multiplied before EndScrollView, which is where the scroll view
            // reads wheel events, and restored afterward. With scroll speed 3, a wheel delta of 1
            // scrolls as 3.
            bool swallowWheel = _mouseInWindow && ev != null && ev.type == EventType.ScrollWheel;
            Vector2 wheelSaved = Vector2.zero;
            if (swallowWheel)
            {
                wheelSaved = ev.delta;
                ev.delta = new Vector2(wheelSaved.x, wheelSaved.y * ScrollMultiplier());
            }

            GUILayout.EndScrollView();

            // Restoring the raw delta keeps the scaling from leaking to anything else that sees
            // this event.
            if (swallowWheel) ev.delta = wheelSaved;

            // Restores the color saved before the fade, so the toast and drag area are drawn at
            // full alpha.
            GUI.color = prev;
            GUILayout.EndArea();

            // Any mouse-up disarms the pending click after the controls have had a chance to match
            // it, so releasing outside a control cancels it.
            if (ev != null && ev.type == EventType.MouseUp) _hotControl = null;

            // Drawn after EndArea in window coordinates, so the toast stays pinned near the bottom
            // whatever the scroll position.
            DrawToast(W, H);

            // Only the top bar drags the window. DragWindow is called last so the back, close and
            // other top bar controls, which consume their mouse-down, get the event first.
            GUI.DragWindow(new Rect(0f, 0f, W, TopBarH));
        }

        private void DrawTopBar(float W)
        {
            float x = 18f;

            // Sub-pages show a back button that returns to Home and shifts the title right by 46
            // px. Home shows the brand mark instead and shifts it by 42 px.
            if (_page != Page.Home)
            {
                Rect back = new Rect(x, 12f, 34f, 34f);
                if (IconButton(back, "top.back", IconKind.ChevronLeft, true, 18f)) Go(Page.Home);
                x += 46f;
            }
            else
            {
                // Brand mark.
                Rect mark = new Rect(x, 14f, 30f, 30f);
                // Brand mark: a filled 30 px circle with a 14 px white ring centered inside it.
                _ui.Fill(mark, 15f, _ui.Primary);
                _ui.Ring(new Rect(mark.x + 8f, mark.y + 8f, 14f, 14f), 7f, new Color(1f, 1f, 1f, 0.92f));
                x += 42f;
            }

            string title = PageTitle(_page);
            string caption = PageCaption(_page);

            // Leaves 214 px on the right for the hotkey hint and close button, but never less than
            // 80 px for the title.
            float titleW = Mathf.Max(80f, W - x - 214f);
            // Without a caption the title sits alone at y 16; otherwise it moves up to y 5 and the
            // caption sits at y 31.
            if (string.IsNullOrEmpty(caption))
            {
                _ui.DrawText(new Rect(x, 16f, titleW, 26f), title, _ui.Title);
            }
            else
            {
                _ui.DrawText(new Rect(x, 5f, titleW, 26f), title, _ui.Title);
                _ui.DrawText(new Rect(x, 31f, titleW, 18f), caption, _ui.Caption);
            }

            // Hotkey hint: key cap plus "show/hide" label, left of the close button.
            string keyName = ToggleKeyName();
            // The hint pill is sized from measured text: key cap = key width + 18, total = key cap
            // + 8 + label width + 20. It is right-aligned so it ends 12 px before the 30 px close
            // button, which sits 18 px from the edge.
            Vector2 keyDims = _ui.TextSize(keyName, _ui.Caption);
            string labelText = Loc.T("显示/隐藏", "show/hide");
            Vector2 labelDims = _ui.TextSize(labelText, _ui.Caption);
            float keyW = keyDims.x + 18f;
            float totalW = keyW + 8f + labelDims.x + 20f;
            Rect kbRoot = new Rect(W - 18f - 30f - 12f - totalW, 15f, totalW, 28f);
            _ui.Fill(kbRoot, 14f, new Color(1f, 1f, 1f, 0.05f));
            _ui.Ring(kbRoot, 14f, _ui.Border);
            Rect keyBtn = new Rect(kbRoot.x + 8f, kbRoot.y + 5f, keyW, 18f);
            _ui.Fill(keyBtn, 5f, new Color(1f, 1f, 1f, 0.10f));
            _ui.Ring(keyBtn, 5f, _ui.BorderHi);
            // Centers the key name inside its cap using the measured width, with 2 px of slack so
            // the last glyph is not clipped.
            _ui.DrawText(new Rect(keyBtn.center.x - keyDims.x * 0.5f, keyBtn.y, keyDims.x + 2f, keyBtn.height), keyName, _ui.Caption, _ui.Text);
            _ui.DrawText(new Rect(keyBtn.xMax + 6f, kbRoot.y, labelDims.x + 6f, kbRoot.height), labelText, _ui.Caption);

            Rect close = new Rect(W - 18f - 30f, 14f, 30f, 30f);
            // Closing hides the panel and also turns the Show panel config off; the toggle key
            // brings it back.
            if (IconButton(close, "top.close", IconKind.Close, true, 18f)) HidePanel();

            // One-pixel divider along the bottom edge of the top bar, inset 16 px on each side.
            _ui.Fill(new Rect(16f, TopBarH - 1f, W - 32f, 1f), 0f, _ui.Divider);
        }

        private static string PageTitle(Page p)
        {
            switch (p)
            {
                case Page.Host: return Loc.T("创建房间", "Create Room");
                case Page.Join: return Loc.T("加入房间", "Join Room");
                case Page.Config: return Loc.T("模组配置", "Mod Settings");
                // Used for Home and any other value, so Home needs no case of its own.
                default: return Loc.T("How to Fish · 直连", "How to Fish · Direct");
            }
        }

        private static string PageCaption(Page p)
        {
            switch (p)
            {
                case Page.Host: return Loc.T("作为主机开一局", "Host a game");
                case Page.Join: return Loc.T("连接到好友的世界", "Join a friend's world");
                case Page.Config: return Loc.T("外观、行为与诊断", "Appearance, behavior & diagnostics");
                default: return Loc.T("IP 直连联机 · 无需 Steam", "IP direct connect · no Steam");
            }
        }

        // -------------------------------------------------------------- Pages

        private void DrawHome()
        {
            // The status card comes first on Home so the connection state is visible before any
            // navigation.
            DrawStatusCard();
            GUILayout.Space(16f);

            Rect section = Row(20f);
            _ui.DrawText(section, Loc.T("选择一项开始", "Pick one to start"), _ui.Muted);
            GUILayout.Space(8f);

            // Each card calls Go with its target page when clicked. The return value is not needed
            // here.
            NavCard("home.host", IconKind.Plus, _ui.Primary,
                Loc.T("创建房间", "Create Room"),
                Loc.T("作为主机开一局，把本机 IP 发给朋友", "Host a game and send your IP to a friend"),
                true, Page.Host);
            GUILayout.Space(12f);
            NavCard("home.join", IconKind.ArrowRight, _ui.Amber,
                Loc.T("加入房间", "Join Room"),
                Loc.T("输入好友的 IP，进入他的世界", "Enter a friend's IP to join their world"),
                true, Page.Join);
            GUILayout.Space(12f);
            NavCard("home.config", IconKind.Sliders, _ui.Blue,
                Loc.T("模组配置", "Mod Settings"),
                Loc.T("字体、滚轮、快捷键与诊断信息", "Font, scroll, hotkey & diagnostics"),
                true, Page.Config);

            GUILayout.Space(12f);
            DrawQuickGuide();

            // The Disconnect button shows only while a direct session exists. The watchdog is
            // stopped before disconnecting, so no history write and no abort-to-menu can follow
            // from it.
            if (DirectNet.DirectSessionActive)
            {
                GUILayout.Space(18f);
                Rect dc = Row(48f);
                if (PrimaryButton(dc, Loc.T("断开连接", "Disconnect"), IconKind.Power, _ui.Danger, _ui.DangerHi, _ui.OnDanger, true, "home.disconnect"))
                {
                    StopWatchdog();
                    DirectTransport.Disconnect();
                }
            }

            GUILayout.Space(18f);
            DrawFooter();
        }

        private void DrawStatusCard()
        {
            // Fixed 68 px card with the status dot at left and two text lines.
            Rect r = Row(68f);
            _ui.Fill(r, 12f, _ui.Card);
            _ui.Ring(r, 12f, _ui.Border);

            Color dot = StatusColor();
            // While a session exists but is not ready yet, the dot's alpha swings between 0.4 and
            // 1.0 with a sine of _pulse * 5. Otherwise it is solid.
            float pulse = (DirectNet.DirectSessionActive && !DirectTransport.SessionReady)
                ? 0.40f + 0.60f * (0.5f + 0.5f * Mathf.Sin(_pulse * 5f)) : 1f;

            Rect d = new Rect(r.x + 18f, r.center.y - 7f, 14f, 14f);
            _ui.Fill(d, 7f, UiTheme.WithA(dot, pulse));

            _ui.DrawText(new Rect(r.x + 44f, r.y + 12f, r.width - 60f, 24f), StatusTitle(), _ui.CardTitle);
            _ui.DrawText(new Rect(r.x + 44f, r.y + 37f, r.width - 60f, 20f), StatusDetail(), _ui.Muted);
        }

        private string StatusTitle()
        {
            // Checked in priority order: failed initialization, a reject reason, ready,
            // connecting, idle. StatusDetail and StatusColor follow the same order, so title, text
            // and dot color always agree.
            if (!Plugin.Ready) return Loc.T("初始化失败", "Initialization failed");
            if (!string.IsNullOrEmpty(DirectNet.LastRejectReason)) return Loc.T("连接被拒绝", "Connection rejected");
            if (DirectTransport.SessionReady) return Loc.T("已连接", "Connected");
            if (DirectNet.DirectSessionActive) return Loc.T("连接中…", "Connecting…");
            return Loc.T("未连接", "Not connected");
        }

        private string StatusDetail()
        {
            if (!Plugin.Ready) return Loc.T("补丁或序列化器未生效（本模组适配 " + Plugin.SupportedGameVersion + "）", "Patches or serializers failed (this mod targets " + Plugin.SupportedGameVersion + ")");
            if (!string.IsNullOrEmpty(DirectNet.LastRejectReason)) return DirectNet.LastRejectReason;
            if (DirectTransport.SessionReady) return Loc.T("已进入房间，按 " + ToggleKeyName() + " 可隐藏面板", "In the room. Press " + ToggleKeyName() + " to hide the panel");
            if (DirectNet.DirectSessionActive) return Loc.T("正在与主机建立连接…", "Connecting to the host…");
            // Only the detail text tells in-game apart from the idle menu state; both share the
            // "Not connected" title.
            if (!InMenu) return Loc.T("游戏中（回到主菜单才能创建/加入）", "In game (return to the main menu to host/join)");
            return Loc.T("在主菜单选择「创建房间」或「加入房间」", "Choose Create Room or Join Room in the main menu");
        }

        private Color StatusColor()
        {
            if (!Plugin.Ready) return _ui.Danger;
            if (!string.IsNullOrEmpty(DirectNet.LastRejectReason)) return _ui.Danger;
            if (DirectTransport.SessionReady) return _ui.Primary;
            if (DirectNet.DirectSessionActive) return _ui.Amber;
            return _ui.TextDim;
        }

        private void DrawFooter()
        {
            Rect r = Row(22f);
            // Built from the plugin and supported game version constants, so the footer follows
            // them without edits here.
            string line = Loc.T("HowToFishDirect v" + Plugin.PluginVersion + "　·　适配游戏 " + Plugin.SupportedGameVersion,
                                "HowToFishDirect v" + Plugin.PluginVersion + " · for game " + Plugin.SupportedGameVersion);
            _ui.DrawText(r, line, _ui.Caption);
        }

        private void DrawQuickGuide()
        {
            // Fixed box with the header 12 px down and the three steps every 24 px starting 38 px
            // down. Each step has a numbered dot whose digit is centered using its measured width.
            Rect r = Row(104f);
            _ui.Fill(r, 12f, new Color(1f, 1f, 1f, 0.025f));
            _ui.Ring(r, 12f, _ui.Divider);
            _ui.DrawText(new Rect(r.x + 16f, r.y + 12f, r.width - 32f, 20f), Loc.T("快速上手", "Quick start"), _ui.Section);

            string[] steps =
            {
                Loc.T("主机：进入「创建房间」，点一下复制本机 IP", "Host: open Create Room and click to copy your IP"),
                Loc.T("把 IP 与端口发给朋友（同一虚拟局域网最省事）", "Send the IP and port to your friend (a virtual LAN is easiest)"),
                Loc.T("朋友：进入「加入房间」，填入 IP 后点「加入房间」", "Friend: open Join Room, enter the IP and click Join Room"),
            };

            for (int i = 0; i < steps.Length; i++)
            {
                float yy = r.y + 38f + i * 24f;
                Rect dot = new Rect(r.x + 18f, yy + 2f, 18f, 18f);
                _ui.Fill(dot, 9f, UiTheme.WithA(_ui.Primary, 0.18f));
                string n = (i + 1).ToString();
                float nw = _ui.TextSize(n, _ui.Caption).x;
                _ui.DrawText(new Rect(dot.center.x - nw * 0.5f, dot.y, nw + 2f, dot.height), n, _ui.Caption, _ui.Primary);
                _ui.DrawText(new Rect(r.x + 46f, yy, r.width - 62f, 22f), steps[i], _ui.Muted);
            }
        }

        private void DrawHost()
        {
            // The banner explains why Create is disabled. Outside the menu the reason is location;
            // inside the menu CanAct fails only when the plugin is not Ready.
            bool inMenu = InMenu;
            bool ok = CanAct();
            if (!ok)
                Banner(inMenu ? Loc.T("补丁未生效，无法创建房间", "Patches not applied — cannot host")
                              : Loc.T("仅能在主菜单创建房间，请先回到主菜单", "You can only host from the main menu"), true);

            Section(Loc.T("存档", "Save"));
            // The save list loads lazily and only in the menu, because EnsureSaveList needs
            // SaveManager there. In game the chosen name is shown read-only.
            if (inMenu)
            {
                EnsureSaveList(false);
                DrawSaveSection();
            }
            else
            {
                Rect r0 = Row(26f);
                _ui.DrawText(r0, Loc.T("当前：", "Current: ") + SaveName() + Loc.T("　（游戏中不可更改）", " (cannot change in game)"), _ui.Muted);
            }

            Section(Loc.T("房间设置", "Room"));
            // At most 6 characters are accepted here; the number itself is checked only in
            // StartHost.
            FieldRow(Loc.T("UDP 端口", "UDP port"), ref _port, "7777", 6);
            // The stepper keeps the count within 1..VanillaMaxPlayers. The value reaches config
            // only when hosting starts.
            _maxPlayers = StepperRow(Loc.T("总人数（含主机）", "Max players (incl. host)"), _maxPlayers, 1, DirectTransport.VanillaMaxPlayers, "host.max");

            GUILayout.Space(12f);
            Rect create = Row(52f);
            // Disabled unless CanAct, so a click outside the menu or with failed patches does
            // nothing.
            if (PrimaryButton(create, Loc.T("创建房间", "Create Room"), IconKind.Plus, _ui.Primary, _ui.PrimaryHi, _ui.OnPrimary, ok, "host.create"))
            {
                StartHost();
            }

            Section(Loc.T("本机 IP（点击复制）", "Local IP (click to copy)"));
            Rect hr = Row(24f);
            _ui.DrawText(new Rect(hr.x, hr.y, hr.width - 88f, 24f), Loc.T("把其中一个发给朋友", "Send one to your friend"), _ui.Caption);
            Rect refresh = new Rect(hr.xMax - 84f, hr.y, 84f, 24f);
            // Refresh runs the same scan that Update runs every 3 s, without waiting for the
            // timer.
            if (GhostButton(refresh, Loc.T("刷新", "Refresh"), "host.refresh", true)) RefreshLocalIps();

            GUILayout.Space(4f);
            DrawIpList();

            GUILayout.Space(14f);
            Rect h2 = Row(46f);
            _ui.DrawText(h2, Loc.T("提示：若双方不在同一局域网，请用内网穿透工具（如 Radmin / ZeroTier）后再填入其 IP。", "Tip: if you are not on the same LAN, use a virtual-LAN tool (Radmin / ZeroTier) and enter that IP."), _ui.Wrap);
        }

        private void DrawIpList()
        {
            // An empty list shows one muted line instead of rows, covering machines where no
            // adapter is up or enumeration failed.
            if (_ipValues.Count == 0)
            {
                Rect none = Row(24f);
                _ui.DrawText(none, Loc.T("（未检测到可用 IP）", "(no usable IP found)"), _ui.Muted);
                return;
            }

            for (int i = 0; i < _ipValues.Count; i++)
            {
                string value = _ipValues[i];
                Rect row = Row(36f);
                bool hovered = row.Contains(Event.current.mousePosition);
                // The hover and click keys include the address, so each row keeps its own
                // animation and armed-click state.
                float h = Hover("ip." + value, hovered, 10f);

                _ui.Fill(row, 8f, new Color(1f, 1f, 1f, 0.04f * h));
                _ui.Icon(new Rect(row.x + 10f, row.center.y - 8f, 16f, 16f), IconKind.Copy, Color.Lerp(_ui.TextDim, _ui.Primary, h));
                _ui.DrawText(new Rect(row.x + 34f, row.y, row.width - 120f, row.height), _ipLabels[i], _ui.Body);
                _ui.DrawText(new Rect(row.xMax - 96f, row.y, 86f, row.height), Loc.T("点击复制", "click to copy"), _ui.Caption, UiTheme.WithA(_ui.TextMuted, 0.4f + 0.6f * h));

                if (Click(row, true, "ip." + value))
                {
                    // Copies the bare address from _ipValues, not the label with the adapter name
                    // and virtual tag.
                    CopyToClipboard(value);
                }
            }
        }

        private void DrawJoin()
        {
            // Uses the same gate as hosting: in the menu and with the plugin Ready.
            bool ok = CanAct();
            if (!ok)
                Banner(InMenu ? Loc.T("补丁未生效，无法加入房间", "Patches not applied — cannot join")
                               : Loc.T("仅能在主菜单加入房间，请先回到主菜单", "You can only join from the main menu"), true);

            Section(Loc.T("连接信息", "Connection"));
            // Accepts up to 128 characters so a hostname fits as well as an IPv4 address;
            // StartJoin trims the text.
            FieldRow(Loc.T("主机 IP", "Host IP"), ref _joinIp, Loc.T("例如 192.168.0.10 或域名", "e.g. 192.168.0.10 or a domain"), 128);
            FieldRow(Loc.T("UDP 端口", "UDP port"), ref _joinPort, "7777", 6);

            GUILayout.Space(12f);
            Rect joinBtn = Row(52f);
            if (PrimaryButton(joinBtn, Loc.T("加入房间", "Join Room"), IconKind.ArrowRight, _ui.Amber, _ui.AmberHi, _ui.OnAmber, ok, "join.connect"))
            {
                // Nothing is written to history here; StartJoin only records a pending address.
                StartJoin();
            }

            Section(Loc.T("最近房间", "Recent rooms"));
            DrawHistory();
        }

        private void DrawHistory()
        {
            Rect hr = Row(24f);
            _ui.DrawText(
                new Rect(hr.x, hr.y, hr.width - 76f, 24f),
                _history.Count == 0 ? Loc.T("暂无记录", "No records") : Loc.T("共 " + _history.Count + " 条，点击填入", _history.Count + " entries, click to fill"),
                _ui.Muted);
            Rect clear = new Rect(hr.xMax - 68f, hr.y, 68f, 24f);
            // Clear is enabled only when entries exist. It empties the list and saves an empty
            // string to config right away.
            if (GhostButton(clear, Loc.T("清空", "Clear"), "join.clear", _history.Count > 0))
            {
                _history.Clear();
                SaveHistory();
            }

            GUILayout.Space(4f);

            if (_history.Count == 0)
            {
                Rect empty = Row(24f);
                _ui.DrawText(empty, Loc.T("成功加入一次后会自动记录。", "Saved automatically after you join a room once."), _ui.Caption);
                return;
            }

            for (int i = 0; i < _history.Count; i++)
            {
                string entry = _history[i];
                Rect row = Row(36f);
                bool hovered = row.Contains(Event.current.mousePosition);
                // Entries are unique (case-insensitive) after AddHistory and LoadHistory, so the
                // entry text works as a per-row key.
                float h = Hover("hist." + entry, hovered, 10f);

                _ui.Fill(row, 8f, new Color(1f, 1f, 1f, 0.04f * h));
                _ui.Icon(new Rect(row.x + 10f, row.center.y - 8f, 16f, 16f), IconKind.ArrowRight, Color.Lerp(_ui.TextDim, _ui.Amber, h));
                _ui.DrawText(new Rect(row.x + 34f, row.y, row.width - 110f, row.height), entry, _ui.Body);
                _ui.DrawText(new Rect(row.xMax - 80f, row.y, 70f, row.height), Loc.T("填入", "fill"), _ui.Caption, UiTheme.WithA(_ui.TextMuted, 0.4f + 0.6f * h));

                if (Click(row, true, "hist." + entry))
                {
                    // Clicking only fills the IP and port fields; the user still has to press
                    // Join.
                    ApplyHistory(entry);
                }
            }
        }

        private void DrawConfig()
        {
            Section(Loc.T("外观", "Appearance"));
            // Each setting is read from config, shown in a stepper or toggle, and written back
            // only when the value changed, so drawing does not touch config every frame. A new
            // font size is picked up by EnsureUi on the next OnGUI.
            int oldSize = Plugin.CfgFontSize != null ? Plugin.CfgFontSize.Value : 16;
            int newSize = StepperRow(Loc.T("字号", "Font size"), oldSize, 10, 28, "cfg.font");
            if (newSize != oldSize && Plugin.CfgFontSize != null) Plugin.CfgFontSize.Value = newSize;

            int oldScroll = Plugin.CfgScrollSpeed != null ? Plugin.CfgScrollSpeed.Value : 3;
            // Scroll speed is limited to 1..8, the same range ScrollMultiplier clamps to.
            int newScroll = StepperRow(Loc.T("滚轮速度", "Scroll speed"), oldScroll, 1, 8, "cfg.scroll");
            if (newScroll != oldScroll && Plugin.CfgScrollSpeed != null) Plugin.CfgScrollSpeed.Value = newScroll;

            Section(Loc.T("行为", "Behavior"));
            bool oldShow = Plugin.CfgShowOverlay != null && Plugin.CfgShowOverlay.Value;
            bool newShow = ToggleRow("cfg.show", Loc.T("显示面板", "Show panel"), Loc.T("关闭后可用快捷键再次打开", "Reopen with the hotkey after closing"), oldShow, true);
            // Turning Show panel off hides the panel at once and cancels any pending rebind; the
            // toggle key can reopen it.
            if (newShow != oldShow)
            {
                if (Plugin.CfgShowOverlay != null) Plugin.CfgShowOverlay.Value = newShow;
                _visible = newShow;
                if (!newShow) _awaitingKey = false;
            }

            bool oldVerbose = Plugin.CfgVerbose != null && Plugin.CfgVerbose.Value;
            bool newVerbose = ToggleRow("cfg.verbose", Loc.T("详细日志", "Verbose log"), Loc.T("在 BepInEx 日志中记录更多调试信息", "Write extra debug info to the BepInEx log"), oldVerbose, true);
            // Written back only on change, like the other rows.
            if (newVerbose != oldVerbose && Plugin.CfgVerbose != null) Plugin.CfgVerbose.Value = newVerbose;

            // The row only arms capture; the key itself is read by HandleKeyCapture at the start
            // of OnGUI.
            KeyCaptureRow();

            Section(Loc.T("关于", "About"));
            AboutRow(Loc.T("模组版本", "Mod version"), "v" + Plugin.PluginVersion);
            // Shows the supported version next to Application.version so a mismatch can be seen at
            // a glance.
            AboutRow(Loc.T("适配游戏", "Game version"), Plugin.SupportedGameVersion + Loc.T("（当前 ", " (current ") + Application.version + Loc.T("）", ")"));
            AboutRow(Loc.T("补丁状态", "Patch status"), Plugin.PatchesCriticalOk ? Loc.T("正常", "OK") : Loc.T("异常", "Failed"),
                Plugin.PatchesCriticalOk ? _ui.Primary : _ui.Danger);
            // The id is shortened by ShortId, so only its first 12 characters appear.
            AboutRow(Loc.T("本机 ID", "Install ID"), ShortId(Plugin.InstallId));

            Section(Loc.T("诊断", "Diagnostics"));
            DrawDiagnostics();

            GUILayout.Space(14f);
            Rect reset = Row(44f);
            // Reset writes defaults straight into config; the font size change then rebuilds the
            // theme through EnsureUi.
            if (GhostButton(reset, Loc.T("恢复默认设置", "Reset to defaults"), "cfg.reset", true)) ResetConfig();
        }

        private void KeyCaptureRow()
        {
            Rect r = Row(48f);
            _ui.DrawText(new Rect(r.x, r.y, r.width - 200f, r.height), Loc.T("切换按键", "Toggle key"), _ui.Body);
            Rect kb = new Rect(r.xMax - 190f, r.center.y - 18f, 190f, 36f);
            // While capture is armed the button shows the prompt; otherwise it shows the current
            // key name resolved through TryParseKey.
            string label = _awaitingKey
                ? Loc.T("请按下任意键…（Esc 取消）", "Press any key… (Esc to cancel)")
                : ToggleKeyName() + Loc.T("　点击修改", " click to change");
            if (GhostButton(kb, label, "cfg.key", true)) _awaitingKey = true;
        }

        private void AboutRow(string label, string value, Color? valueColor = null)
        {
            Rect r = Row(30f);
            _ui.DrawText(new Rect(r.x, r.y, 150f, r.height), label, _ui.Muted);
            _ui.DrawText(new Rect(r.x + 150f, r.y, r.width - 150f, r.height), value, _ui.Body, valueColor ?? _ui.Text);
        }

        private void DrawDiagnostics()
        {
            string text = DirectTransport.BuildStatusText();
            // Mirrors the text width inside the box: the window width minus 36 (the two 18 px side
            // spaces), 11, and 24 (12 px of inset on each side), with a floor of 60. For a 560 px
            // window this is 489. The measured wrap height sizes the box so the text fits.
            float innerW = Mathf.Max(60f, _drawW - 36f - 11f - 24f);
            float h = _ui.Wrap.CalcHeight(new GUIContent(text), innerW);
            Rect box = Row(h + 12f);
            _ui.Fill(box, 8f, new Color(1f, 1f, 1f, 0.03f));
            _ui.Ring(box, 8f, _ui.Divider);
            _ui.DrawText(new Rect(box.x + 12f, box.y + 6f, box.width - 24f, h), text, _ui.Wrap);
        }

        private void ResetConfig()
        {
            try
            {
                // Writes a default to each config entry that exists. The panel's own _visible flag
                // is left as it is; only the stored setting changes.
                if (Plugin.CfgFontSize != null) Plugin.CfgFontSize.Value = 16;
                if (Plugin.CfgScrollSpeed != null) Plugin.CfgScrollSpeed.Value = 3;
                if (Plugin.CfgToggleKey != null) Plugin.CfgToggleKey.Value = "F7";
                if (Plugin.CfgShowOverlay != null) Plugin.CfgShowOverlay.Value = true;
                if (Plugin.CfgVerbose != null) Plugin.CfgVerbose.Value = true;
                ShowToast(Loc.T("已恢复默认设置", "Defaults restored"), 1);
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("ResetConfig failed: " + e.Message);
            }
        }

        private static string ShortId(string id)
        {
            if (string.IsNullOrEmpty(id)) return Loc.T("（未知）", "(unknown)");
            // Keeps at most 12 characters plus an ellipsis, so a 32-character id shows its first
            // 12. Ids of 12 characters or fewer show unchanged, and null or empty shows
            // "(unknown)".
            if (id.Length > 12) return id.Substring(0, 12) + "…";
            return id;
        }

        // ------------------------------------------------------------ Widgets

        private static Rect Row(float h)
        {
            // Every widget reserves its space through this so GUILayout stacks it. In the Layout
            // pass the returned rect is a placeholder; real coordinates arrive in later events
            // such as Repaint and mouse events.
            return GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.ExpandWidth(true), GUILayout.Height(h));
        }

        // Paired click: mouse-down over the control arms it, the matching mouse-up over the same control fires it.
        private bool Click(Rect r, bool enabled, string key)
        {
            // A disabled control can never arm or fire.
            if (!enabled) return false;
            Event e = Event.current;
            if (e == null) return false;

            if (e.type == EventType.MouseDown)
            {
                // A left press inside arms this key, clears keyboard focus so any text field stops
                // editing, and consumes the event so controls drawn later do not see the press.
                if (e.button == 0 && r.Contains(e.mousePosition))
                {
                    _hotControl = key;
                    GUIUtility.keyboardControl = 0;
                    e.Use();
                }
                // A mouse-down never counts as a click by itself.
                return false;
            }

            // A left release with this key armed always disarms it, but fires only if the pointer
            // is still inside, so dragging off the control before releasing cancels the click.
            if (e.type == EventType.MouseUp && e.button == 0 && _hotControl == key)
            {
                _hotControl = null;
                if (r.Contains(e.mousePosition))
                {
                    e.Use();
                    return true;
                }
            }
            return false;
        }

        private float Hover(string key, bool hovered, float speed)
        {
            float v;
            // A key seen for the first time starts at 0, so a control appears unhovered until its
            // first Repaint.
            if (!_hover.TryGetValue(key, out v)) v = 0f;
            Event e = Event.current;
            // Values move only on Repaint, so the speed is units per second of frame time: speed
            // 10 goes from 0 to full hover in 0.1 s. Other events return the stored value
            // unchanged.
            if (e != null && e.type == EventType.Repaint)
            {
                v = Mathf.MoveTowards(v, hovered ? 1f : 0f, Time.unscaledDeltaTime * speed);
                _hover[key] = v;
            }
            return v;
        }

        private bool IconButton(Rect r, string key, IconKind icon, bool enabled = true, float iconSize = 18f)
        {
            // A disabled button never counts as hovered and draws its icon dimmed. The click
            // result comes from Click under the same key.
            bool hovered = enabled && r.Contains(Event.current.mousePosition);
            float h = Hover(key, hovered, 12f);
            _ui.Fill(r, 8f, new Color(1f, 1f, 1f, 0.07f * h));
            _ui.Icon(UiTheme.Center(r, iconSize, iconSize), icon, enabled ? Color.Lerp(_ui.TextMuted, _ui.Text, h) : UiTheme.WithA(_ui.TextDim, 0.5f));
            return Click(r, enabled, key);
        }

        private bool GhostButton(Rect r, string label, string key, bool enabled)
        {
            // Fill, border and text all blend from the idle look to the hover look with h, and a
            // disabled label is drawn at half alpha.
            bool hovered = enabled && r.Contains(Event.current.mousePosition);
            float h = Hover(key, hovered, 10f);
            _ui.Fill(r, 9f, new Color(1f, 1f, 1f, 0.05f + 0.05f * h));
            _ui.Ring(r, 9f, Color.Lerp(_ui.Border, _ui.BorderHi, h));
            _ui.DrawText(r, label, _ui.ButtonText, enabled ? Color.Lerp(_ui.TextMuted, _ui.Text, h) : UiTheme.WithA(_ui.TextMuted, 0.5f));
            return Click(r, enabled, key);
        }

        private bool PrimaryButton(Rect r, string label, IconKind icon, Color fill, Color fillHi, Color textColor, bool enabled, string key)
        {
            bool hovered = enabled && r.Contains(Event.current.mousePosition);
            float h = Hover(key, hovered, 10f);

            // A disabled button keeps its hue at 32% alpha. An enabled one blends toward fillHi on
            // hover and gets a faint white ring once h passes 0.01.
            Color cur = enabled ? Color.Lerp(fill, fillHi, h) : UiTheme.WithA(fill, 0.32f);
            _ui.Fill(r, 10f, cur);
            if (enabled && h > 0.01f) _ui.Ring(r, 10f, UiTheme.WithA(Color.white, 0.12f * h));

            Color fg = enabled ? textColor : UiTheme.WithA(textColor, 0.5f);
            float tw = _ui.TextSize(label, _ui.ButtonText).x;
            // Icon and label are centered as one block: a 20 px icon plus an 8 px gap put the text
            // 28 px after the block start. For a 100 px label the block is 128 px wide and starts
            // 64 px left of center.
            float contentW = tw + 28f;
            float startX = r.center.x - contentW * 0.5f;

            _ui.Icon(new Rect(startX, r.center.y - 10f, 20f, 20f), icon, fg);
            _ui.DrawText(new Rect(startX + 28f, r.y, tw + 6f, r.height), label, _ui.ButtonText, fg);

            return Click(r, enabled, key);
        }

        private bool NavCard(string key, IconKind icon, Color accent, string title, string desc, bool enabled, Page target)
        {
            Rect r = Row(92f);
            bool hovered = enabled && r.Contains(Event.current.mousePosition);
            float h = Hover(key, hovered, 9f);

            _ui.Fill(r, 12f, Color.Lerp(_ui.Card, _ui.CardHover, h));
            _ui.Ring(r, 12f, Color.Lerp(_ui.Border, UiTheme.WithA(accent, 0.55f), h));
            // Vertical accent stripe on the left edge, inset 16 px from the top and bottom.
            _ui.Fill(new Rect(r.x + 1f, r.y + 16f, 3f, r.height - 32f), 1.5f, UiTheme.WithA(accent, 0.9f));

            Rect badge = new Rect(r.x + 20f, r.center.y - 19f, 38f, 38f);
            _ui.Fill(badge, 11f, UiTheme.WithA(accent, 0.14f));
            _ui.Icon(new Rect(badge.x + 9f, badge.y + 9f, 20f, 20f), icon, accent);

            _ui.DrawText(new Rect(r.x + 74f, r.y + 18f, r.width - 74f - 46f, 24f), title, _ui.CardTitle);
            _ui.DrawText(new Rect(r.x + 74f, r.y + 44f, r.width - 74f - 46f, 36f), desc, _ui.CardSub);

            // The chevron slides up to 5 px right and takes the accent color as hover rises.
            _ui.Icon(new Rect(r.xMax - 36f + h * 5f, r.center.y - 9f, 18f, 18f), IconKind.ChevronRight, Color.Lerp(_ui.TextDim, accent, h));
            // A disabled card gets a 30% black veil on top, and Click ignores it.
            if (!enabled) _ui.Fill(r, 12f, new Color(0f, 0f, 0f, 0.30f));

            // Navigation happens inside the card, so callers only need the bool if they want to
            // react further.
            if (Click(r, enabled, key))
            {
                Go(target);
                return true;
            }
            return false;
        }

        private int StepperRow(string label, int value, int min, int max, string key)
        {
            Rect r = Row(46f);
            _ui.DrawText(new Rect(r.x, r.y, r.width - 150f, r.height), label, _ui.Body);

            Rect plus = new Rect(r.xMax - 34f, r.center.y - 17f, 34f, 34f);
            Rect midRect = new Rect(plus.x - 52f, r.y, 52f, r.height);
            Rect minus = new Rect(midRect.x - 34f, r.center.y - 17f, 34f, 34f);

            int next = value;
            // Minus is disabled at min and plus at max, and at most one of them can fire per
            // event. The result is clamped, so a value outside the range snaps into it: a stored
            // 40 with max 28 returns 28.
            if (IconButton(minus, key + ".m", IconKind.Minus, value > min, 18f)) next = value - 1;
            if (IconButton(plus, key + ".p", IconKind.Plus, value < max, 18f)) next = value + 1;
            _ui.DrawText(midRect, next.ToString(), _ui.ButtonText, _ui.Text);

            return Mathf.Clamp(next, min, max);
        }

        private bool ToggleRow(string key, string label, string desc, bool value, bool enabled)
        {
            // Uses TopBarH (58 px) as the height, which fits a label line and a description line.
            Rect row = Row(TopBarH);
            _ui.DrawText(new Rect(row.x, row.y + 7f, row.width - 90f, 22f), label, _ui.Body);
            _ui.DrawText(new Rect(row.x, row.y + 30f, row.width - 90f, 18f), desc, _ui.Caption);

            Rect pill = new Rect(row.xMax - 56f, row.center.y - 14f, 48f, 28f);
            bool hovered = enabled && row.Contains(Event.current.mousePosition);
            Hover(key, hovered, 10f);
            // The knob animates under its own key, moving toward 1 when on and 0 when off at speed
            // 14, so a flip completes in about 0.07 s.
            float t = Hover(key + ".v", value, 14f);

            Color track = Color.Lerp(new Color(1f, 1f, 1f, 0.13f), _ui.Primary, t);
            if (!enabled) track = UiTheme.WithA(track, 0.4f);
            _ui.Fill(pill, 14f, track);

            // The knob slides from 4 px inside the left edge to 24 px before the right edge,
            // leaving a 4 px inset either side of the 20 px knob.
            float knobX = Mathf.Lerp(pill.x + 4f, pill.xMax - 24f, t);
            _ui.Fill(new Rect(knobX, pill.y + 4f, 20f, 20f), 10f, Color.Lerp(_ui.TextMuted, Color.white, t));

            // The whole row is clickable. The flipped value is returned, and the caller decides
            // whether to store it.
            if (Click(row, enabled, key)) return !value;
            return value;
        }

        private void Section(string text)
        {
            GUILayout.Space(10f);
            Rect r = Row(22f);
            // Small accent bar to the left of the heading, with 10 px of space above and 4 px
            // below.
            _ui.Fill(new Rect(r.x, r.y + 5f, 3f, 12f), 1.5f, _ui.Primary);
            _ui.DrawText(new Rect(r.x + 11f, r.y, r.width - 11f, 22f), text, _ui.Section);
            GUILayout.Space(4f);
        }

        private void Banner(string text, bool warn)
        {
            Rect r = Row(42f);
            // Warnings use amber with an error icon and notices use blue with an info icon. Every
            // caller in this class passes warn = true.
            Color accent = warn ? _ui.Amber : _ui.Blue;
            _ui.Fill(r, 9f, UiTheme.WithA(accent, 0.10f));
            _ui.Ring(r, 9f, UiTheme.WithA(accent, 0.32f));
            _ui.Icon(new Rect(r.x + 12f, r.center.y - 9f, 18f, 18f), warn ? IconKind.Error : IconKind.Info, accent);
            _ui.DrawText(new Rect(r.x + 38f, r.y, r.width - 50f, r.height), text, _ui.Muted, _ui.Text);
            GUILayout.Space(10f);
        }

        private void FieldRow(string label, ref string value, string placeholder, int maxLen)
        {
            Rect r = Row(42f);
            _ui.DrawText(new Rect(r.x, r.y, 118f, r.height), label, _ui.Muted);

            Rect field = new Rect(r.x + 118f, r.y, r.width - 118f, r.height);
            // Null is turned into empty before the field is drawn, and maxLen caps typing. The
            // edited string goes back through ref, so the caller's field updates in the same
            // event.
            value = GUI.TextField(field, value ?? string.Empty, maxLen, _ui.Field);
            // The placeholder is drawn over the field only while the field is empty, as a hint
            // that is never stored as a value.
            if (string.IsNullOrEmpty(value))
                _ui.DrawText(new Rect(field.x + 14f, field.y, field.width - 24f, field.height), placeholder, _ui.Placeholder);

            GUILayout.Space(4f);
        }

        // -------------------------------------------------------------- Toast

        private void ShowToast(string text, int kind)
        {
            // A null text becomes empty, which DrawToast treats as no toast. Age 0 starts the
            // fade-in.
            _toastText = text ?? string.Empty;
            _toastKind = kind;
            _toastAge = 0f;
        }

        private void DrawToast(float W, float H)
        {
            if (string.IsNullOrEmpty(_toastText)) return;
            // A toast lasts 3.4 s. After that its text is cleared, so it stays gone even though
            // its age keeps running.
            if (_toastAge > 3.4f)
            {
                _toastText = string.Empty;
                return;
            }

            // Fades in over 0.16 s and out over the last 0.45 s. At age 0.08 appear is 0.5; at age
            // 3.2 leave is 0.2 / 0.45 ≈ 0.44.
            float appear = Mathf.Min(1f, _toastAge / 0.16f);
            float leave = Mathf.Min(1f, (3.4f - _toastAge) / 0.45f);
            float a = Mathf.Clamp01(appear * leave);

            // Kind 2 is an error (danger color, error icon), kind 1 is success (primary color,
            // check icon), and anything else is info (blue).
            Color accent = _toastKind == 2 ? _ui.Danger : (_toastKind == 1 ? _ui.Primary : _ui.Blue);
            IconKind icon = _toastKind == 2 ? IconKind.Error : (_toastKind == 1 ? IconKind.Check : IconKind.Info);

            Vector2 sz = _ui.TextSize(_toastText, _ui.Body);
            // Width is the text plus 64 px for the icon and padding, capped at the window width
            // minus 40, then centered.
            float w = Mathf.Min(W - 40f, sz.x + 64f);
            float tx = (W - w) * 0.5f;
            // Rests 26 px above the bottom of the window and slides up 10 px as it fades in.
            float ty = H - 26f - 44f + (1f - a) * 10f;

            Rect r = new Rect(tx, ty, w, 44f);
            _ui.Fill(r, 10f, UiTheme.WithA(_ui.Card, 0.98f * a));
            _ui.Ring(r, 10f, UiTheme.WithA(accent, 0.55f * a));
            _ui.Icon(new Rect(r.x + 15f, r.center.y - 9f, 18f, 18f), icon, UiTheme.WithA(accent, a));
            _ui.DrawText(new Rect(r.x + 44f, r.y, r.width - 56f, r.height), _toastText, _ui.Body, UiTheme.WithA(_ui.Text, a));
        }

        // ------------------------------------------------------------ Actions

        private void Go(Page p)
        {
            // Jumps to the top of the new page, restarts the transition from 0 and cancels a
            // pending rebind, so leaving Config never leaves a key capture armed.
            _page = p;
            _pageAnim = 0f;
            _scroll = Vector2.zero;
            _awaitingKey = false;
        }

        private void HidePanel()
        {
            // Hides the panel and stores the choice in config so it persists; the toggle key shows
            // it again.
            _visible = false;
            _awaitingKey = false;
            try { if (Plugin.CfgShowOverlay != null) Plugin.CfgShowOverlay.Value = false; }
            catch { }
        }

        private void StartHost()
        {
            int p;
            // The port must parse as 1..65535. Input such as "0", "65536" or "abc" shows an error
            // toast and stops before config or saves are touched.
            if (!int.TryParse(_port, out p) || p <= 0 || p >= 65536)
            {
                ShowToast(Loc.T("错误：UDP 端口不合法", "Error: invalid UDP port"), 2);
                Plugin.LogWarn("Invalid host port: " + _port);
                return;
            }

            // Port and player count are saved before the save check, so they persist even if
            // hosting stops at the next step.
            if (Plugin.CfgPort != null) Plugin.CfgPort.Value = p;
            if (Plugin.CfgMaxPlayers != null) Plugin.CfgMaxPlayers.Value = _maxPlayers;
            // Picks and loads the chosen save; on failure hosting stops without calling
            // DirectTransport.
            if (!ApplySaveSelection()) return; // toast already shown
            // When Host returns false the page stays as it is, and any status DirectTransport sets
            // still reaches the user through WatchStatus.
            if (DirectTransport.Host(p, _maxPlayers))
            {
                // An address from an earlier join that never connected must not enter history
                // when this host session becomes ready.
                _pendingHistoryIp = null;
                // The watchdog bounds the wait and returns the user to Home, where the status card
                // shows progress.
                StartWatchdog();
                Go(Page.Home);
            }
        }

        private void StartJoin()
        {
            int p;
            // Same 1..65535 rule as hosting, checked before any network call.
            if (!int.TryParse(_joinPort, out p) || p <= 0 || p >= 65536)
            {
                ShowToast(Loc.T("错误：UDP 端口不合法", "Error: invalid UDP port"), 2);
                Plugin.LogWarn("Invalid join port: " + _joinPort);
                return;
            }

            // A null IP becomes empty and is trimmed. No address check happens here; the text goes
            // straight to Join.
            string ip = (_joinIp ?? string.Empty).Trim();
            if (DirectTransport.Join(ip, p))
            {
                // Kept only once the join has started, so a refused address never replaces the
                // last one used.
                if (Plugin.CfgJoinIp != null) Plugin.CfgJoinIp.Value = ip;
                // Stored as pending only; the watchdog moves it into history once SessionReady is
                // reached and clears it otherwise.
                _pendingHistoryIp = ip;
                _pendingHistoryPort = p;
                StartWatchdog();
                Go(Page.Home);
            }
        }

        private static void CopyToClipboard(string value)
        {
            try
            {
                // The result is reported through SetStatus, and WatchStatus turns it into a toast:
                // "Copied IP" classifies as success and "Copy failed" as an error.
                GUIUtility.systemCopyBuffer = value;
                DirectTransport.SetStatus(Loc.T("已复制 IP：" + value, "Copied IP: " + value));
            }
            catch (Exception e)
            {
                // On failure the address is repeated in the status so the user can still write it
                // down.
                DirectTransport.SetStatus(Loc.T("复制失败，请手动记录：" + value, "Copy failed, please note it down: " + value));
                Plugin.LogWarn("Clipboard copy failed: " + e.Message);
            }
        }

        private void ApplyHistory(string entry)
        {
            try
            {
                // Splits at the last colon, so an entry ending in ":7777" fills the port with
                // "7777" and the IP with everything before that colon. When c is 0 or below (no
                // colon, or a leading colon) the fields are left unchanged. The port text is
                // checked only later, in StartJoin.
                int c = entry.LastIndexOf(':');
                if (c <= 0) return;
                _joinIp = entry.Substring(0, c);
                _joinPort = entry.Substring(c + 1);
                DirectTransport.SetStatus(Loc.T("已填入加入栏：" + entry, "Filled the join field: " + entry));
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("ApplyHistory failed: " + e.Message);
            }
        }

        // ------------------------------------------------------- Small helpers

        private static bool InMenu
        {
            get
            {
                // Any exception from the menu manager is read as not in the menu, which disables
                // host and join.
                try { return MainMenuManager.IsInMenu; }
                catch { return false; }
            }
        }

        private static bool CanAct()
        {
            // Both host and join require this: in the main menu and with patches and serializers
            // Ready.
            return InMenu && Plugin.Ready;
        }

        private static float EaseOutCubic(float t)
        {
            // Computes 1 - (1 - t)^3: t = 0.5 gives 0.875, so movement is fast at first and slows
            // into place.
            t = Mathf.Clamp01(t);
            float inv = 1f - t;
            return 1f - inv * inv * inv;
        }

        private static float ScrollMultiplier()
        {
            // Clamped to 1..8, falling back to 3 when config is missing or throws.
            try { if (Plugin.CfgScrollSpeed != null) return Mathf.Clamp(Plugin.CfgScrollSpeed.Value, 1, 8); }
            catch { }
            return 3f;
        }

        // ------------------------------------------------------- F7 Toggle Key

        private static string ConfiguredToggleKey()
        {
            // A missing config entry means F7; an unparsable stored value is handled by the
            // callers.
            if (Plugin.CfgToggleKey == null) return "F7";
            return Plugin.CfgToggleKey.Value;
        }

        private static string ToggleKeyName()
        {
            KeyCode key;
            // Unparsable config text shows F7, the same key HandleToggleKey falls back to, so the
            // hint always names the key that works.
            if (!TryParseKey(ConfiguredToggleKey(), out key)) return "F7";
            return key.ToString();
        }

        private static bool TryParseKey(string value, out KeyCode key)
        {
            // The preset to F7 is overwritten by Enum.TryParse on failure; callers ignore key
            // whenever this returns false.
            key = KeyCode.F7;
            if (string.IsNullOrEmpty(value)) return false;
            // Trimmed and case-insensitive, so " f7 " parses. Enum.TryParse also accepts numeric
            // text, so the IsDefined check below rejects numbers with no named KeyCode, and None
            // is rejected outright.
            if (!Enum.TryParse<KeyCode>(value.Trim(), true, out key)) return false;
            try
            {
                return key != KeyCode.None && Enum.IsDefined(typeof(KeyCode), key);
            }
            catch
            {
                // If IsDefined throws, only the None check remains.
                return key != KeyCode.None;
            }
        }

        private void HandleToggleKey()
        {
            if (_awaitingKey) return; // the key-capture row owns input while rebinding.
            try
            {
                Event e = Event.current;
                // Reacts only to KeyDown, so holding the key does not flip the panel on release as
                // well.
                if (e == null || e.type != EventType.KeyDown) return;
                // While a text field has focus, a key that produces a character is left to the
                // field, so typing does not toggle the panel. Keys with no character, such as
                // function keys, still toggle.
                if (GUIUtility.keyboardControl != 0 && e.character != 0) return;

                KeyCode toggle;
                if (!TryParseKey(ConfiguredToggleKey(), out toggle)) toggle = KeyCode.F7;
                if (e.keyCode != toggle) return;

                // Flips visibility and stores it in config, matching the close button and the Show
                // panel row.
                _visible = !_visible;
                try { if (Plugin.CfgShowOverlay != null) Plugin.CfgShowOverlay.Value = _visible; }
                catch { }
                // Consumed so the same key press does not reach the game's UI or other handlers in
                // this frame.
                e.Use();
            }
            catch { }
        }

        private void HandleKeyCapture()
        {
            // Capture works only while the panel is visible; hiding it also clears _awaitingKey
            // elsewhere.
            if (!_awaitingKey || !_visible) return;
            try
            {
                Event e = Event.current;
                if (e == null || e.type != EventType.KeyDown) return;

                // Escape cancels without changing the binding, which also means Escape itself can
                // never be bound.
                if (e.keyCode == KeyCode.Escape)
                {
                    _awaitingKey = false;
                    e.Use();
                    return;
                }
                if (e.keyCode == KeyCode.None) return; // modifier-only press; keep waiting.

                // Stores the KeyCode name, for example "F8", which TryParseKey reads back
                // case-insensitively.
                if (Plugin.CfgToggleKey != null) Plugin.CfgToggleKey.Value = e.keyCode.ToString();
                _awaitingKey = false;
                ShowToast(Loc.T("切换按键已设为 ", "Toggle key set to ") + e.keyCode, 1);
                e.Use();
            }
            catch { }
        }

        // ----------------------------------------- Save selection (host)
        // The host must explicitly load and select a server save; those saves are the ones
        // created with the game's vanilla New Game menu.

        private string SaveName()
        {
            // Shows "(none)" until a save is picked; the host section uses this both in the menu
            // and in game.
            if (!string.IsNullOrEmpty(_selectedSaveName)) return _selectedSaveName;
            return Loc.T("（未选择）", "(none)");
        }

        private void DrawSaveSection()
        {
            Rect cur = Row(28f);
            // The current save name is drawn in the success style once one is chosen and muted
            // otherwise.
            _ui.DrawText(new Rect(cur.x, cur.y, cur.width - 76f, cur.height),
                Loc.T("当前存档：", "Current save: ") + SaveName(),
                string.IsNullOrEmpty(_selectedSaveName) ? _ui.Muted : _ui.Success);
            Rect refresh = new Rect(cur.xMax - 72f, cur.y, 72f, 28f);
            // Forces LoadAllServers again, which rescans for saves created since the last load and
            // reapplies the default selection.
            if (GhostButton(refresh, Loc.T("刷新", "Refresh"), "save.refresh", true)) EnsureSaveList(true);

            GUILayout.Space(2f);

            // Rebuilt on every draw from SaveManager.ServerSaves, skipping null or unnamed
            // entries. An error while reading is logged and leaves whatever was gathered.
            List<KeyValuePair<string, string>> saves = new List<KeyValuePair<string, string>>();
            try
            {
                if (SaveManager.ServerSaves != null)
                {
                    foreach (SaveManager.ServerSaveObject s in SaveManager.ServerSaves)
                    {
                        if (s == null || string.IsNullOrEmpty(s.Name)) continue;
                        // SpawnedIsland is shown 1-based, so 0 displays as "Island 1".
                        string meta = Loc.T("岛 ", "Island ") + (s.SpawnedIsland + 1) + " · " + DifficultyName(s.Difficulty);
                        saves.Add(new KeyValuePair<string, string>(s.Name, meta));
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("DrawSaveSection list: " + e.Message);
            }

            if (saves.Count == 0)
            {
                Rect none = Row(24f);
                _ui.DrawText(none, Loc.T("（暂无存档：请先用游戏原版的「新游戏」创建一个）", "(no saves yet: create one with the game's New Game first)"), _ui.Muted);
                return;
            }

            for (int i = 0; i < saves.Count; i++)
            {
                string name = saves[i].Key;
                bool selected = name == _selectedSaveName;
                // Selecting records the name here and tells SaveManager right away.
                // ApplySaveSelection selects it again when hosting starts.
                if (SaveRow(name, saves[i].Value, selected))
                {
                    _selectedSaveName = name;
                    try { SaveManager.SelectServer(name); } catch { }
                }
            }
        }

        private bool SaveRow(string name, string meta, bool selected)
        {
            Rect r = Row(44f);
            bool hovered = r.Contains(Event.current.mousePosition);
            float h = Hover("save." + name, hovered, 10f);

            // A selected row gets a tinted fill and an accent bar; other rows get only a faint
            // hover fill.
            if (selected) _ui.Fill(r, 8f, UiTheme.WithA(_ui.Primary, 0.10f));
            else if (h > 0.01f) _ui.Fill(r, 8f, new Color(1f, 1f, 1f, 0.04f * h));
            if (selected) _ui.Fill(new Rect(r.x, r.y + 10f, 3f, r.height - 20f), 1.5f, _ui.Primary);

            _ui.DrawText(new Rect(r.x + 14f, r.y + 3f, r.width - 120f, 20f), name, selected ? _ui.CardTitle : _ui.Body);
            _ui.DrawText(new Rect(r.x + 14f, r.y + 23f, r.width - 120f, 16f), meta, _ui.Caption);

            // The Select button is drawn only on unselected rows, and selected rows show an "In
            // use" label instead.
            if (!selected)
            {
                Rect btn = new Rect(r.xMax - 88f, r.center.y - 15f, 76f, 30f);
                if (GhostButton(btn, Loc.T("选择", "Select"), "savebtn." + name, true)) return true;
            }
            else
            {
                _ui.DrawText(new Rect(r.xMax - 88f, r.center.y - 12f, 76f, 24f), Loc.T("使用中", "In use"), _ui.Success, _ui.PrimaryHi);
            }

            // The whole row also selects. The Select button runs its Click first and consumes the
            // mouse-down, so one press over the button does not arm the row as well.
            return Click(r, true, "save." + name);
        }

        private void EnsureSaveList(bool force)
        {
            // Without force, the list loads at most once after a successful load.
            if (_saveListLoaded && !force) return;
            bool inMenu = false;
            try { inMenu = MainMenuManager.IsInMenu; } catch { }
            if (!inMenu) return; // SaveManager needs the main menu loaded.

            string pending = null;
            // The current save's name is captured before the reload so it can be selected again
            // afterward.
            try { pending = (SaveManager.CurServerSave != null) ? SaveManager.CurServerSave.Name : null; } catch { }

            try
            {
                // Only a successful load sets the loaded flag. On failure it stays false, so the
                // next draw of the Host page tries again.
                SaveManager.LoadAllServers();
                _saveListLoaded = true;
            }
            catch (Exception e)
            {
                Plugin.LogWarn("LoadAllServers failed: " + e.Message);
                return;
            }

            // A previous selection that can still be selected after the reload wins over the
            // defaults below.
            if (!string.IsNullOrEmpty(pending))
            {
                try { SaveManager.SelectServer(pending); } catch { }
                if (SaveManager.CurServerSave != null)
                {
                    _selectedSaveName = pending;
                    return;
                }
            }

            // Otherwise a save named "IP Host" is preferred, then the one with the largest
            // LastSave. With saves A (LastSave 100) and B (200) and no "IP Host", B is chosen.
            // With no saves the selection is empty, and hosting then shows "select a save first".
            bool hasIp = false;
            string newestName = null;
            // Starting at long.MinValue means any real LastSave beats it, so the first named save
            // always sets newestName.
            long newestTime = long.MinValue;
            try
            {
                if (SaveManager.ServerSaves != null)
                {
                    foreach (SaveManager.ServerSaveObject s in SaveManager.ServerSaves)
                    {
                        if (s == null || string.IsNullOrEmpty(s.Name)) continue;
                        if (s.Name == "IP Host") hasIp = true;
                        if (s.LastSave > newestTime) { newestTime = s.LastSave; newestName = s.Name; }
                    }
                }
            }
            catch { }

            if (hasIp) _selectedSaveName = "IP Host";
            else if (newestName != null) _selectedSaveName = newestName;
            else _selectedSaveName = string.Empty;
        }

        private bool ApplySaveSelection()
        {
            try
            {
                // An empty selection is refused before any SaveManager call, with an error toast.
                if (string.IsNullOrEmpty(_selectedSaveName))
                {
                    ShowToast(Loc.T("错误：请先在「存档」里选择一个存档", "Error: select a save first"), 2);
                    return false;
                }

                // Calls OnServerLoaded and then selects by name. If nothing is current afterward,
                // the list is reloaded once and the selection tried again before the save is
                // reported missing.
                SaveManager.OnServerLoaded();
                SaveManager.SelectServer(_selectedSaveName);

                if (SaveManager.CurServerSave == null)
                {
                    SaveManager.LoadAllServers();
                    SaveManager.SelectServer(_selectedSaveName);
                }
                if (SaveManager.CurServerSave == null)
                {
                    ShowToast(Loc.T("错误：找不到存档 ", "Error: save not found: ") + _selectedSaveName, 2);
                    return false;
                }

                Plugin.LogInfo("Hosting save '" + _selectedSaveName + "' in direct mode.");
                return true;
            }
            catch (Exception e)
            {
                // Any exception becomes a logged error plus an error toast, and hosting stops
                // because false is returned.
                Plugin.LogError("ApplySaveSelection failed: " + e);
                ShowToast(Loc.T("错误：", "Error: ") + e.Message, 2);
                return false;
            }
        }

        private static string DifficultyName(Difficulty d)
        {
            if (d == Difficulty.EASY) return Loc.T("简单", "Easy");
            if (d == Difficulty.HARD) return Loc.T("困难", "Hard");
            // Any difficulty other than EASY or HARD is labeled Default.
            return Loc.T("默认", "Default");
        }

        // ---------------------------------------- Local IPs (host)

        private static readonly string[] VirtualHints =
        {
            "radmin", "zerotier", "tailscale", "hamachi", "vpn", "tap-", "tap ", "wsl",
            "hyper-v", "vethernet", "virtualbox", "vmware", "docker", "loopback", "虚拟",
        };

        private void RefreshLocalIps()
        {
            // Both lists are cleared and refilled together in the same order, so the index pairing
            // between labels and values holds.
            _ipLabels.Clear();
            _ipValues.Clear();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        // Only adapters that are up and not loopback are listed.
                        if (ni.OperationalStatus != OperationalStatus.Up) continue;
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                        IPInterfaceProperties props = ni.GetIPProperties();
                        foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                        {
                            // Keeps IPv4 addresses only and skips loopback addresses that appear
                            // on other adapters.
                            if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                            if (IPAddress.IsLoopback(ua.Address)) continue;
                            // The virtual tag goes into the label only; the copied value stays the
                            // bare address.
                            bool virt = IsVirtual(ni);
                            _ipLabels.Add(ni.Name + Loc.T("：", ": ") + ua.Address + (virt ? Loc.T("  [虚拟]", "  [virtual]") : ""));
                            _ipValues.Add(ua.Address.ToString());
                        }
                    }
                    catch (Exception inner)
                    {
                        // A failing adapter is logged and skipped, and enumeration continues with
                        // the next one.
                        Plugin.LogVerbose("Adapter skipped: " + inner.Message);
                    }
                }
            }
            catch
            {
                // Enumeration can fail on odd platforms; leave the list as-is.
            }
        }

        private static bool IsVirtual(NetworkInterface ni)
        {
            // The lowercased name and description are joined by a space and searched for any hint
            // as a substring; an adapter described as "VPN Client", for example, matches "vpn".
            string s = (ni.Name + " " + ni.Description).ToLowerInvariant();
            foreach (string hint in VirtualHints)
            {
                if (s.Contains(hint)) return true;
            }
            return false;
        }

        // ------------------------------------------------- Join history

        private void AddHistory(string ip, int port)
        {
            try
            {
                // An empty IP is ignored, so the watchdog's history write does nothing for an
                // empty pending address.
                if (string.IsNullOrEmpty(ip)) return;
                string entry = ip + ":" + port;

                // Any case-insensitive duplicate is removed and the entry goes first, so rejoining
                // a room moves it to the top. With 8 entries already, adding a new one drops the
                // oldest at the end.
                _history.RemoveAll(e => string.Equals(e, entry, StringComparison.OrdinalIgnoreCase));
                _history.Insert(0, entry);
                while (_history.Count > MaxHistory) _history.RemoveAt(_history.Count - 1);

                // Saved after every change, so history survives restarts without a separate save
                // step.
                SaveHistory();
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("AddHistory failed: " + e.Message);
            }
        }

        private void LoadHistory()
        {
            try
            {
                // Reads the pipe-separated config string, trims each part, skips empty parts and
                // case-insensitive duplicates, and stops at MaxHistory. For example "a:1| a:1
                // |b:2" loads two entries.
                _history.Clear();
                string raw = Plugin.CfgHistory != null ? Plugin.CfgHistory.Value : string.Empty;
                if (string.IsNullOrEmpty(raw)) return;

                foreach (string part in raw.Split('|'))
                {
                    string e = part.Trim();
                    if (e.Length == 0) continue;
                    if (_history.Exists(x => string.Equals(x, e, StringComparison.OrdinalIgnoreCase))) continue;
                    _history.Add(e);
                    if (_history.Count >= MaxHistory) break;
                }
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("LoadHistory failed: " + e.Message);
            }
        }

        private void SaveHistory()
        {
            try
            {
                // Joining with "|" is the inverse of LoadHistory's split, so the stored format
                // round-trips.
                if (Plugin.CfgHistory != null)
                    Plugin.CfgHistory.Value = string.Join("|", _history.ToArray());
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("SaveHistory failed: " + e.Message);
            }
        }

        // ------------------------------------------------ Connection watchdog

        private void StartWatchdog()
        {
            // Any earlier watchdog is stopped first so only one runs. The handle is kept so
            // Disconnect and OnDestroy can end it.
            StopWatchdog();
            _watchdog = StartCoroutine(WatchdogRoutine());
        }

        private void StopWatchdog()
        {
            // Safe to call with no watchdog running; the null check makes it a no-op.
            if (_watchdog != null)
            {
                StopCoroutine(_watchdog);
                _watchdog = null;
            }
        }

        private IEnumerator WatchdogRoutine()
        {
            // Bounded manual connect; logs state so a wrong ip/port is diagnosable instead of a silent hang.
            const float Timeout = 40f;
            // Checks once per frame on unscaled time, in order: the session ended with no reject,
            // a reject, then ready. Each exit clears _watchdog and the pending address unless it
            // records it.
            float t = 0f;
            while (t < Timeout)
            {
                // The session ended some other way, for example through the Disconnect button.
                // Exit quietly without aborting to the menu or recording history. A host's reject
                // also ends the session (its kick stops the client) and is handled below.
                if (!DirectNet.DirectSessionActive && string.IsNullOrEmpty(DirectNet.LastRejectReason))
                {
                    _pendingHistoryIp = null;
                    _watchdog = null;
                    yield break;
                }

                // A reject reason aborts to the menu with that reason as the message and drops the
                // pending address, so a refused room never enters history.
                if (!string.IsNullOrEmpty(DirectNet.LastRejectReason))
                {
                    _pendingHistoryIp = null;
                    _watchdog = null;
                    DirectTransport.AbortToMenu(DirectNet.LastRejectReason);
                    yield break;
                }

                // Only this branch adds a join address to history, so failed, rejected or
                // timed-out joins never show up under Recent rooms.
                if (DirectTransport.SessionReady)
                {
                    Plugin.LogInfo("Watchdog: session ready after " + t.ToString("F1") + "s.");
                    if (!string.IsNullOrEmpty(_pendingHistoryIp))
                    {
                        AddHistory(_pendingHistoryIp, _pendingHistoryPort);
                        _pendingHistoryIp = null;
                    }
                    // After a slow connect, make sure the menu and blackscreen cover are gone.
                    if (t > 8f)
                    {
                        // Each UI call is wrapped separately, so one failing does not skip the
                        // others.
                        try { MainMenuManager.ToggleMenu(false); } catch { }
                        try { PlayerUI.ToggleUIDisabled(false); } catch { }
                        try { CanvasManager.ToggleBlackscreen(false, true, 3f); } catch { }
                    }
                    _watchdog = null;
                    yield break;
                }

                // Time is added after the checks, so a session that is already ready on the first
                // frame reports 0.0 s.
                t += Time.unscaledDeltaTime;
                yield return null;
            }

            // After 40 s without a result, the pending address is dropped and the session is
            // aborted to the menu with a message listing what to check.
            _pendingHistoryIp = null;
            _watchdog = null;
            DirectTransport.AbortToMenu(Loc.T("超时：40 秒内未进入游戏（检查 IP/端口/防火墙/端口转发，或双方版本是否一致）", "Timeout: did not enter the game within 40s (check IP/port/firewall/port-forwarding, or whether both game versions match)"));
        }
    }
}
