// Stand-in for the game's own classes that the plug-in uses (global namespace, as in the game):
// plain versions that do the game's part on this machine, each step printing one line.
using System;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.UTP;
using Steamworks;
using UnityEngine;
using System.Runtime.CompilerServices;

public enum Difficulty
{
    EASY,
    NORMAL,
    HARD
}

public static class GameInfo
{
    public static Player PlayerPrefab;

    public static int Seed { get; private set; }

    public static void GenerateSeed()
    {
        Seed = new System.Random().Next(1, int.MaxValue);
        Console.WriteLine("[game] world seed " + Seed);
    }
}

public static class MainMenuManager
{
    public static bool IsInMenu;

    public static void ToggleMenu(bool show)
    {
        IsInMenu = show;
        Console.WriteLine("[game] main menu " + (show ? "shown" : "closed"));
    }

    public static void CrashAnimation()
    {
        Console.WriteLine("[game] title animation crashed");
    }
}

public static class CanvasManager
{
    public static void ToggleBlackscreen(bool show, bool fade, float duration)
    {
        Console.WriteLine("[game] blackscreen " + (show ? "on" : "off"));
    }
}

public static class PlayerUI
{
    public static void ToggleUIDisabled(bool disabled)
    {
        Console.WriteLine("[game] player UI " + (disabled ? "disabled" : "enabled"));
    }
}

public static class LocalizationManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetLanguage(int index)
    {
        Console.WriteLine("[game] language " + index);
    }
}

public class OnlineChatManager : MonoBehaviour
{
    public static OnlineChatManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void SendChatMessage(ulong steamId, string text)
    {
        Console.WriteLine("[chat] " + steamId + ": " + text);
    }
}

public class ConnectionManager : MonoBehaviour
{
    public static ConnectionManager Instance { get; private set; }

    public static bool IsUsingSteam = true;

    private Multipass _multipass;
    private bool _clientConnectionExpected;
    private NetworkManager _netMan;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        _netMan = FindObjectOfType<NetworkManager>();
        _multipass = _netMan.GetComponent<Multipass>();
        _netMan.ClientManager.OnClientConnectionState += OnClientConnectionState;
    }

    // When this machine's client starts, the game asks the server for its player.
    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        if (args.ConnectionState != LocalConnectionState.Started) return;
        Console.WriteLine("[game] client started" + (_clientConnectionExpected ? " (joining)" : "") + "; asking the server for a player");
        _clientConnectionExpected = false;
        Server.Instance.SpawnPlayer(new Vector3(0.8f, 0.6f, 0.4f), false);
    }

    public void LeaveTransport()
    {
        foreach (Transport t in _multipass.Transports)
        {
            if (t is UnityTransport utp)
            {
                utp.StopConnection(false);
                utp.StopConnection(true);
            }
        }
        Console.WriteLine("[game] left the transport");
        SetTransport(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTransport(bool toSteam)
    {
        IsUsingSteam = toSteam;
        Console.WriteLine("[game] transport: " + (toSteam ? "Steam" : "UDP"));
    }

    // Steam's lobby-entered callback: the game reseeds its world for the lobby.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyEntered(LobbyEnter_t callback)
    {
        Console.WriteLine("[game] Steam lobby entered");
        GameInfo.GenerateSeed();
    }
}
