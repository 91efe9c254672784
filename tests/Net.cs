using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet.Managing;
using FishNet.Transporting;
using FishNet.Transporting.UTP;
using HowToFishDirect;
using UnityEngine;
using Xunit;

namespace Tests
{
    public static class Net
    {
        /// <summary>A UDP port the OS has just handed out.</summary>
        public static int FreePort()
        {
            using (var u = new UdpClient(0))
            {
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
            }
        }

        public static void WriteSave(string dir, string name, long lastSave, params ulong[] players)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Saves"));
            var lines = new List<string> { "island=1", "difficulty=HARD", "lastSave=" + lastSave };
            foreach (ulong p in players) lines.Add("player=" + p);
            File.WriteAllLines(Path.Combine(dir, "Saves", name + ".txt"), lines);
        }

        public static string ReadSave(string dir, string name) => File.ReadAllText(Path.Combine(dir, "Saves", name + ".txt"));

        /// <summary>Frames, a little real time apart so that loopback datagrams land, until the condition holds.</summary>
        public static bool Until(Func<bool> condition, float seconds = 5f)
        {
            for (float t = 0f; t < seconds; t += 0.05f)
            {
                if (condition()) return true;
                Thread.Sleep(10);
                EngineLoop.RunFrame(0.05f);
            }
            return condition();
        }

        /// <summary>What a person types to host on the port from the home page.</summary>
        public static string[] HostCommands(int port) => new[] { Run.CreateCard, "click 7777", "key Backspace 4", "type " + port, "click Create Room 2" };

        /// <summary>What a person types to join 127.0.0.1 on the port from the home page.</summary>
        public static string[] JoinCommands(int port) => new[] { Run.JoinCard, "click 7777", "key Backspace 4", "type " + port, "click Join Room 2" };

        /// <summary>Hosts from the Create Room page on the port, the way a person does.</summary>
        public static void Host(Run run, int port)
        {
            run.Do(HostCommands(port));
            Assert.True(Until(() => run.Shows("Connected")), run.Output);
        }
    }

    /// <summary>A joiner without the plug-in: a second NetworkManager and UDP client of the stand-in, in this process.</summary>
    public sealed class RawJoiner
    {
        public readonly NetworkManager Manager;
        public readonly UnityTransport Transport;
        public readonly List<SessionInfoBroadcast> Infos = new List<SessionInfoBroadcast>();
        public readonly List<SessionRejectBroadcast> Rejects = new List<SessionRejectBroadcast>();

        public RawJoiner(int port)
        {
            var go = new GameObject("RawJoiner");
            Manager = go.AddComponent<NetworkManager>();
            Transport = go.AddComponent<UnityTransport>();
            Manager.ClientManager.RegisterBroadcast<SessionInfoBroadcast>((m, c) => Infos.Add(m));
            Manager.ClientManager.RegisterBroadcast<SessionRejectBroadcast>((m, c) => Rejects.Add(m));
            Transport.SetConnectionData("127.0.0.1", (ushort)port, "0.0.0.0");
            Assert.True(Transport.StartConnection(false));
            Net.Until(() => State != LocalConnectionState.Starting);
        }

        public LocalConnectionState State => Transport.GetConnectionState(false);

        public void Hello(ulong steamId, string installId, int protocol = 1, string gameVersion = "1.1.3")
        {
            Manager.ClientManager.Broadcast(new ClientHelloBroadcast
            {
                Protocol = protocol, SteamId = steamId, InstallId = installId, GameVersion = gameVersion, ModVersion = "1.3.0"
            });
        }

        /// <summary>The game's SpawnPlayer ServerRpc, as the game sends it when a client starts.</summary>
        public void AskForPlayer() => Manager.ClientManager.Broadcast(new SpawnPlayerRpc { Color = new Vector3(1f, 0f, 0f) });

        public void Chat(string text) => Manager.ClientManager.Broadcast(new ChatMessageRpc { Text = text });

        public void Leave() => Transport.StopConnection(false);
    }

    /// <summary>A second start of the program, as another person's machine: commands in, output read.</summary>
    public sealed class ChildStart : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dc-child-" + Guid.NewGuid().ToString("N"));

        public ChildStart(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(typeof(Example.Start).Assembly.Location);
            info.ArgumentList.Add("--dir");
            info.ArgumentList.Add(Dir);
            foreach (string a in args) info.ArgumentList.Add(a);
            Net.WriteSave(Dir, "IP Host", 1);
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        public void Send(params string[] commands)
        {
            foreach (string c in commands) _process.StandardInput.WriteLine(c);
        }

        /// <summary>Real time passes (this process's frames too) until the child has printed the text.</summary>
        public bool WaitFor(string text, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!Output.Contains(text) && clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(15);
                EngineLoop.RunFrame((float)(clock.Elapsed.TotalSeconds - last));
                last = clock.Elapsed.TotalSeconds;
            }
            return Output.Contains(text);
        }

        public void Dispose()
        {
            Send("quit");
            if (!_process.WaitForExit(10000)) _process.Kill();
        }
    }
}
