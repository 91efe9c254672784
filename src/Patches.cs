/*
 * Harmony patches that let the game's ConnectionManager, Server and LocalizationManager run over a
 * direct-IP session. Apply installs each patch through ApplyOne and reports whether the spawn
 * patch (critical) and the rest (optional) went in. Remote player spawns that lack an identity are
 * parked in PendingSpawns as closures; OnIdentityReady releases them, TickPendingSpawns times them
 * out, and TrySpawn does the instantiation for both paths, recording results in SpawnedPlayers.
 * Both maps are keyed by FishNet ClientId and are emptied by ClearPendingSpawns when
 * DirectTransport starts a new session.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HowToFishDirect
{
    /// <summary>
    /// Harmony patches that replace How-To-Fish's Steam-only layer with an IP layer
    /// while leaving the game's native RPCs and world sync untouched.
    /// </summary>
    internal static class Patches
    {
        // A remote player's spawn waits for its identity handshake. After these
        // bounds it first warns, then spawns with a provisional id.
        private const float PendingWarnTimeout = 5f;
        /// <summary>
        /// Seconds on Time.unscaledTime: e.g. a spawn queued at 100.0 is warned about on the first
        /// tick after 105.0 and spawned with a fallback id on the first tick after 112.0.
        /// </summary>
        private const float PendingHardTimeout = 12f;

        /// <summary>
        /// One parked spawn: the connection it belongs to, when it was queued, whether its warning
        /// was already logged, and a closure holding every original SpawnPlayer argument so it only
        /// needs the final id.
        /// </summary>
        private sealed class PendingSpawn
        {
            public NetworkConnection Connection;
            public float EnqueuedAt;
            public bool Warned;
            public Action<ulong> Spawn;
        }

        /// <summary>
        /// Keyed by NetworkConnection.ClientId; a second deferral for the same id replaces the
        /// first entry.
        /// </summary>
        private static readonly Dictionary<int, PendingSpawn> PendingSpawns = new Dictionary<int, PendingSpawn>();
        /// <summary>
        /// Filled by TrySpawn after a successful spawn and used only to notice a handshake that
        /// arrives after the player already exists.
        /// </summary>
        private static readonly Dictionary<int, Player> SpawnedPlayers = new Dictionary<int, Player>();

        public struct PatchResult
        {
            public bool CriticalOk;
            public bool OptionalOk;
        }

        /// <summary>
        /// Applies all patches. A critical failure (SpawnPlayer) means remote players
        /// cannot be spawned; optional ones only degrade a feature.
        /// </summary>
        public static PatchResult Apply(Harmony harmony)
        {
            // Both flags start true and are only cleared by a failed patch, so the caller learns
            // which tier failed without tracking individual patches.
            PatchResult result = new PatchResult { CriticalOk = true, OptionalOk = true };

            // Optional: register FishNet, keep the transport off Steam, follow the game language.
            if (!ApplyOne(harmony, typeof(ConnectionManager), "Awake", null, "ConnectionManagerAwake_Postfix"))
            {
                result.OptionalOk = false;
            }

            if (!ApplyOne(harmony, typeof(ConnectionManager), "SetTransport", "SetTransport_Prefix", null))
            {
                result.OptionalOk = false;
            }

            if (!ApplyOne(harmony, typeof(ConnectionManager), "OnLobbyEntered", "OnLobbyEntered_Prefix", null))
            {
                result.OptionalOk = false;
            }

            if (!ApplyOne(harmony, typeof(LocalizationManager), "SetLanguage", null, "SetLanguage_Postfix"))
            {
                result.OptionalOk = false;
            }

            // Critical: remote players need a FishNet owner instead of the host-only branch.
            if (!ApplyOne(harmony, typeof(Server), "RpcLogic___SpawnPlayer___1871804056", "SpawnPlayer_Prefix", null))
            {
                result.CriticalOk = false;
            }

            if (!ApplyOne(harmony, typeof(Server), "RpcLogic___SendChatMessage___2943234052", "SendChatMessage_Prefix", null))
            {
                result.OptionalOk = false;
            }

            return result;
        }

        /// <summary>
        /// Resolves the target and the named Patches methods by reflection and applies them; a
        /// missing target or any exception from Harmony.Patch is logged and reported as false, so
        /// the remaining patches are still attempted.
        /// </summary>
        private static bool ApplyOne(Harmony harmony, Type type, string methodName, string prefixName = null, string postfixName = null)
        {
            try
            {
                System.Reflection.MethodInfo original = AccessTools.Method(type, methodName);
                if (original == null)
                {
                    Plugin.LogError("Patch target not found: " + type.Name + "." + methodName);
                    return false;
                }

                HarmonyMethod prefix = prefixName != null
                    ? new HarmonyMethod(AccessTools.Method(typeof(Patches), prefixName))
                    : null;
                HarmonyMethod postfix = postfixName != null
                    ? new HarmonyMethod(AccessTools.Method(typeof(Patches), postfixName))
                    : null;

                harmony.Patch(original, prefix, postfix);
                Plugin.LogInfo("Patched " + type.Name + "." + methodName);
                return true;
            }
            catch (Exception e)
            {
                Plugin.LogError("Failed to patch " + type.Name + "." + methodName + ": " + e);
                return false;
            }
        }

        // --- ConnectionManager -------------------------------------------

        [HarmonyWrapSafe]
        internal static void ConnectionManagerAwake_Postfix()
        {
            try
            {
                // If the field cannot be read yet, registration is left to Host and Join, which
                // call DirectNet.Register again.
                NetworkManager nm = DirectTransport.GetNetworkManager();
                if (nm == null)
                {
                    Plugin.LogWarn("ConnectionManager.Awake: _netMan not found; will retry on host/join.");
                    return;
                }

                DirectNet.Register(nm);
            }
            catch (Exception e)
            {
                Plugin.LogError("ConnectionManagerAwake_Postfix failed: " + e);
            }
        }

        /// <summary>Never switch the transport back to Steam while a direct session is up.</summary>
        [HarmonyWrapSafe]
        internal static void SetTransport_Prefix(ref bool toSteam)
        {
            // Only requests to switch to Steam during a direct session are considered; the prefix
            // overwrites the ref argument, so the original SetTransport still runs but receives
            // false.
            if (!toSteam || !DirectNet.DirectSessionActive)
            {
                return;
            }

            if (!DirectTransport.IsUtpActive())
            {
                // Safe to let the game switch back (e.g. after Leave()).
                return;
            }

            Plugin.LogWarn("Ignoring a request to switch back to the Steam transport during a direct session.");
            toSteam = false;
        }

        /// <summary>
        /// OnLobbyEntered is a Steam callback; while a direct session is running it
        /// would reseed the world, so it is skipped.
        /// </summary>
        [HarmonyWrapSafe]
        internal static bool OnLobbyEntered_Prefix()
        {
            // Returning false skips the original callback; that happens only while a direct
            // session is flagged and the UTP transport is Started or Starting, otherwise lobby
            // entry behaves normally.
            if (!DirectNet.DirectSessionActive)
            {
                return true;
            }

            if (!DirectTransport.IsUtpActive())
            {
                return true;
            }

            Plugin.LogWarn("Ignoring a Steam lobby-entered callback during a direct session (would reseed the world).");
            return false;
        }

        // --- LocalizationManager (language-following) ----------------

        [HarmonyWrapSafe]
        internal static void SetLanguage_Postfix(int __0)
        {
            // __0 is Harmony's name for the patched method's first argument, here the language
            // index given to SetLanguage.
            Loc.SetGameLanguage(__0);
        }

        // --- Server -------------------------------------------------------

        /// <summary>
        /// Mirrors Server.SpawnPlayer but resolves the player's SteamID through
        /// DirectNet. A remote connection without a verified identity is deferred
        /// until its handshake arrives.
        /// </summary>
        [HarmonyWrapSafe]
        internal static bool SpawnPlayer_Prefix(
            Server __instance,
            Vector3 __0,
            Vector3 __1,
            Vector3 __2,
            Vector3 __3,
            Vector3 __4,
            Vector3 __5,
            Vector3 __6,
            Vector3 __7,
            Vector3 __8,
            Vector3 __9,
            byte __10,
            byte __11,
            byte __12,
            bool __13,
            NetworkConnection __14)
        {
            // Returning true runs the game's own Steam spawn logic; the patch takes over whenever
            // a direct session is flagged or Steam is not in use.
            if (ConnectionManager.IsUsingSteam && !DirectNet.DirectSessionActive)
            {
                return true;
            }

            // A remote connection without a verified identity waits for its handshake.
            if (__14 != null && !__14.IsLocalClient && !DirectNet.HasIdentity(__14))
            {
                // The closure captures every argument, so the deferred spawn later needs only the
                // resolved id; the local client and a null connection never wait here.
                int pendingId = __14.ClientId;
                Plugin.LogInfo("Deferring player spawn for connection " + pendingId + " until the identity handshake arrives.");

                PendingSpawns[pendingId] = new PendingSpawn
                {
                    Connection = __14,
                    EnqueuedAt = Time.unscaledTime,
                    Spawn = (id) => TrySpawn(__instance, id, __0, __1, __2, __3, __4, __5, __6, __7, __8, __9, __10, __11, __12, __13, __14),
                };
                return false;
            }

            // If ResolveSteamId throws, a synthetic id is built from this install's id, ":err:"
            // and the ClientId (0 for a null connection), so the player still spawns.
            ulong steamId;
            try
            {
                steamId = DirectNet.ResolveSteamId(__14);
            }
            catch (Exception e)
            {
                Plugin.LogError("ResolveSteamId failed, falling back to a synthetic id: " + e.Message);
                steamId = DirectNet.SyntheticFromInstall(Plugin.InstallId + ":err:" + (__14 != null ? __14.ClientId : 0));
            }

            Plugin.LogInfo("Spawning player for connection " + (__14 != null ? __14.ClientId : -1) + " as identity " + steamId + ".");

            // TrySpawn destroys its half-built object on failure, so the retry starts clean; its
            // key uses ":retry:" and so differs from the ":err:" key for the same client. Every
            // path returns false, so the original SpawnPlayer never runs in direct mode.
            if (TrySpawn(__instance, steamId, __0, __1, __2, __3, __4, __5, __6, __7, __8, __9, __10, __11, __12, __13, __14))
            {
                return false;
            }

            // The Steam identity didn't work; give the player a working one rather
            // than no player at all.
            Plugin.LogWarn("Primary spawn failed; retrying with an install-based id.");
            TrySpawn(__instance, DirectNet.SyntheticFromInstall(
                Plugin.InstallId + ":retry:" + (__14 != null ? __14.ClientId : 0)),
                __0, __1, __2, __3, __4, __5, __6, __7, __8, __9, __10, __11, __12, __13, __14);
            return false;
        }

        /// <summary>
        /// Instantiates, names and spawns the player prefab (shared by the
        /// immediate path and the deferred identity handshake).
        /// </summary>
        private static bool TrySpawn(
            Server server,
            ulong id,
            Vector3 P_0,
            Vector3 P_1,
            Vector3 P_2,
            Vector3 P_3,
            Vector3 P_4,
            Vector3 P_5,
            Vector3 P_6,
            Vector3 P_7,
            Vector3 P_8,
            Vector3 P_9,
            byte P_10,
            byte P_11,
            byte P_12,
            bool isBean,
            NetworkConnection owner)
        {
            GameObject instance = null;
            try
            {
                // The id is set on the player before the save lookup, and the saved data is
                // fetched by that same id, so a provisional id loads a different save entry than
                // the player's usual id.
                Player player = UnityEngine.Object.Instantiate<Player>(GameInfo.PlayerPrefab);
                instance = player.gameObject;
                player.SetSteamID(id);

                SavedPlayer savedPlayer = SaveManager.GetSavedPlayer(id);
                player.Inventory.SetSavedPlayer(savedPlayer);
                player.Vitals.SetSavedPlayer(savedPlayer);
                player.Skin.SetServerColors(
                    P_0,
                    P_1,
                    P_2,
                    P_3,
                    P_4,
                    P_5,
                    P_6,
                    P_7,
                    P_8,
                    P_9,
                    P_10,
                    P_11,
                    P_12,
                    isBean);
                player.SetIsBean(isBean);
                server.Spawn(instance, owner, default(Scene));

                // Track the player object spawned for this connection so a late
                // identity handshake can be recognised.
                if (owner != null)
                {
                    SpawnedPlayers[owner.ClientId] = player;
                }

                return true;
            }
            catch (Exception e)
            {
                Plugin.LogError("TrySpawn failed: " + e);
                if (instance != null)
                {
                    // Don't leak a half-built player object into the scene.
                    try
                    {
                        UnityEngine.Object.Destroy(instance);
                    }
                    catch
                    {
                    }
                }

                return false;
            }
        }

        internal static bool HasPendingSpawn(int clientId)
        {
            return PendingSpawns.ContainsKey(clientId);
        }

        /// <summary>
        /// Called when a connection's identity handshake has been verified.
        /// Releases any player spawn that was waiting for it.
        /// </summary>
        internal static void OnIdentityReady(NetworkConnection conn)
        {
            if (conn == null)
            {
                return;
            }

            PendingSpawn pending;
            // The entry is removed before invoking, so a repeated handshake for this ClientId
            // cannot spawn the player twice.
            if (PendingSpawns.TryGetValue(conn.ClientId, out pending))
            {
                PendingSpawns.Remove(conn.ClientId);
                // The stored connection must be the same object and still active; a dropped
                // connection, or a different one now holding the same ClientId, gets no spawn.
                if (ReferenceEquals(pending.Connection, conn) && conn.IsActive)
                {
                    Plugin.LogInfo("Identity ready for connection " + conn.ClientId + "; spawning deferred player.");
                    try
                    {
                        // ResolveSteamId runs outside TrySpawn's own catch, so its exceptions are
                        // caught here.
                        pending.Spawn.Invoke(DirectNet.ResolveSteamId(conn));
                    }
                    catch (Exception e)
                    {
                        Plugin.LogError("Deferred spawn failed: " + e);
                    }
                }

                return;
            }

            // The spawn may already have gone out under a provisional id; keep it.
            if (SpawnedPlayers.ContainsKey(conn.ClientId))
            {
                Plugin.LogWarn("Identity handshake for connection " + conn.ClientId + " arrived after spawn; keeping the provisional id to avoid overwriting the player's save.");
            }
        }

        /// <summary>
        /// Enforces the timeouts only when called repeatedly; it returns at once when nothing is
        /// parked.
        /// </summary>
        internal static void TickPendingSpawns()
        {
            if (PendingSpawns.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            List<int> expired = null;
            // Expired ids are collected first and removed in a second loop, because removing from
            // a Dictionary while enumerating it throws InvalidOperationException; setting Warned
            // changes the PendingSpawn object, not the dictionary, so it is allowed mid-loop.
            foreach (KeyValuePair<int, PendingSpawn> entry in PendingSpawns)
            {
                float waited = now - entry.Value.EnqueuedAt;
                if (waited > PendingHardTimeout)
                {
                    if (expired == null)
                    {
                        expired = new List<int>();
                    }

                    expired.Add(entry.Key);
                    continue;
                }

                if (waited > PendingWarnTimeout && !entry.Value.Warned)
                {
                    entry.Value.Warned = true;
                    Plugin.LogWarn("Still waiting for the identity handshake of connection " + entry.Key + " (" + waited.ToString("F1") + "s).");
                }
            }

            if (expired == null)
            {
                return;
            }

            foreach (int id in expired)
            {
                PendingSpawn pending = PendingSpawns[id];
                PendingSpawns.Remove(id);

                // A connection that closed while waiting is just dropped; an active one is spawned
                // with whatever id ResolveSteamId returns for it without a verified handshake.
                if (pending.Connection != null && pending.Connection.IsActive)
                {
                    Plugin.LogWarn("Identity handshake never arrived for connection " + id + "; spawning with a provisional id. "
                        + "This session's progress for that player will not be written to their normal save.");
                    try
                    {
                        pending.Spawn.Invoke(DirectNet.ResolveSteamId(pending.Connection));
                    }
                    catch (Exception e)
                    {
                        Plugin.LogError("Fallback spawn failed: " + e);
                    }
                }
            }
        }

        /// <summary>
        /// Forgets both the parked spawn and the spawned-player record for one ClientId, so a later
        /// connection reusing that id starts fresh.
        /// </summary>
        internal static void RemovePending(int clientId)
        {
            PendingSpawns.Remove(clientId);
            SpawnedPlayers.Remove(clientId);
        }

        /// <summary>
        /// Called by DirectTransport.Host and Join before a new session starts.
        /// </summary>
        internal static void ClearPendingSpawns()
        {
            PendingSpawns.Clear();
            SpawnedPlayers.Clear();
        }

        /// <summary>
        /// Delivers Server.SendChatMessage through OnlineChatManager, using the
        /// sender's id resolved by DirectNet.
        /// </summary>
        [HarmonyWrapSafe]
        internal static bool SendChatMessage_Prefix(string __0, NetworkConnection __1)
        {
            // Same test as the spawn prefix: the original handler runs only with Steam in use and
            // no direct session.
            if (ConnectionManager.IsUsingSteam && !DirectNet.DirectSessionActive)
            {
                return true;
            }

            try
            {
                if (OnlineChatManager.Instance == null)
                {
                    Plugin.LogWarn("Chat message dropped: OnlineChatManager not ready.");
                    return false;
                }

                // The sender id comes from DirectNet.ResolveSteamId; every path returns false,
                // including a missing chat manager and an exception, so the original handler does
                // not run in direct mode.
                OnlineChatManager.Instance.SendChatMessage(DirectNet.ResolveSteamId(__1), __0);
            }
            catch (Exception e)
            {
                Plugin.LogError("SendChatMessage patch failed: " + e);
            }

            return false;
        }
    }
}
