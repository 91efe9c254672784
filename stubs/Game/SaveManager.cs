// Stand-in for the game's SaveManager: server saves in DIR/Saves, one "<name>.txt" a save holding
// island=N, difficulty=EASY|NORMAL|HARD, lastSave=<unix seconds> and a player=<id> line a player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public static class SaveManager
{
    public class ServerSaveObject
    {
        public string Name;
        public int SpawnedIsland;
        public Difficulty Difficulty;
        public long LastSave;
        public List<SavedPlayer> Players = new List<SavedPlayer>();
    }

    /// <summary>The game folder's Saves/; the menu scene sets it.</summary>
    public static string Folder;

    public static List<ServerSaveObject> ServerSaves = new List<ServerSaveObject>();

    public static ServerSaveObject CurServerSave;

    public static void LoadAllServers()
    {
        ServerSaves = new List<ServerSaveObject>();
        Directory.CreateDirectory(Folder);
        foreach (string path in Directory.GetFiles(Folder, "*.txt"))
        {
            var save = new ServerSaveObject { Name = Path.GetFileNameWithoutExtension(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key == "island") int.TryParse(value, out save.SpawnedIsland);
                else if (key == "difficulty") Enum.TryParse(value, out save.Difficulty);
                else if (key == "lastSave") long.TryParse(value, out save.LastSave);
                else if (key == "player" && ulong.TryParse(value, out ulong id)) save.Players.Add(new SavedPlayer { Id = id });
            }
            ServerSaves.Add(save);
        }
        Console.WriteLine("[game] " + ServerSaves.Count + " server saves loaded");
    }

    public static void SelectServer(string name)
    {
        CurServerSave = ServerSaves.Find(s => s.Name == name);
        Console.WriteLine("[game] server save selected: " + (CurServerSave != null ? CurServerSave.Name : "none"));
    }

    public static void OnServerLoaded()
    {
        Console.WriteLine("[game] server saves screen loaded");
    }

    public static SavedPlayer GetSavedPlayer(ulong id)
    {
        SavedPlayer player = CurServerSave.Players.Find(p => p.Id == id);
        if (player == null)
        {
            player = new SavedPlayer { Id = id };
            CurServerSave.Players.Add(player);
            Console.WriteLine("[game] new saved player " + id);
        }
        return player;
    }

    public static void SaveServer(bool announce)
    {
        ServerSaveObject save = CurServerSave;
        save.LastSave = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var lines = new List<string>
        {
            "island=" + save.SpawnedIsland.ToString(CultureInfo.InvariantCulture),
            "difficulty=" + save.Difficulty,
            "lastSave=" + save.LastSave.ToString(CultureInfo.InvariantCulture)
        };
        foreach (SavedPlayer p in save.Players) lines.Add("player=" + p.Id);
        File.WriteAllLines(Path.Combine(Folder, save.Name + ".txt"), lines);
        Console.WriteLine("[game] saved " + save.Name + " (" + save.Players.Count + " players)");
    }

    public static void OnQuit()
    {
        SaveServer(true);
    }
}
