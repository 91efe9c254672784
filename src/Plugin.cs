/*
 * Boots a BepInEx plugin for a direct-connect multiplayer feature and records which of its parts
 * came up. Awake runs config binding, serializer registration, Harmony patching and overlay
 * creation in that order, each in its own try block so one failure does not stop the rest. Ready
 * is true only when the critical patches and serializers both succeeded. Update drives
 * pending-spawn and handshake-timeout ticks every frame, OnApplicationQuit saves the world only
 * while hosting, and OnDestroy tears everything down. The static log helpers route through
 * Instance and swallow their own errors.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace HowToFishDirect
{
    // ---------------------------------------------------------------
    // Plugin entry point
    // ---------------------------------------------------------------
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so UnpatchSelf in OnDestroy removes only patches
        /// registered under this string.
        /// </summary>
        public const string Guid = "com.htfdirect.directconnect";
        public const string PluginName = "How to Fish Direct Connect";
        public const string PluginVersion = "1.3.0";

        /// <summary>Game version (Application.version) this build was tested against.</summary>
        public const string SupportedGameVersion = "1.1.3";

        /// <summary>Bumped when the direct-connect handshake protocol changes.</summary>
        public const int ProtocolVersion = 1;

        /// <summary>
        /// Set first thing in Awake and cleared in OnDestroy; the log helpers go through it, so
        /// messages sent while it is null are silently dropped.
        /// </summary>
        public static Plugin Instance { get; private set; }

        // True when the critical patches bound successfully. Without them
        // hosting/joining is disabled.
        public static bool PatchesCriticalOk { get; private set; }

        // True when the optional patches bound. Their absence is reported but does not
        // block hosting/joining.
        public static bool PatchesOptionalOk { get; private set; }

        // True when FishNet serializers/broadcasts registered successfully.
        public static bool SerializersOk { get; private set; }

        // Convenience: everything the direct-connect feature needs is present.
        public static bool Ready => PatchesCriticalOk && SerializersOk;

        // Per-install opaque id used when SteamID is missing / collides. Stored in the
        // config, generated once, then persisted.
        public static string InstallId { get; private set; } = "";

        // Configuration
        public static ConfigEntry<int> CfgPort;
        /// <summary>
        /// Capped at DirectTransport.VanillaMaxPlayers by the acceptable-value range, and that is
        /// also the default.
        /// </summary>
        public static ConfigEntry<int> CfgMaxPlayers;
        public static ConfigEntry<string> CfgJoinIp;
        public static ConfigEntry<bool> CfgShowOverlay;
        public static ConfigEntry<string> CfgToggleKey;
        public static ConfigEntry<bool> CfgVerbose;
        public static ConfigEntry<string> CfgInstallId;
        public static ConfigEntry<int> CfgFontSize;
        public static ConfigEntry<int> CfgScrollSpeed;
        /// <summary>
        /// The whole history lives in one string value rather than separate entries.
        /// </summary>
        public static ConfigEntry<string> CfgHistory;

        /// <summary>
        /// Kept so OnDestroy can undo exactly the patches this instance applied.
        /// </summary>
        private Harmony _harmony;
        private GameObject _overlayGo;

        private void Awake()
        {
            // Assigned before any other step so LogError and LogWarn work inside the later try
            // blocks.
            Instance = this;

            // Config failures are logged; the plugin keeps running with defaults.
            try
            {
                // If any Bind throws, the entries after it stay null and InstallId stays empty,
                // because the catch below only logs.
                CfgPort = Config.Bind("Network", "Port", 7777,
                    new ConfigDescription("UDP port used when hosting, and the default port used when joining.",
                        new AcceptableValueRange<int>(1, 65535)));
                CfgMaxPlayers = Config.Bind("Network", "MaxPlayers", DirectTransport.VanillaMaxPlayers,
                    new ConfigDescription("Total players in the room, including the host (vanilla limit is 8).",
                        new AcceptableValueRange<int>(1, DirectTransport.VanillaMaxPlayers)));
                CfgJoinIp = Config.Bind("Network", "LastHostIp", "127.0.0.1",
                    "Last IP/domain used to join a host. Remembered between sessions.");
                CfgShowOverlay = Config.Bind("UI", "ShowOverlay", true,
                    "Show the in-game Direct Connect window.");
                CfgToggleKey = Config.Bind("UI", "ToggleKey", "F7",
                    "Key that shows/hides the Direct Connect window (e.g. F7).");
                CfgVerbose = Config.Bind("Debug", "VerboseLogging", true,
                    "Log extra information to the BepInEx log.");
                CfgInstallId = Config.Bind("Identity", "InstallId", "",
                    "Per-install id used when a SteamID is missing or duplicated. Generated automatically; do not share.");
                CfgFontSize = Config.Bind("UI", "FontSize", 16,
                    new ConfigDescription("Font size of the Direct Connect window.",
                        new AcceptableValueRange<int>(10, 28)));
                CfgScrollSpeed = Config.Bind("UI", "ScrollSpeed", 3,
                    new ConfigDescription("Mouse-wheel step multiplier for the Direct Connect window (1 = game default).",
                        new AcceptableValueRange<int>(1, 8)));
                CfgHistory = Config.Bind("History", "RecentJoinTargets", "",
                    "Recently joined hosts (ip:port), most recent first. Managed by the mod.");

                // Generate a per-install id once and persist it.
                if (string.IsNullOrEmpty(CfgInstallId.Value) || CfgInstallId.Value.Trim().Length < 8)
                {
                    CfgInstallId.Value = System.Guid.NewGuid().ToString("N");
                    // A failed save is ignored, so the new id still applies for this session but a
                    // fresh one may be generated on the next launch.
                    try { Config.Save(); } catch { }
                }
                // Trimmed so the in-memory id matches the trimmed length test above.
                InstallId = CfgInstallId.Value.Trim();
            }
            catch (Exception e)
            {
                LogError("Config initialization failed; running with defaults. " + e);
            }

            try
            {
                // Runs before patching; a failure here only clears SerializersOk, and patching
                // still proceeds.
                DirectNet.RegisterSerializers();
                SerializersOk = true;
            }
            catch (Exception e)
            {
                SerializersOk = false;
                LogError("Failed to register broadcast serializers; hosting/joining will be disabled: " + e);
            }

            _harmony = new Harmony(Guid);
            try
            {
                // Apply reports critical and optional success separately, so optional patches can
                // fail without blocking Ready.
                var result = Patches.Apply(_harmony);
                PatchesCriticalOk = result.CriticalOk;
                PatchesOptionalOk = result.OptionalOk;

                if (!PatchesCriticalOk)
                    LogError("CRITICAL patches failed to install. Player identity will be wrong; " +
                             "hosting/joining is disabled in the UI.");
                else if (!PatchesOptionalOk)
                    LogWarn("Optional patches were not fully installed (e.g. the Steam-callback guards or " +
                            "chat identity). Identity and saving are unaffected.");

                // Checked inside the patch block so the serializer error is repeated next to the
                // patch results.
                if (!SerializersOk)
                    LogError("Broadcast serializers are not registered; hosting/joining is disabled in the UI.");
            }
            catch (Exception e)
            {
                // Only the critical flag is cleared; PatchesOptionalOk keeps its earlier value,
                // which is false on a first run.
                PatchesCriticalOk = false;
                LogError("Harmony patching failed: " + e);
            }

            try
            {
                _overlayGo = new GameObject("HowToFishDirectOverlay");
                // DontDestroyOnLoad keeps the overlay alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(_overlayGo);
                // HideAndDontSave hides the object from the hierarchy and stops it from being
                // saved with a scene.
                _overlayGo.hideFlags = HideFlags.HideAndDontSave;
                _overlayGo.AddComponent<DirectOverlay>();
            }
            catch (Exception e)
            {
                LogError("Failed to create overlay: " + e);
            }

            LogInfo($"{PluginName} v{PluginVersion} loaded (game {Application.version}, " +
                    $"critical patches={PatchesCriticalOk}, optional patches={PatchesOptionalOk}, " +
                    $"serializers={SerializersOk}).");

            // Ordinal exact match, so "1.1.3" and "1.1.3b" count as different versions and the
            // warning is logged.
            if (!string.Equals(Application.version, SupportedGameVersion, StringComparison.Ordinal))
                LogWarn($"Game version {Application.version} differs from the tested version " +
                        $"{SupportedGameVersion}. " +
                        $"{(PatchesCriticalOk ? "All critical patches still bound, so it should work." : "Critical patches did NOT bind; hosting/joining is disabled.")}");
        }

        private void Update()
        {
            // Each tick has its own try so a throw in one still lets the other run; exceptions are
            // discarded on every frame without logging.
            try { Patches.TickPendingSpawns(); } catch { }

            // Handshake timeout.
            try { DirectNet.TickHandshake(); } catch { }
        }

        // Save the host world when the application quits.
        private void OnApplicationQuit()
        {
            try
            {
                // Saves only when this process is an initialized server; clients and menu sessions
                // skip the save.
                if (Server.Instance != null && Server.Instance.IsServerInitialized)
                {
                    LogInfo("Application quitting: saving host world.");
                    SaveManager.OnQuit();
                }
            }
            catch (Exception e)
            {
                LogWarn("OnApplicationQuit save failed: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            // Network shutdown runs first, then pending spawns are cleared and patches removed,
            // then the overlay is destroyed; each step is wrapped so a failure does not block the
            // next.
            try { DirectNet.Shutdown(); } catch { }

            try { Patches.ClearPendingSpawns(); } catch { }
            try { _harmony?.UnpatchSelf(); } catch { }
            try
            {
                if (_overlayGo != null)
                    UnityEngine.Object.Destroy(_overlayGo);
            }
            catch { }

            // Cleared only if still pointing at this object, so a different instance stored there
            // is left in place.
            if (Instance == this) Instance = null;
        }

        // ---- logging ----
        public static void LogInfo(string msg)    { try { Instance?.Logger.LogInfo(msg); } catch { } }
        /// <summary>
        /// Warnings and errors are logged regardless of the VerboseLogging setting.
        /// </summary>
        public static void LogWarn(string msg)    { try { Instance?.Logger.LogWarning(msg); } catch { } }
        public static void LogError(string msg)   { try { Instance?.Logger.LogError(msg); } catch { } }
        public static void LogVerbose(string msg)
        {
            // CfgVerbose is null-checked because config binding may have failed in Awake; verbose
            // lines go to the info level with a "[v]" prefix.
            try { if (CfgVerbose != null && CfgVerbose.Value) Instance?.Logger.LogInfo("[v] " + msg); } catch { }
        }
    }
}
