/*
 * Runs a version handshake between a FishNet host and its direct-connect clients, and gives each
 * connected client a 64-bit identity. Once Register hooks a NetworkManager, a client whose local
 * connection starts sends a hello with its protocol number, Steam ID, install id and game and mod
 * versions. TickHandshake repeats the hello until the host answers. The host kicks a client whose
 * protocol or game version differs, after sending it a reject message. Otherwise it records an
 * identity, reserves that identity against reuse, sends back the world seed and tells Patches. All
 * state is static and shared by the host and client roles, and Clear or Shutdown resets it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;
using Steamworks;
using UnityEngine;

namespace HowToFishDirect
{
    /// <summary>
    /// Both sides use the same static class: host-side handlers fill the identity tables, and
    /// client-side handlers track the hello retries and any reject reason.
    /// </summary>
    public static class DirectNet
    {
        // The direct-connect wire protocol. The host refuses clients whose protocol differs.
        private const int Protocol = Plugin.ProtocolVersion;

        /// <summary>
        /// The manager whose events and broadcasts are hooked; Register replaces it and Shutdown
        /// nulls it.
        /// </summary>
        private static NetworkManager _networkManager;
        /// <summary>
        /// True only after every broadcast handler and event subscription on _networkManager
        /// succeeded, so a failed Register can be retried with the same manager.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Cached reflection handle for GameInfo.Seed, looked up on the first SetSeed call.
        /// </summary>
        private static PropertyInfo _seedProperty;
        /// <summary>
        /// Set while the local client connection is started; TickHandshake does nothing unless it
        /// is true.
        /// </summary>
        private static bool _localClientStarted;
        /// <summary>
        /// Set when the host answers with either session info or a reject, which ends the retries.
        /// </summary>
        private static bool _helloAcked;
        /// <summary>
        /// Hellos sent since the local client last started, capped at MaxHelloAttempts.
        /// </summary>
        private static int _helloAttempts;
        /// <summary>
        /// Time.unscaledTime of the last hello, so retries keep their spacing even when timeScale
        /// is 0.
        /// </summary>
        private static float _lastHelloSent;
        /// <summary>
        /// 0 means no reject, 1 means game version mismatch and 2 means protocol mismatch; any
        /// other value shows _rejectText.
        /// </summary>
        private static byte _rejectCode;

        /// <summary>
        /// Host side: maps a FishNet ClientId to the identity chosen for that client; an entry here
        /// means the hello was accepted.
        /// </summary>
        private static readonly Dictionary<int, Identity> ClientIdentities = new Dictionary<int, Identity>();
        /// <summary>
        /// Steam IDs already granted as identities, so two clients that report the same Steam ID
        /// cannot both get it.
        /// </summary>
        private static readonly HashSet<ulong> UsedSteamIds = new HashSet<ulong>();
        /// <summary>
        /// Every identity handed out, whether a Steam ID or a synthetic one, so that no assigned
        /// value repeats.
        /// </summary>
        private static readonly HashSet<ulong> UsedIdentities = new HashSet<ulong>();

        /// <summary>
        /// InstallId keeps the string the client sent; SteamId holds the assigned identity, which
        /// may be synthetic rather than a real Steam ID.
        /// </summary>
        private sealed class Identity { public ulong SteamId; public string InstallId; }

        /// <summary>
        /// With a 0.75 s spacing, 8 hellos span at least 7 × 0.75 = 5.25 s after the first one
        /// before the client stops retrying.
        /// </summary>
        private const int MaxHelloAttempts = 8;
        private const float HelloRetryInterval = 0.75f;

        public static bool DirectSessionActive { get; internal set; }

        /// <summary>
        /// Text for the last reject from the host; it is built on each read from the stored code
        /// and version strings.
        /// </summary>
        public static string LastRejectReason
        {
            get
            {
                // Codes 1 and 2 build a localized message from the host and client values; the
                // reject's Reason text is shown only for other codes.
                switch (_rejectCode)
                {
                    case 1: return Loc.T("游戏版本不一致：主机 " + _rejectHost + "，本机 " + _rejectClient,
                                         "Game version mismatch: host " + _rejectHost + ", you " + _rejectClient);
                    case 2: return Loc.T("模组协议不兼容（主机 " + _rejectHost + "，本机 " + _rejectClient + "），请双方更新到同一版本",
                                         "Incompatible mod protocol (host " + _rejectHost + ", you " + _rejectClient + "); please update to the same version");
                    default: return _rejectText;
                }
            }
        }

        /// <summary>
        /// Installs custom writers and readers for the three broadcast types. Each reader must
        /// consume fields in exactly the order its writer emits them.
        /// </summary>
        public static void RegisterSerializers()
        {
            GenericWriter<ClientHelloBroadcast>.SetWrite(delegate (Writer w, ClientHelloBroadcast v)
            {
                // Protocol goes first, so a reader built for a different layout can still read it
                // and decide whether to parse the rest.
                w.WriteInt32(v.Protocol);
                w.WriteUInt64(v.SteamId);
                // Nulls are written as empty strings, so the reader never receives null for these
                // fields.
                w.WriteString(v.InstallId ?? "");
                w.WriteString(v.GameVersion ?? "");
                w.WriteString(v.ModVersion ?? "");
            });
            GenericReader<ClientHelloBroadcast>.SetRead(delegate (Reader r)
            {
                var v = new ClientHelloBroadcast { Protocol = r.ReadInt32() };
                // The remaining fields are parsed only when the protocol matches. For example, a
                // hello with protocol 3 reaching a host on 4 keeps SteamId 0 and null strings, and
                // OnClientHello then rejects it with code 2.
                if (v.Protocol == Protocol)
                {
                    v.SteamId = r.ReadUInt64();
                    v.InstallId = r.ReadStringAllocated();
                    v.GameVersion = r.ReadStringAllocated();
                    v.ModVersion = r.ReadStringAllocated();
                }
                else
                {
                    // The unread payload is skipped so its layout, which may differ, is never
                    // parsed and nothing is left in the reader.
                    r.Skip(r.Remaining);
                }
                return v;
            });

            GenericWriter<SessionInfoBroadcast>.SetWrite(delegate (Writer w, SessionInfoBroadcast v)
            {
                // Seed is the value OnSessionInfo applies to GameInfo.Seed on the client.
                w.WriteInt32(v.Seed);
                w.WriteString(v.HostGameVersion ?? "");
                w.WriteString(v.HostModVersion ?? "");
            });
            GenericReader<SessionInfoBroadcast>.SetRead(delegate (Reader r)
            {
                return new SessionInfoBroadcast
                {
                    Seed = r.ReadInt32(),
                    HostGameVersion = r.ReadStringAllocated(),
                    HostModVersion = r.ReadStringAllocated()
                };
            });

            GenericWriter<SessionRejectBroadcast>.SetWrite(delegate (Writer w, SessionRejectBroadcast v)
            {
                // ReasonCode is one raw byte and becomes _rejectCode on the client.
                w.WriteUInt8Unpacked(v.ReasonCode);
                w.WriteString(v.HostVersion ?? "");
                w.WriteString(v.ClientVersion ?? "");
                w.WriteString(v.Reason ?? "");
            });
            GenericReader<SessionRejectBroadcast>.SetRead(delegate (Reader r)
            {
                return new SessionRejectBroadcast
                {
                    ReasonCode = r.ReadUInt8Unpacked(),
                    HostVersion = r.ReadStringAllocated(),
                    ClientVersion = r.ReadStringAllocated(),
                    Reason = r.ReadStringAllocated()
                };
            });
        }

        /// <summary>
        /// Calling it again with the same manager after a success does nothing. Calling it with a
        /// new manager first detaches the connection-state handlers from the old one.
        /// </summary>
        public static void Register(NetworkManager nm)
        {
            if (nm == null) return;
            if (ReferenceEquals(_networkManager, nm) && _registered) return;
            if (_networkManager != null && !ReferenceEquals(_networkManager, nm))
            {
                try
                {
                    _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
                    _networkManager.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
                }
                catch (Exception ex) { Plugin.LogVerbose("Detach old NetworkManager: " + ex.Message); }
            }
            _networkManager = nm;

            try
            {
                // The false argument lets the hello be handled before the connection is
                // authenticated, since the handshake is what admits the client.
                nm.ServerManager.RegisterBroadcast<ClientHelloBroadcast>(OnClientHello, false);
                nm.ClientManager.RegisterBroadcast<SessionInfoBroadcast>(OnSessionInfo);
                nm.ClientManager.RegisterBroadcast<SessionRejectBroadcast>(OnSessionReject);

                // Each event is removed before it is added, so repeated calls never leave a
                // handler subscribed twice.
                nm.ClientManager.OnClientConnectionState -= OnClientConnectionState;
                nm.ClientManager.OnClientConnectionState += OnClientConnectionState;
                nm.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
                nm.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;
                _registered = true;
                Plugin.LogInfo("Direct broadcast handlers registered.");
            }
            catch (Exception ex)
            {
                _registered = false;
                Plugin.LogError("Register broadcast handlers failed: " + ex);
            }
        }

        /// <summary>
        /// Detach failures are ignored so that the reset of the flags and tables below always runs.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                if (_networkManager != null)
                {
                    _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
                    _networkManager.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
                }
            }
            catch { }
            _registered = false;
            _networkManager = null;
            Clear();
        }

        /// <summary>
        /// Client side: tracks the local connection and starts the handshake when it begins.
        /// </summary>
        private static void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            // On Stopped the retry state is reset and the direct session ends, so TickHandshake
            // stops and a later start begins again from attempt 0.
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                _localClientStarted = false;
                _helloAcked = false;
                _helloAttempts = 0;
                if (DirectSessionActive)
                {
                    Plugin.LogInfo("Direct session ended (local client stopped).");
                    DirectSessionActive = false;
                }
                return;
            }
            // Any state other than Started or Stopped (for example Starting) changes nothing.
            if (args.ConnectionState != LocalConnectionState.Started) return;
            _localClientStarted = true;
            _helloAcked = false;
            _helloAttempts = 0;
            SendHello();
        }

        /// <summary>
        /// Sends one hello and counts it. It does nothing unless DirectSessionActive is true, and
        /// it only logs a failure, without counting it.
        /// </summary>
        private static void SendHello()
        {
            if (!DirectSessionActive) return;
            try
            {
                ulong sid = LocalSteamId();
                var msg = new ClientHelloBroadcast
                {
                    Protocol = Protocol,
                    SteamId = sid,
                    InstallId = Plugin.InstallId,
                    GameVersion = Application.version ?? "",
                    ModVersion = Plugin.PluginVersion
                };
                _networkManager.ClientManager.Broadcast(msg, Channel.Reliable);
                // The counter and timestamp are updated only after Broadcast returns, so a
                // throwing send is not counted against MaxHelloAttempts.
                _helloAttempts++;
                _lastHelloSent = Time.unscaledTime;
                Plugin.LogInfo("Sent client hello #" + _helloAttempts + " (SteamID " + sid + ", install " + Short(Plugin.InstallId)
                               + ", game " + msg.GameVersion + ", mod " + msg.ModVersion + ").");
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to send client hello: " + ex);
            }
        }

        /// <summary>
        /// Needs to be called repeatedly, for example once per frame, because retries only happen
        /// when it runs.
        /// </summary>
        public static void TickHandshake()
        {
            if (!_localClientStarted || _helloAcked) return;
            if (_helloAttempts >= MaxHelloAttempts) return;
            // Example: a first hello at t = 10.0 allows the next one at t ≥ 10.75.
            if (Time.unscaledTime - _lastHelloSent < HelloRetryInterval) return;
            SendHello();
        }

        /// <summary>
        /// Host side: when a client disconnects, its identity is freed for reuse, its pending spawn
        /// is dropped and the host world is saved.
        /// </summary>
        private static void OnRemoteConnectionState(NetworkConnection conn, RemoteConnectionStateArgs args)
        {
            if (conn == null) return;
            if (args.ConnectionState == RemoteConnectionState.Stopped)
            {
                // Both used-ID sets are cleared using the assigned identity, which is the value
                // that was added to UsedIdentities, and to UsedSteamIds when it was the reported
                // Steam ID.
                if (ClientIdentities.TryGetValue(conn.ClientId, out var id))
                {
                    ClientIdentities.Remove(conn.ClientId);
                    if (id.SteamId != 0)
                    {
                        UsedSteamIds.Remove(id.SteamId);
                        UsedIdentities.Remove(id.SteamId);
                    }
                }
                // This runs even for a client with no identity, so a pending spawn from an
                // unfinished handshake is also dropped.
                Patches.RemovePending(conn.ClientId);
                try
                {
                    if (Server.Instance != null && Server.Instance.IsServerInitialized)
                    {
                        SaveManager.SaveServer(true);
                        Plugin.LogInfo("Saved host world after a client disconnected.");
                    }
                }
                catch (Exception ex) { Plugin.LogVerbose("Save after disconnect failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Host side: checks are made in order (protocol, duplicate hello, game version), then an
        /// identity is assigned and the client is released via Patches.
        /// </summary>
        private static void OnClientHello(NetworkConnection conn, ClientHelloBroadcast msg, Channel channel)
        {
            if (!DirectSessionActive) return;
            try
            {
                if (conn == null) return;

                string hostVersion = Application.version ?? "";

                // The reject is broadcast before the kick so that the client can still receive the
                // reason.
                if (msg.Protocol != Protocol)
                {
                    Plugin.LogWarn("Rejecting client " + conn.ClientId + ": mod protocol " + msg.Protocol + " vs host " + Protocol + ".");
                    try
                    {
                        var rej = new SessionRejectBroadcast
                        {
                            ReasonCode = 2,
                            HostVersion = Protocol.ToString(),
                            ClientVersion = msg.Protocol.ToString()
                        };
                        _networkManager.ServerManager.Broadcast(conn, rej, false, Channel.Reliable);
                        conn.Kick(KickReason.UnusualActivity, LoggingType.Warning, "Direct connect protocol mismatch.");
                    }
                    catch (Exception ex) { Plugin.LogWarn("Kick failed: " + ex.Message); }
                    return;
                }

                // A retried hello from an accepted client only resends session info, and completes
                // a pending spawn if there is one, so the identity is never assigned twice.
                if (ClientIdentities.ContainsKey(conn.ClientId))
                {
                    // Duplicate hello (client retried) — re-send session info.
                    Plugin.LogVerbose("Duplicate hello from client " + conn.ClientId + "; re-sending session info.");
                    if (Patches.HasPendingSpawn(conn.ClientId)) Patches.OnIdentityReady(conn);
                    try { SendSessionInfo(conn); } catch (Exception ex) { Plugin.LogWarn("Failed to re-send session info: " + ex.Message); }
                    return;
                }

                // Versions are compared as exact ordinal strings, so any difference in the text
                // counts as a mismatch.
                if (!string.Equals(msg.GameVersion, hostVersion, StringComparison.Ordinal))
                {
                    Plugin.LogWarn("Rejecting client " + conn.ClientId + ": game " + msg.GameVersion + " vs host " + hostVersion
                                   + " (peer mod " + msg.ModVersion + ", host mod " + Plugin.PluginVersion + ").");
                    try
                    {
                        var rej = new SessionRejectBroadcast
                        {
                            ReasonCode = 1,
                            HostVersion = hostVersion,
                            ClientVersion = msg.GameVersion
                        };
                        _networkManager.ServerManager.Broadcast(conn, rej, false, Channel.Reliable);
                        conn.Kick(KickReason.UnusualActivity, LoggingType.Warning,
                                  "Direct connect game version mismatch (peer " + msg.GameVersion + " vs host " + hostVersion + ").");
                    }
                    catch (Exception ex) { Plugin.LogWarn("Kick failed: " + ex.Message); }
                    return;
                }

                // A differing mod version is only logged and does not stop the client from
                // joining.
                if (!string.Equals(msg.ModVersion, Plugin.PluginVersion, StringComparison.Ordinal))
                {
                    // Mod builds may differ; the wire protocol check above already guarantees the peers can talk.
                    Plugin.LogInfo("Client " + conn.ClientId + " is running mod " + msg.ModVersion + " (host " + Plugin.PluginVersion
                                   + "); accepted (mod versions do not need to match).");
                }

                // The host's own client takes the local Steam ID, or its install-based id, and
                // skips the duplicate checks that remote clients go through.
                if (conn.IsLocalClient)
                {
                    ulong sid = ResolveSteamId(conn);
                    ClientIdentities[conn.ClientId] = new Identity { SteamId = sid, InstallId = msg.InstallId };
                    Plugin.LogInfo("Host local client identity " + sid + ".");
                    Patches.OnIdentityReady(conn);
                    try { SendSessionInfo(conn); } catch (Exception ex) { Plugin.LogWarn("Failed to send session info: " + ex.Message); }
                    return;
                }

                // Remote client.
                ulong assigned;
                // HashSet.Add returns false for a Steam ID already granted, so a second client
                // reporting the same ID falls through to the install-based id.
                if (msg.SteamId != 0 && UsedSteamIds.Add(msg.SteamId))
                {
                    assigned = msg.SteamId;
                }
                else
                {
                    assigned = SyntheticFromInstall(msg.InstallId);
                    if (msg.SteamId != 0)
                        Plugin.LogWarn("Client " + conn.ClientId + " reports SteamID " + msg.SteamId + " which is already in use; using install-based id " + assigned + ".");
                    else
                        Plugin.LogWarn("Client " + conn.ClientId + " reported no SteamID; using install-based id " + assigned + ".");
                }

                // Collisions are checked a second time across all identities, for example a
                // synthetic id matching the host's id reserved by ReserveHostIdentity.
                if (!UsedIdentities.Add(assigned))
                {
                    // Salting the install id with the ClientId, then with an attempt counter up to
                    // 1000, produces different hashes until one is unused.
                    ulong alt = SyntheticFromInstall(msg.InstallId + "#" + conn.ClientId);
                    for (int attempt = 1; !UsedIdentities.Add(alt) && attempt <= 1000; attempt++)
                        alt = SyntheticFromInstall(msg.InstallId + "#" + conn.ClientId + "#" + attempt);
                    Plugin.LogWarn("Identity " + assigned + " is already in use; assigning " + alt + " to client " + conn.ClientId + " instead.");
                    assigned = alt;
                }

                // Identity is recorded before session info is sent, so a duplicate hello arriving
                // next takes the resend path.
                ClientIdentities[conn.ClientId] = new Identity { SteamId = assigned, InstallId = msg.InstallId };
                Plugin.LogInfo("Host accepted client " + conn.ClientId + ": SteamID " + msg.SteamId + " -> identity " + assigned + ".");

                try { SendSessionInfo(conn); } catch (Exception ex) { Plugin.LogWarn("Failed to send session info: " + ex.Message); }

                Patches.OnIdentityReady(conn);
            }
            catch (Exception ex)
            {
                Plugin.LogError("OnClientHello failed: " + ex);
            }
        }

        private static void SendSessionInfo(NetworkConnection conn)
        {
            var info = new SessionInfoBroadcast
            {
                Seed = GameInfo.Seed,
                HostGameVersion = Application.version ?? "",
                HostModVersion = Plugin.PluginVersion
            };
            _networkManager.ServerManager.Broadcast(conn, info, false, Channel.Reliable);
        }

        /// <summary>
        /// Client side: receiving session info counts as the handshake reply, so retries stop and
        /// the host's seed is applied.
        /// </summary>
        private static void OnSessionInfo(SessionInfoBroadcast msg, Channel channel)
        {
            try
            {
                _helloAcked = true;
                SetSeed(msg.Seed);
                Plugin.LogInfo("Received session info from host (seed " + msg.Seed + ", game " + msg.HostGameVersion + ", mod " + msg.HostModVersion + ").");
            }
            catch (Exception ex) { Plugin.LogError("OnSessionInfo failed: " + ex); }
        }

        /// <summary>
        /// Stores the reject fields that LastRejectReason formats; null strings become empty.
        /// </summary>
        private static void OnSessionReject(SessionRejectBroadcast msg, Channel channel)
        {
            _helloAcked = true;    // stop retrying
            _rejectCode = msg.ReasonCode;
            _rejectHost = msg.HostVersion ?? "";
            _rejectClient = msg.ClientVersion ?? "";
            _rejectText = msg.Reason ?? "";
            Plugin.LogWarn("Host rejected the connection: " + LastRejectReason);
        }

        /// <summary>
        /// Writes GameInfo.Seed through reflection, so it works even when the setter is not public;
        /// every failure only logs a warning.
        /// </summary>
        private static void SetSeed(int seed)
        {
            try
            {
                if (_seedProperty == null)
                    _seedProperty = typeof(GameInfo).GetProperty("Seed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // Without a setter the seed is left unchanged, and the lookup is repeated on the
                // next call because the cached value stays null.
                if (_seedProperty == null || !_seedProperty.CanWrite)
                {
                    Plugin.LogWarn("GameInfo.Seed is not writable; seed not synced.");
                    return;
                }
                _seedProperty.SetValue(null, seed, null);
            }
            catch (Exception ex) { Plugin.LogWarn("Failed to set GameInfo.Seed: " + ex.Message); }
        }

        /// <summary>
        /// True only after the host has accepted a hello from this connection.
        /// </summary>
        public static bool HasIdentity(NetworkConnection conn)
        {
            if (conn == null) return false;
            return ClientIdentities.ContainsKey(conn.ClientId);
        }

        /// <summary>
        /// Null and the host's own client both map to the local Steam ID, with the install-based id
        /// used when Steam gives 0.
        /// </summary>
        public static ulong ResolveSteamId(NetworkConnection conn)
        {
            if (conn == null)
            {
                ulong local = LocalSteamId();
                return local != 0 ? local : SyntheticFromInstall(Plugin.InstallId);
            }
            if (conn.IsLocalClient)
            {
                ulong local = LocalSteamId();
                return local != 0 ? local : SyntheticFromInstall(Plugin.InstallId);
            }
            if (ClientIdentities.TryGetValue(conn.ClientId, out Identity id) && id.SteamId != 0)
                return id.SteamId;
            // A client without a recorded identity gets a temporary id hashed from the host's
            // install id, ":pending:" and its ClientId, so it differs for each connection.
            return SyntheticFromInstall(Plugin.InstallId + ":pending:" + conn.ClientId);
        }

        /// <summary>
        /// Hashes the install id with FNV-1a 64 and keeps the low 60 bits.
        /// </summary>
        public static ulong SyntheticFromInstall(string installId)
        {
            ulong h = Fnv1a64(installId ?? "");
            // The top four bits are cleared and bit 60 is set, so the result always lies between
            // 0x1000000000000000 and 0x1FFFFFFFFFFFFFFF and is never 0.
            return 0x1000000000000000UL | (h & 0x0FFFFFFFFFFFFFFFUL);
        }

        /// <summary>Mark the host's own identity as taken so no guest can be assigned it.</summary>
        public static void ReserveHostIdentity()
        {
            try
            {
                ulong sid = LocalSteamId();
                if (sid != 0)
                {
                    UsedSteamIds.Add(sid);
                    UsedIdentities.Add(sid);
                }
                // The install-based id is reserved even when Steam gives a Steam ID.
                UsedIdentities.Add(SyntheticFromInstall(Plugin.InstallId));
            }
            catch (Exception ex) { Plugin.LogVerbose("ReserveHostIdentity failed: " + ex.Message); }
        }

        /// <summary>
        /// These are the standard 64-bit FNV-1a offset basis and prime. The product wraps around in
        /// unchecked ulong arithmetic, and each UTF-16 char is mixed in whole.
        /// </summary>
        private static ulong Fnv1a64(string s)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in s) { h ^= c; h *= 1099511628211UL; }
            return h;
        }

        /// <summary>
        /// Returns 0 when Steam throws, and callers treat 0 as "no Steam ID".
        /// </summary>
        private static ulong LocalSteamId()
        {
            try { return SteamUser.GetSteamID().m_SteamID; }
            catch { return 0; }
        }

        /// <summary>
        /// Shortens install ids to at most 8 characters for log lines.
        /// </summary>
        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > 8 ? s.Substring(0, 8) : s;
        }

        /// <summary>
        /// Resets all identity and handshake state and ends the session; the reject reason is kept
        /// until ResetRejectReason clears it.
        /// </summary>
        public static void Clear()
        {
            ClientIdentities.Clear();
            UsedSteamIds.Clear();
            UsedIdentities.Clear();
            _localClientStarted = false;
            _helloAcked = false;
            _helloAttempts = 0;
            DirectSessionActive = false;
        }

        /// <summary>
        /// Puts LastRejectReason back to the empty default text for code 0.
        /// </summary>
        public static void ResetRejectReason()
        {
            _rejectCode = 0;
            _rejectHost = "";
            _rejectClient = "";
            _rejectText = "";
        }

        /// <summary>
        /// Initialized to empty strings so LastRejectReason never concatenates or returns null.
        /// </summary>
        private static string _rejectHost = "";
        private static string _rejectClient = "";
        private static string _rejectText = "";
    }
}
