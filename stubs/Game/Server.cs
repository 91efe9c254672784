// Stand-in for the game's Server, Player and their RPCs: the game's own Steam-branch spawn and chat,
// sent from client to server as FishNet broadcasts (the game's ServerRpcs).
using System;
using System.Runtime.CompilerServices;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

public struct SpawnPlayerRpc : IBroadcast
{
    public Vector3 Color;
    public bool IsBean;
}

public struct ChatMessageRpc : IBroadcast
{
    public string Text;
}

public class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        NetworkManager = FindObjectOfType<FishNet.Managing.NetworkManager>();
        GenericWriter<SpawnPlayerRpc>.SetWrite((w, v) =>
        {
            w.WriteSingle(v.Color.x);
            w.WriteSingle(v.Color.y);
            w.WriteSingle(v.Color.z);
            w.WriteBoolean(v.IsBean);
        });
        GenericReader<SpawnPlayerRpc>.SetRead(r => new SpawnPlayerRpc
        {
            Color = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
            IsBean = r.ReadBoolean()
        });
        GenericWriter<ChatMessageRpc>.SetWrite((w, v) => w.WriteString(v.Text));
        GenericReader<ChatMessageRpc>.SetRead(r => new ChatMessageRpc { Text = r.ReadStringAllocated() });

        NetworkManager.ServerManager.RegisterBroadcast<SpawnPlayerRpc>((conn, msg, channel) =>
        {
            Vector3 c = msg.Color;
            RpcLogic___SpawnPlayer___1871804056(c, c, c, c, c, c, c, c, c, c, 0, 0, 0, msg.IsBean, conn);
        }, false);
        NetworkManager.ServerManager.RegisterBroadcast<ChatMessageRpc>((conn, msg, channel) =>
            RpcLogic___SendChatMessage___2943234052(msg.Text, conn), false);
    }

    /// <summary>ServerRpc: this machine's client asks the server for its player.</summary>
    public void SpawnPlayer(Vector3 color, bool isBean)
    {
        NetworkManager.ClientManager.Broadcast(new SpawnPlayerRpc { Color = color, IsBean = isBean });
    }

    /// <summary>ServerRpc: this machine's player says something in chat.</summary>
    public void SendChatMessage(string text)
    {
        NetworkManager.ClientManager.Broadcast(new ChatMessageRpc { Text = text });
    }

    // The game's Steam branch: the player is the Steam user.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___SpawnPlayer___1871804056(Vector3 hair, Vector3 skin, Vector3 eyes, Vector3 shirt, Vector3 pants,
        Vector3 shoes, Vector3 hat, Vector3 accent, Vector3 belt, Vector3 gloves, byte hairStyle, byte hatStyle, byte faceStyle,
        bool isBean, NetworkConnection conn)
    {
        ulong id = SteamId();
        Console.WriteLine("[game] Steam spawn of player " + id + " for connection " + (conn != null ? conn.ClientId : -1));
        Player player = Instantiate<Player>(GameInfo.PlayerPrefab);
        player.SetSteamID(id);
        SavedPlayer saved = SaveManager.GetSavedPlayer(id);
        player.Inventory.SetSavedPlayer(saved);
        player.Vitals.SetSavedPlayer(saved);
        player.Skin.SetServerColors(hair, skin, eyes, shirt, pants, shoes, hat, accent, belt, gloves, hairStyle, hatStyle, faceStyle, isBean);
        player.SetIsBean(isBean);
        Spawn(player.gameObject, conn, default(Scene));
    }

    // The game's Steam branch: the message goes out under the Steam user's id.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___SendChatMessage___2943234052(string text, NetworkConnection conn)
    {
        OnlineChatManager.Instance.SendChatMessage(SteamId(), text);
    }

    private static ulong SteamId()
    {
        try { return SteamUser.GetSteamID().m_SteamID; }
        catch (InvalidOperationException) { return 0; }
    }
}

public class SavedPlayer
{
    public ulong Id;
}

public class PlayerInventory
{
    public SavedPlayer Saved { get; private set; }

    public void SetSavedPlayer(SavedPlayer saved)
    {
        Saved = saved;
    }
}

public class PlayerVitals
{
    public SavedPlayer Saved { get; private set; }

    public void SetSavedPlayer(SavedPlayer saved)
    {
        Saved = saved;
    }
}

public class PlayerSkin
{
    public bool IsBean { get; private set; }

    public void SetServerColors(Vector3 hair, Vector3 skin, Vector3 eyes, Vector3 shirt, Vector3 pants, Vector3 shoes,
        Vector3 hat, Vector3 accent, Vector3 belt, Vector3 gloves, byte hairStyle, byte hatStyle, byte faceStyle, bool isBean)
    {
        IsBean = isBean;
    }
}

public class Player : NetworkBehaviour
{
    public static Player LocalPlayer { get; private set; }

    public ulong SteamID { get; private set; }
    public bool IsBean { get; private set; }
    public PlayerInventory Inventory { get; } = new PlayerInventory();
    public PlayerVitals Vitals { get; } = new PlayerVitals();
    public PlayerSkin Skin { get; } = new PlayerSkin();

    public void SetSteamID(ulong id)
    {
        SteamID = id;
    }

    public void SetIsBean(bool isBean)
    {
        IsBean = isBean;
    }

    public override void OnStartClient()
    {
        if (!IsOwner) return;
        LocalPlayer = this;
        Console.WriteLine("[game] local player spawned");
        MainMenuManager.ToggleMenu(false);
    }
}
