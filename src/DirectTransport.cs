/*
 * Drives a direct-IP session on the UnityTransport held inside the scene's FishNet Multipass,
 * reaching the game's ConnectionManager through cached reflection fields. Host and Join share one
 * sequence: resolve ConnectionManager and Multipass, reset DirectNet and pending spawns, stop any
 * running transport, mark the session as direct rather than Steam, select UnityTransport as the
 * client transport, set connection data, then start it. A failure or exception after that point
 * goes through AbortToMenu, which saves a hosted world, leaves the transport and brings back the
 * menu. LastStatus is the one text shared by these paths and read by BuildStatusText for the
 * panel.
 */
using System;
using System.Net;
using System.Reflection;
using FishNet.Managing;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.UTP;
using HarmonyLib;
using UnityEngine;

namespace HowToFishDirect
{
    /// <summary>
    /// Starts/stops the bare UTP transport inside the Multipass (client + server)
    /// without any Steam interaction.
    /// </summary>
    public static class DirectTransport
    {
        // How-To-Fish's vanilla player cap.
        public const int VanillaMaxPlayers = 8;

        /// <summary>
        /// Last user-facing message; it is never null, since every writer assigns a literal, a
        /// Loc.T result or SetStatus's null-to-empty fallback.
        /// </summary>
        public static string LastStatus { get; private set; } = "";

        /// <summary>
        /// Reflection handles for private ConnectionManager fields, resolved lazily by EnsureRefs;
        /// each stays null if its field name is not found, and callers then treat the value as
        /// unavailable.
        /// </summary>
        private static FieldInfo _multipassField;
        private static FieldInfo _clientExpectedField;
        private static FieldInfo _netManField;

        /// <summary>Records a user-facing status line shown in the direct-IP panel.</summary>
        public static void SetStatus(string status)
        {
            LastStatus = status ?? "";
        }

        /// <summary>
        /// Looks up a field only while its handle is still null, so a successful lookup happens
        /// once and a failed lookup is simply retried on the next call.
        /// </summary>
        private static void EnsureRefs()
        {
            if (_multipassField == null)
            {
                _multipassField = AccessTools.Field(typeof(ConnectionManager), "_multipass");
            }

            if (_clientExpectedField == null)
            {
                _clientExpectedField = AccessTools.Field(typeof(ConnectionManager), "_clientConnectionExpected");
            }

            if (_netManField == null)
            {
                _netManField = AccessTools.Field(typeof(ConnectionManager), "_netMan");
            }
        }

        /// <summary>The scene's Multipass (null while on another screen).</summary>
        public static Multipass GetMultipass()
        {
            EnsureRefs();
            ConnectionManager cm = ConnectionManager.Instance;
            // Returns null both when no ConnectionManager instance exists and when the field
            // lookup failed, so callers cannot tell the two apart; the as-cast also yields null if
            // the field holds some other type.
            if (cm == null || _multipassField == null)
            {
                return null;
            }

            return _multipassField.GetValue(cm) as Multipass;
        }

        /// <summary>FishNet's NetworkManager (needed for ServerManager/ClientManager events).</summary>
        public static NetworkManager GetNetworkManager()
        {
            EnsureRefs();
            ConnectionManager cm = ConnectionManager.Instance;
            if (cm == null || _netManField == null)
            {
                return null;
            }

            return _netManField.GetValue(cm) as NetworkManager;
        }

        /// <summary>The bare UTP transport inside the Multipass.</summary>
        public static UnityTransport GetUtp()
        {
            Multipass mp = GetMultipass();
            if (mp == null)
            {
                return null;
            }

            // The call is wrapped so an exception is logged and turned into null, leaving callers
            // with a single null check.
            try
            {
                return mp.GetTransport<UnityTransport>();
            }
            catch (Exception e)
            {
                Plugin.LogError("GetTransport<UnityTransport> failed: " + e.Message);
                return null;
            }
        }

