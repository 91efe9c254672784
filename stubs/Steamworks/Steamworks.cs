// Stand-in for Steamworks.NET, the game's Steam binding. Steam does not run here: the start says
// what the Steam user's id and UI language are; without them both calls throw, as Steamworks does
// when Steam is not running.
using System;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }

    /// <summary>The Steam callback the game's lobby code receives; nothing here fires it.</summary>
    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
    }

    public static class SteamUser
    {
        /// <summary>Set by the start from --steam-id; null means Steam is not running.</summary>
        public static ulong? LocalSteamId { get; set; }

        public static CSteamID GetSteamID()
        {
            if (LocalSteamId == null) throw new InvalidOperationException("Steamworks is not initialized.");
            return new CSteamID(LocalSteamId.Value);
        }
    }

    public static class SteamUtils
    {
        /// <summary>Set by the start from --steam-language; null means Steam is not running.</summary>
        public static string UILanguage { get; set; }

        public static string GetSteamUILanguage()
        {
            if (UILanguage == null) throw new InvalidOperationException("Steamworks is not initialized.");
            return UILanguage;
        }
    }
}
