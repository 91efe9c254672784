// Stand-in for loading the game's main-menu scene: the objects the plug-in finds there.
using System.IO;
using FishNet.Managing;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.UTP;
using UnityEngine;

public static class MainMenuScene
{
    /// <summary>Builds the menu scene for the game folder dir; language is the game's setting, if any.</summary>
    public static void Load(string dir, int? language)
    {
        SaveManager.Folder = Path.Combine(dir, "Saves");
        SaveManager.CurServerSave = null;

        var net = new GameObject("NetworkManager");
        NetworkManager nm = net.AddComponent<NetworkManager>();
        Multipass multipass = net.AddComponent<Multipass>();
        multipass.Transports.Add(net.AddComponent<UnityTransport>());

        GameInfo.PlayerPrefab = new GameObject("Player").AddComponent<Player>();
        nm.SpawnablePrefabs.Add(GameInfo.PlayerPrefab);

        new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        new GameObject("Server").AddComponent<Server>();
        new GameObject("OnlineChatManager").AddComponent<OnlineChatManager>();
        MainMenuManager.ToggleMenu(true);
        if (language.HasValue) LocalizationManager.SetLanguage(language.Value);
    }
}