        /// <summary>True once the client is initialised and the local player exists.</summary>
        public static bool SessionReady
        {
            get
            {
                // Any exception while reading these singletons is reported as not ready instead of
                // being thrown.
                try
                {
                    Server server = Server.Instance;
                    if (server == null || !server.IsClientInitialized)
                    {
                        return false;
                    }

                    return Player.LocalPlayer != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>True while the UTP transport reports a live connection.</summary>
        public static bool IsUtpActive()
        {
            try
            {
                UnityTransport utp = GetUtp();
                if (utp == null)
                {
                    return false;
                }

                // Starting counts as active alongside Started, for both the client side (false)
                // and the server side (true), so a connection still being set up already makes the
                // Steam-blocking prefixes in Patches take effect.
                LocalConnectionState clientState = utp.GetConnectionState(false);
                LocalConnectionState serverState = utp.GetConnectionState(true);
                return clientState == LocalConnectionState.Started
                    || clientState == LocalConnectionState.Starting
                    || serverState == LocalConnectionState.Started
                    || serverState == LocalConnectionState.Starting;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Start hosting: a UTP server plus the host's own client.</summary>
        public static bool Host(int port, int maxPlayers)
        {
            try
            {
                // No abort here: without a ConnectionManager or Multipass there is nothing to tear
                // down, so only the status text is set.
                ConnectionManager cm = ConnectionManager.Instance;
                Multipass mp = GetMultipass();
                if (cm == null || mp == null)
                {
                    LastStatus = Loc.T("错误：主菜单场景尚未就绪 (ConnectionManager 缺失)", "Error: main-menu scene not ready (ConnectionManager missing)");
                    Plugin.LogError("Host failed: ConnectionManager/Multipass missing.");
                    return false;
                }

                // Session state is reset before the transport is touched: DirectNet is registered
                // with the current NetworkManager and cleared, the old reject reason and any
                // parked player spawns are dropped, and a running transport is stopped, so
                // leftovers from an earlier attempt do not carry into this one.
                DirectNet.Register(GetNetworkManager());
                DirectNet.Clear();
                DirectNet.ResetRejectReason();
                Patches.ClearPendingSpawns();
                StopExisting(cm, mp);

                // Set before the transport starts; the spawn and chat prefixes in Patches read
                // these flags to decide whether to replace the game's Steam handling.
                ConnectionManager.IsUsingSteam = false;
                DirectNet.DirectSessionActive = true;

                // The client side of Multipass is pointed at UnityTransport; that same transport
                // instance is then configured and started for both the server and the host's
                // client.
                mp.SetClientTransport<UnityTransport>();
                UnityTransport utp = mp.GetTransport<UnityTransport>();
                if (utp == null)
                {
                    AbortToMenu(Loc.T("Multipass 中没有 UnityTransport 传输", "UnityTransport is missing from Multipass"));
                    return false;
                }

                // Clamps into 1..VanillaMaxPlayers, e.g. 12 becomes 8 and 0 becomes 1; the clamped
                // value is what SetMaximumClients, the log and the status receive.
                maxPlayers = Mathf.Clamp(maxPlayers, 1, VanillaMaxPlayers);

                // Claim the host's identity before anyone can connect.
                DirectNet.ReserveHostIdentity();

                // Server first so a fast remote could connect to it immediately.
                utp.SetMaximumClients(maxPlayers);
                utp.SetConnectionData("127.0.0.1", (ushort)port, "0.0.0.0");

                // A fresh world seed is generated before either side starts and is included in the
                // start log line.
                GameInfo.GenerateSeed();

                // Both results are kept so the failure message below can say which side failed.
                bool serverOk = utp.StartConnection(true);
                bool clientOk = utp.StartConnection(false);

                Plugin.LogInfo($"Host start: server={serverOk}, client={clientOk}, port={port}, max={maxPlayers}, seed={GameInfo.Seed}");

                // A server failure is reported as a likely port conflict; if only the client
                // failed, the message names the local client instead.
                if (!serverOk || !clientOk)
                {
                    AbortToMenu(serverOk ? Loc.T("本机客户端启动失败", "Local client failed to start")
                                         : Loc.T("主机启动失败（端口可能被占用）", "Host failed to start (port may be in use)"));
                    return false;
                }

                LastStatus = Loc.T($"已创建主机，UDP 端口 {port}，总人数上限 {maxPlayers}", $"Hosting on UDP port {port}, max players {maxPlayers}");

                // Match Steam host flow: crash the title animation.
                MainMenuManager.CrashAnimation();
                // True means both sides accepted the start request, not that any remote player has
                // connected.
                return true;
            }
            catch (Exception e)
            {
                // Exceptions anywhere in the sequence also tear the session down, so a partial
                // start is not left running.
                AbortToMenu(Loc.T("异常：", "Exception: ") + e.Message);
                Plugin.LogError("Host exception: " + e);
                return false;
            }
        }

        /// <summary>Join a host by IP over plain UTP.</summary>
        public static bool Join(string ip, int port)
        {
            try
            {
                ConnectionManager cm = ConnectionManager.Instance;
                Multipass mp = GetMultipass();
                if (cm == null || mp == null)
                {
                    LastStatus = Loc.T("错误：主菜单场景尚未就绪 (ConnectionManager 缺失)", "Error: main-menu scene not ready (ConnectionManager missing)");
                    Plugin.LogError("Join failed: ConnectionManager/Multipass missing.");
                    return false;
                }

                string error;
                // The address is checked before any state is reset, so a typo leaves an existing
                // session untouched and only changes the status text.
                if (!TryValidateHostAddress(ip, out error))
                {
                    LastStatus = Loc.T("错误：", "Error: ") + error;
                    Plugin.LogWarn("Invalid host address: " + error);
                    return false;
                }

                DirectNet.Register(GetNetworkManager());
                DirectNet.Clear();
                DirectNet.ResetRejectReason();
                Patches.ClearPendingSpawns();
                StopExisting(cm, mp);

                ConnectionManager.IsUsingSteam = false;
                DirectNet.DirectSessionActive = true;

                mp.SetClientTransport<UnityTransport>();
                UnityTransport utp = mp.GetTransport<UnityTransport>();
                if (utp == null)
                {
                    AbortToMenu(Loc.T("Multipass 中没有 UnityTransport 传输", "UnityTransport is missing from Multipass"));
                    return false;
                }

                // The trimmed address is used here and in every message, matching exactly what
                // TryValidateHostAddress checked.
                utp.SetConnectionData(ip.Trim(), (ushort)port, "0.0.0.0");

                // Flag the expected client connection like the Steam Join path does.
                if (_clientExpectedField != null)
                {
                    // Skipped when the private field was not found by reflection; the join still
                    // proceeds.
                    _clientExpectedField.SetValue(cm, true);
                }

                // Only the client side is started; success means the attempt began, which is why
                // the status below says connecting rather than connected.
                bool ok = utp.StartConnection(false);
                Plugin.LogInfo($"Join start: ip={ip.Trim()}, port={port}, ok={ok}");

                if (!ok)
                {
                    AbortToMenu(Loc.T("连接启动失败", "Failed to start the connection"));
                    return false;
                }

                LastStatus = Loc.T($"正在连接 {ip.Trim()}:{port} …", $"Connecting to {ip.Trim()}:{port} …");

                // Crash the title animation like the Steam path does.
                MainMenuManager.CrashAnimation();
                return true;
            }
            catch (Exception e)
            {
                AbortToMenu(Loc.T("异常：", "Exception: ") + e.Message);
                Plugin.LogError("Join exception: " + e);
                return false;
            }
        }

        /// <summary>
        /// Validates a host address field before any connection attempt.
        /// Accepts a bare IPv4 literal or a DNS name; rejects empty input,
        /// IPv6, and an embedded port (the port field is separate UI).
        /// </summary>
        public static bool TryValidateHostAddress(string input, out string error)
        {
            error = null;

            // Null counts as empty and surrounding whitespace is ignored, the same Trim that Join
            // applies before connecting.
            string trimmed = (input ?? "").Trim();
            if (trimmed.Length == 0)
            {
                error = Loc.T("请填写主机 IP", "Please enter the host IP");
                return false;
            }

            if (trimmed.Contains(":"))
            {
                IPAddress parsed;
                if (IPAddress.TryParse(trimmed, out parsed) && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    error = Loc.T("暂不支持 IPv6，请填写 IPv4 地址或域名", "IPv6 is not supported; use an IPv4 address or domain");
                    return false;
                }

                error = Loc.T("请不要带端口号，端口填在下面的『UDP 端口』里", "Do not include the port; put it in the 'UDP port' field");
                return false;
            }

            IPAddress address;
            if (IPAddress.TryParse(trimmed, out address))
            {
                if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    error = Loc.T("请填写 IPv4 地址或域名", "Please enter an IPv4 address or domain");
                    return false;
                }

                if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.Broadcast))
                {
                    error = Loc.T("0.0.0.0 / 255.255.255.255 不能作为连接地址", "0.0.0.0 / 255.255.255.255 cannot be used as a host address");
                    return false;
                }

                return true;
            }

            // Not an IP literal: treat as a hostname, but reject obvious URL/path noise.
            if (trimmed.IndexOf(' ') >= 0 || trimmed.IndexOf('/') >= 0 || trimmed.IndexOf('\\') >= 0 || trimmed.IndexOf('|') >= 0 || trimmed.StartsWith("."))
            {
                error = Loc.T("主机地址格式不正确", "Invalid host address format");
                return false;
            }

            return true;
        }

        /// <summary>Gracefully leave the direct session.</summary>
        public static void Disconnect()
        {
            try
            {
                // The hosted world is saved before the transport is left, then the direct flag and
                // DirectNet state are cleared and the menu returns; each helper catches its own
                // errors, so a failed save does not stop the leave.
                TrySaveHost();
                TryLeaveTransport();
                DirectNet.DirectSessionActive = false;
                DirectNet.Clear();
                DirectNet.ResetRejectReason();
                MainMenuManager.ToggleMenu(true);
                CanvasManager.ToggleBlackscreen(false, true, 3f);
                LastStatus = Loc.T("已断开", "Disconnected");
                Plugin.LogInfo("Disconnected direct session.");
            }
            catch (Exception e)
            {
                Plugin.LogError("Disconnect failed: " + e);
            }
        }

        /// <summary>Tear a failed direct session back to an idle, connectable menu state.</summary>
        public static void AbortToMenu(string reason)
        {
            try
            {
                // Same teardown as Disconnect except that DirectNet's reject reason is kept, so
                // BuildStatusText can still show why the attempt was refused, and the status is
                // prefixed with the failure reason.
                Plugin.LogWarn("Aborting direct session: " + reason);
                TrySaveHost();
                TryLeaveTransport();
                DirectNet.DirectSessionActive = false;
                DirectNet.Clear();
                MainMenuManager.ToggleMenu(true);
                CanvasManager.ToggleBlackscreen(false, true, 3f);
                LastStatus = Loc.T("连接失败：", "Connection failed: ") + reason;
            }
            catch (Exception e)
            {
                Plugin.LogError("AbortToMenu failed: " + e);
            }
        }

        private static void TrySaveHost()
        {
            try
            {
                // Saves only when this process runs an initialized server, i.e. while hosting;
                // because callers run this before TryLeaveTransport, the check sees the server
                // still up.
                if (Server.Instance != null && Server.Instance.IsServerInitialized)
                {
                    SaveManager.SaveServer(true);
                    Plugin.LogInfo("Saved host world before disconnect.");
                }
            }
            catch (Exception e)
            {
                Plugin.LogWarn("Pre-disconnect save failed: " + e.Message);
            }
        }

        private static void TryLeaveTransport()
        {
            // Errors are logged as warnings so the remaining teardown steps still run.
            try
            {
                ConnectionManager cm = ConnectionManager.Instance;
                if (cm != null)
                {
                    cm.LeaveTransport();
                }
            }
            catch (Exception e)
            {
                Plugin.LogWarn("LeaveTransport failed: " + e.Message);
            }
        }

        /// <summary>
        /// Scans every transport in the Multipass, not just UnityTransport, and calls
        /// LeaveTransport once if any client or server side is Started or Starting; errors are only
        /// logged verbosely, so a failed check never blocks Host or Join.
        /// </summary>
        private static void StopExisting(ConnectionManager cm, Multipass mp)
        {
            try
            {
                bool wasActive = false;
                foreach (Transport t in mp.Transports)
                {
                    if (t == null)
                    {
                        continue;
                    }

                    LocalConnectionState client = t.GetConnectionState(false);
                    LocalConnectionState server = t.GetConnectionState(true);
                    if (client == LocalConnectionState.Started
                        || client == LocalConnectionState.Starting
                        || server == LocalConnectionState.Started
                        || server == LocalConnectionState.Starting)
                    {
                        wasActive = true;
                        // One active transport is enough to decide, so the scan stops early.
                        break;
                    }
                }

                if (wasActive)
                {
                    Plugin.LogInfo("Stopping previous transport before starting a new one.");
                    cm.LeaveTransport();
                }
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("StopExisting check: " + e.Message);
            }
        }

        /// <summary>Builds a short status overlay for the menu window.</summary>
        public static string BuildStatusText()
        {
            try
            {
                UnityTransport utp = GetUtp();
                // An empty status is shown as idle.
                string baseText = string.IsNullOrEmpty(LastStatus) ? Loc.T("空闲", "idle") : LastStatus;

                if (utp == null)
                {
                    return baseText;
                }

                LocalConnectionState client = utp.GetConnectionState(false);
                LocalConnectionState server = utp.GetConnectionState(true);
                // -1 marks a client count that could not be read, either because no NetworkManager
                // was found or because reading it threw, keeping it distinct from a real zero.
                int clients = -1;
                try
                {
                    NetworkManager nm = GetNetworkManager();
                    if (nm != null)
                    {
                        clients = nm.ServerManager.Clients.Count;
                    }
                }
                catch
                {
                }

                string rejected = string.IsNullOrEmpty(DirectNet.LastRejectReason)
                    ? ""
                    : Loc.T("\n被拒绝：", "\nRejected: ") + DirectNet.LastRejectReason;
                // Example result: "Hosting on UDP port 7777, max players 4" followed by
                // "transport: client=Started, server=Started, clients=2", plus a Rejected line
                // only when DirectNet holds a reason.
                return baseText + Loc.T($"\n传输: client={client}, server={server}, clients={clients}", $"\ntransport: client={client}, server={server}, clients={clients}") + rejected;
            }
            catch (Exception e)
            {
                // On any failure the raw status plus the exception message is returned, so the
                // panel still shows something.
                return LastStatus + " (" + e.Message + ")";
            }
        }
    }
}
