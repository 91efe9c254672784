/*
 * Exercises the direct-connection plug-in end to end over loopback UDP. Each test drives a Run, an
 * in-process start with its own directory, through panel commands, and sometimes also a ChildStart
 * host or RawJoiner clients that speak the handshake by hand. Results are read from the start's
 * log output, its drawn texts, its config file, the saves under its directory, and static game
 * state such as GameInfo.Seed, MainMenuManager.IsInMenu and SaveManager.CurServerSave. Net.Until
 * polls a condition until it holds or its time runs out and returns whether it held, so
 * Net.Until(() => false, t) just waits t.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using FishNet.Transporting;
using HowToFishDirect;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class NetTests
    {
        private const ulong HostSteamId = 111;

        /// <summary>
        /// Starts a run signed in as host 111 with any extra arguments, writes the save IP Host
        /// stamped 1, and hosts it on a free UDP port handed back through port. The caller owns the
        /// returned Run and must dispose it.
        /// </summary>
        private static Run Hosting(out int port, params string[] args)
        {
            var run = new Run(new[] { "--steam-id", HostSteamId.ToString() }.Concat(args).ToArray());
            Net.WriteSave(run.Dir, "IP Host", 1);
            port = Net.FreePort();
            Net.Host(run, port);
            return run;
        }

        [Fact]
        public void HostingStartsAServerWithANewSeedAndSpawnsTheHostsOwnPlayer()
        {
            int port;
            using (var run = Hosting(out port))
            {
                // Server and client both run in the host's process. max=8 is the default player
                // limit, and the logged seed must be the one now in GameInfo.Seed, the fresh seed
                // made for this session.
                Assert.Contains("Host start: server=True, client=True, port=" + port + ", max=8, seed=" + GameInfo.Seed, run.Output);
                Assert.Equal(HostSteamId, Player.LocalPlayer.SteamID);
                Assert.False(MainMenuManager.IsInMenu);
                // IsUsingSteam false shows the game was switched off its Steam transport for the
                // direct session.
                Assert.False(ConnectionManager.IsUsingSteam);
                Assert.True(run.Shows("Hosting on UDP port " + port));
                // The host's own connection is number 0 and takes the host's SteamID 111 as its
                // identity.
                Assert.Contains("Spawning player for connection 0 as identity 111.", run.Output);
                run.Do(Run.SettingsCard);
                // clients=1 counts only the host's own connection, since no one else has joined.
                Assert.True(run.Shows("transport: client=Started, server=Started, clients=1"));
            }
        }

        [Fact]
        public void AJoinerSaysHelloAgainEveryThreeQuarterSecondsAtMostEightTimes()
        {
            using (var run = new Run())
            {
                // A bare FishNet server that counts hellos and never replies, so the joiner gets
                // no answer and keeps resending.
                var go = new GameObject("SilentHost");
                var host = go.AddComponent<FishNet.Managing.NetworkManager>();
                var transport = go.AddComponent<FishNet.Transporting.UTP.UnityTransport>();
                int hellos = 0;
                // The false lets hellos from a connection that has not been authenticated reach
                // the counter.
                host.ServerManager.RegisterBroadcast<ClientHelloBroadcast>((c, m, ch) => hellos++, false);
                int port = Net.FreePort();
                transport.SetConnectionData("127.0.0.1", (ushort)port, "0.0.0.0");
                Assert.True(transport.StartConnection(true));
                run.Do(Net.JoinCommands(port));
                // The first hello comes as soon as the join starts.
                Assert.True(Net.Until(() => hellos == 1));
                // Half a second of the start's time, then a short real pause for any packet in
                // flight: still one hello, since the next is due only after 0.75 s.
                run.Wait(0.5f);
                Net.Until(() => false, 0.04f);
                Assert.Equal(1, hellos);
                // Eight hellos means seven resends, so the last comes about 5.25 s after the
                // first, well inside the ten-second limit.
                Assert.True(Net.Until(() => hellos == 8, 10f));
                // After two more seconds and a real pause the count must still be eight, because
                // the cap stops the resends.
                run.Wait(2f);
                Net.Until(() => false, 0.5f);
                Assert.Equal(8, hellos);
            }
        }

        [Fact]
        public void TheSaveListPicksTheGamesSelectionThenIpHostThenTheNewest()
        {
            using (var run = new Run())
            {
                // The third argument stamps the save. With no selection and no IP Host, Newest (9)
                // wins over Older (5).
                Net.WriteSave(run.Dir, "Older", 5);
                Net.WriteSave(run.Dir, "Newest", 9);
                run.Do(Run.CreateCard);
                Assert.True(run.Shows("Current save: Newest"));
                Assert.True(run.Shows("Island 2 · Hard"));
                Net.WriteSave(run.Dir, "IP Host", 1);
                // Clears the game's selection so Refresh falls back to its own rules. IP Host now
                // wins even though its stamp 1 is the oldest.
                SaveManager.CurServerSave = null;
                run.Do("click Refresh");
                Assert.True(run.Shows("Current save: IP Host"));
                // Reloading and selecting Older through the game's own SaveManager makes it the
                // game's selection, which outranks IP Host.
                SaveManager.LoadAllServers();
                SaveManager.SelectServer("Older");
                run.Do("click Refresh");
                Assert.True(run.Shows("Current save: Older"));
                // Select must switch the game's current save back to IP Host, as both the page and
                // SaveManager show.
                run.Do("click Select");
                Assert.True(run.Shows("Current save: IP Host"));
                Assert.Equal("IP Host", SaveManager.CurServerSave.Name);
            }
        }

        [Fact]
        public void HostingIsRefusedOnATakenPortAMissingSaveAndOutsideTheMenu()
        {
            // Binding port 0 lets the OS pick a free port, which this client then keeps taken for
            // the whole test.
            using (var run = new Run())
            using (var taken = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                Net.WriteSave(run.Dir, "Gone", 1);
                int port = ((IPEndPoint)taken.Client.LocalEndPoint).Port;
                run.Do(Net.HostCommands(port));
                // Net.Until only waits here; the next line is what checks the message.
                Net.Until(() => run.Shows("Connection failed: Host failed to start (port may be in use)"));
                Assert.True(run.Shows("Connection failed: Host failed to start (port may be in use)"));
                // A failed start leaves the game in the menu with no direct session.
                Assert.True(MainMenuManager.IsInMenu);
                Assert.False(DirectNet.DirectSessionActive);

                // The save is deleted and the game has read its list again.
                File.Delete(Path.Combine(run.Dir, "Saves", "Gone.txt"));
                SaveManager.LoadAllServers();
                // Hosting a save that is no longer listed is refused by name.
                run.Do("click Create Room 2");
                Assert.True(run.Shows("Error: save not found: Gone"));

                // Forces the game out of the menu, where hosting must be refused.
                MainMenuManager.IsInMenu = false;
                run.Do("click Create Room 2");
                Assert.True(run.Shows("You can only host from the main menu"));
                // Only the first attempt logged a Host start. The missing save and the in-game
                // refusal both stopped before it.
                Assert.Single(Regex.Matches(run.Output, "Host start"));
            }
        }

        [Fact]
        public void MaxPlayersCountsTheHostSoOneRefusesEveryJoiner()
        {
            using (var run = new Run())
            {
                Net.WriteSave(run.Dir, "IP Host", 1);
                run.Do(Run.CreateCard);
                // The Max players minus sits at the label's right edge plus 150 minus 103, the
                // same offset PanelTests.Step uses.
                Rect label = run.RectOf("Max players");
                // Eight minus clicks from the default 8 would reach 0, so the shown 1 proves the
                // limit bottoms out at 1.
                for (int i = 0; i < 8; i++) run.Do("click " + (int)(label.xMax + 150f - 103f) + " " + (int)label.center.y);
                Assert.Contains("1", run.Texts);
                int port = Net.FreePort();
                Net.Host(run, port);
                Assert.Contains("MaxPlayers = 1", run.Config);
                // With the host filling the single slot, a raw joiner's connection ends Stopped.
                Assert.Equal(LocalConnectionState.Stopped, new RawJoiner(port).State);
            }
        }

        [Fact]
        public void JoiningAnotherStartSyncsTheSeedRecordsTheAddressOnceAndDisconnects()
        {
            using (var host = new ChildStart("--steam-id", "111"))
            using (var run = new Run("--steam-id", "222"))
            {
                int port = Net.FreePort();
                host.Send(Net.HostCommands(port));
                Assert.True(host.WaitFor("Host start: server=True"), host.Output);
                // Reads the host's seed from its Host start line, to compare with the joiner's
                // seed after the sync.
                int seed = int.Parse(Regex.Match(host.Output, @"seed=(\d+)").Groups[1].Value);

                run.Do(Net.JoinCommands(port));
                // The host must log SteamID 222 kept as the identity, and the joiner's panel must
                // show Connected; on failure both logs are printed.
                Assert.True(host.WaitFor("-> identity 222.") && Net.Until(() => run.Shows("Connected")), run.Output + host.Output);
                Assert.Equal(seed, GameInfo.Seed);
                // A successful join records host:port in the history. The newline right after it
                // shows it is the only entry.
                Assert.Contains("RecentJoinTargets = 127.0.0.1:" + port + "\n", run.Config);

                run.Do("click Disconnect");
                Assert.True(run.Shows("Disconnected"));
                Assert.True(MainMenuManager.IsInMenu);
                // The host saves its world when this client leaves.
                Assert.True(host.WaitFor("Saved host world after a client disconnected."));

                // Rejoining with the Join page's fields as they were, with no typing, must not add
                // a second history entry.
                run.Do(Run.JoinCard, "click Join Room 2");
                Assert.True(Net.Until(() => run.Shows("Connected")));
                Assert.Contains("RecentJoinTargets = 127.0.0.1:" + port + "\n", run.Config);
                // A quitting joiner must not log the host-world save that a quitting host does
                // (see TheHostSavesWhenTheApplicationQuits).
                run.Dispose();
                Assert.DoesNotContain("Application quitting: saving host world", run.Output);
            }
        }

        [Fact]
        public void AHostOfAnotherGameVersionRejectsTheJoinWithTheReason()
        {
            // The host claims game version 1.1.4 while this start keeps its default 1.1.3.
            using (var host = new ChildStart("--game-version", "1.1.4"))
            using (var run = new Run())
            {
                int port = Net.FreePort();
                host.Send(Net.HostCommands(port));
                Assert.True(host.WaitFor("Host start: server=True"), host.Output);
                run.Do(Net.JoinCommands(port));
                // The rejection is shown first, then the version reason, then the join's failure
                // status.
                Assert.True(Net.Until(() => run.Shows("Connection rejected")), run.Output);
                Assert.True(run.Shows("Game version mismatch: host 1.1.4, you 1.1.3"));
                Assert.True(Net.Until(() => run.Shows("Connection failed: Game version mismatch")), run.Output);
                Assert.False(DirectNet.DirectSessionActive);
                Assert.True(MainMenuManager.IsInMenu);
                // A rejected join is not recorded in the history.
                Assert.Contains("RecentJoinTargets = \n", run.Config);
            }
        }

        [Fact]
        public void AHostThatNeverAnswersEndsInTheFortySecondTimeout()
        {
            using (var run = new Run())
            {
                run.Do(Run.JoinCard, "click 127.0.0.1", "key Backspace 9", "type localhost", "click 7777", "key Backspace 4", "type " + Net.FreePort(), "click Join Room 2");
                // At 39 s the join is still waiting; 1.5 s more passes the 40 s limit.
                run.Wait(39f);
                Assert.True(run.Shows("Connecting…"));
                run.Wait(1.5f);
                Assert.Contains("Timeout: did not enter the game within 40s", run.Output);
                Assert.False(DirectNet.DirectSessionActive);
                Assert.True(run.Shows("Not connected"));
            }
        }

        [Fact]
        public void DisconnectSavesTheHostsWorldFirstThenLeavesToTheMenu()
        {
            int port;
            using (var run = Hosting(out port))
            {
                run.Do("click Disconnect");
                string output = run.Output;
                // The world-save line must be logged before the line about leaving the transport.
                Assert.True(output.IndexOf("Saved host world before disconnect.") < output.IndexOf("left the transport"));
                // The saved world now holds the host's player and a lastSave other than the stamp
                // 1 written by Hosting.
                Assert.Contains("player=111", Net.ReadSave(run.Dir, "IP Host"));
                Assert.DoesNotContain("lastSave=1\n", Net.ReadSave(run.Dir, "IP Host"));
                Assert.True(run.Shows("Disconnected"));
                Assert.True(MainMenuManager.IsInMenu);
                // Leaving restores the Steam transport and stops the UTP server side.
                Assert.True(ConnectionManager.IsUsingSteam);
                Assert.Equal(LocalConnectionState.Stopped, DirectTransport.GetUtp().GetConnectionState(true));

                // A join that never connected, left by Disconnect, then hosting again: the join's
                // address stays out of the history.
                run.Do(Run.JoinCard, "click " + port, "key Backspace 5", "type " + Net.FreePort(), "click Join Room 2", "click Disconnect");
                run.Do(Run.CreateCard, "click Create Room 2");
                // Create Room 2 hosts the IP Host save again, and Connected is the host's own
                // client.
                Assert.True(Net.Until(() => run.Shows("Connected")), run.Output);
                Assert.Contains("RecentJoinTargets = \n", run.Config);
            }
        }

        [Fact]
        public void JoinersGetTheirSteamIdWhileUnusedElseOneFromTheirInstall()
        {
            int port;
            using (var run = Hosting(out port))
            {
                // Opens a raw connection, says hello as the given SteamID and install, asks for a
                // player, and waits until the host sends back at least one info message.
                RawJoiner Join(ulong steamId, string install)
                {
                    var j = new RawJoiner(port);
                    j.Hello(steamId, install);
                    j.AskForPlayer();
                    Net.Until(() => j.Infos.Count > 0);
                    return j;
                }
                // The cases in order: 222 while free, 222 again, the host's own 111, no SteamID,
                // and no SteamID from the same install again.
                RawJoiner first = Join(222, "a");
                Join(222, "b");
                Join(HostSteamId, "c");
                Join(0, "d");
                Join(0, "d");
                Assert.Contains("Host accepted client 1: SteamID 222 -> identity 222.", run.Output);
                // A SteamID that is taken or belongs to the host falls back to an id derived from
                // the joiner's install.
                Assert.Contains("Host accepted client 2: SteamID 222 -> identity " + DirectNet.SyntheticFromInstall("b") + ".", run.Output);
                Assert.Contains("Host accepted client 3: SteamID 111 -> identity " + DirectNet.SyntheticFromInstall("c") + ".", run.Output);
                Assert.Contains("Host accepted client 4: SteamID 0 -> identity " + DirectNet.SyntheticFromInstall("d") + ".", run.Output);
                // A repeat of the same install gets its connection number appended (d#5), so the
                // two ids differ.
                Assert.Contains("Host accepted client 5: SteamID 0 -> identity " + DirectNet.SyntheticFromInstall("d#5") + ".", run.Output);
                // Six players: the host plus five joiners.
                Net.Until(() => SaveManager.CurServerSave.Players.Count == 6);
                Assert.Contains(SaveManager.CurServerSave.Players, p => p.Id == DirectNet.SyntheticFromInstall("d#5"));
                // The info sent to a joiner carries the host's seed.
                Assert.Equal(GameInfo.Seed, first.Infos[0].Seed);

                // A second hello on the same connection is answered with a second info.
                first.Hello(222, "a");
                Assert.True(Net.Until(() => first.Infos.Count == 2));
                // Once client 1 leaves and the host has saved, SteamID 222 is free again, and the
                // next joiner gets it as its identity.
                first.Leave();
                Net.Until(() => run.Output.Contains("Saved host world after a client disconnected."));
                Join(222, "e");
                Assert.Contains("Host accepted client 6: SteamID 222 -> identity 222.", run.Output);
            }
        }

        [Fact]
        public void ASpawnWaitsForTheHelloWarnsAtFiveSecondsAndGoesProvisionalAtTwelve()
        {
            int port;
            using (var run = Hosting(out port))
            {
                // Asking for a player without a hello makes the host defer the spawn.
                var late = new RawJoiner(port);
                late.AskForPlayer();
                Net.Until(() => run.Output.Contains("Deferring player spawn for connection 1"));
                // After 5.2 s there is only the warning and no provisional spawn yet.
                run.Wait(5.2f);
                Assert.Contains("Still waiting for the identity handshake of connection 1", run.Output);
                Assert.DoesNotContain("spawning with a provisional id", run.Output);
                // 12.2 s in total passes the twelve-second mark, so the player is spawned under a
                // provisional id.
                run.Wait(7f);
                Assert.Contains("Identity handshake never arrived for connection 1; spawning with a provisional id.", run.Output);
                // The provisional id is derived from the host's InstallId, the word pending and
                // the connection number.
                ulong provisional = DirectNet.SyntheticFromInstall(Plugin.InstallId + ":pending:1");
                Assert.Contains(SaveManager.CurServerSave.Players, p => p.Id == provisional);
                // A hello that arrives after the spawn does not change the id.
                late.Hello(333, "late");
                Assert.True(Net.Until(() => run.Output.Contains("arrived after spawn; keeping the provisional id")));

                var gone = new RawJoiner(port);
                gone.AskForPlayer();
                Net.Until(() => run.Output.Contains("Deferring player spawn for connection 2"));
                // A connection that leaves while deferred must drop its pending spawn, so no
                // provisional spawn is logged for it 13 s later.
                gone.Leave();
                Net.Until(() => !run.Output.Contains("Deferring player spawn for connection 2") || run.Output.Contains("Saved host world after a client disconnected."));
                run.Wait(13f);
                Assert.DoesNotContain("Identity handshake never arrived for connection 2", run.Output);
            }
        }

        [Fact]
        public void AnotherModProtocolOrGameVersionIsRefusedAndKicked()
        {
            int port;
            using (var run = Hosting(out port))
            {
                // Mod protocol 2 is refused with reason code 2, and the reject reports the
                // client's version.
                var otherProtocol = new RawJoiner(port);
                otherProtocol.Hello(222, "a", protocol: 2);
                Assert.True(Net.Until(() => otherProtocol.State == LocalConnectionState.Stopped));
                // Single() also checks that exactly one reject message came.
                Assert.Equal(2, otherProtocol.Rejects.Single().ReasonCode);
                Assert.Equal("2", otherProtocol.Rejects[0].ClientVersion);

                // A wrong game version gives reason code 1 with the host's 1.1.3, and no info is
                // ever sent.
                var otherGame = new RawJoiner(port);
                otherGame.Hello(222, "b", gameVersion: "1.0.0");
                Assert.True(Net.Until(() => otherGame.State == LocalConnectionState.Stopped));
                Assert.Equal(1, otherGame.Rejects.Single().ReasonCode);
                Assert.Equal("1.1.3", otherGame.Rejects[0].HostVersion);
                Assert.Empty(otherGame.Infos);
            }
        }

        [Fact]
        public void ChatArrivesUnderTheIdentityTheHostGave()
        {
            int port;
            using (var run = Hosting(out port))
            {
                // SteamID 0 makes the host give an id derived from the install, and the chat is
                // logged under that id.
                var joiner = new RawJoiner(port);
                joiner.Hello(0, "chatty");
                Net.Until(() => joiner.Infos.Count > 0);
                joiner.Chat("hello from afar");
                Assert.True(Net.Until(() => run.Output.Contains("[chat] " + DirectNet.SyntheticFromInstall("chatty") + ": hello from afar")));
                // The host's own chat is logged under its SteamID 111.
                run.Do("chat hi");
                Assert.True(Net.Until(() => run.Output.Contains("[chat] 111: hi")));
            }
        }

        [Fact]
        public void SteamGuardsHoldOnlyDuringALiveDirectSession()
        {
            using (var run = new Run("--steam-id", "111"))
            {
                // Outside a direct session the game's own code runs.
                ConnectionManager.Instance.SetTransport(false);
                // Switching off the Steam transport and back on with no session must leave Steam
                // in use.
                ConnectionManager.Instance.SetTransport(true);
                Assert.True(ConnectionManager.IsUsingSteam);
                // An empty lobby-enter callback; the game's own handler runs and logs.
                ConnectionManager.Instance.OnLobbyEntered(default(Steamworks.LobbyEnter_t));
                Assert.Contains("[game] Steam lobby entered", run.Output);
                // The game's chat RPC body runs and logs under the local SteamID 111.
                Server.Instance.RpcLogic___SendChatMessage___2943234052("steam chat", null);
                Assert.Contains("[chat] 111: steam chat", run.Output);

                // A direct session whose transport is not live lets the switch through.
                typeof(DirectNet).GetProperty("DirectSessionActive").SetValue(null, true);
                ConnectionManager.Instance.SetTransport(true);
                Assert.True(ConnectionManager.IsUsingSteam);
                // Lowers the flag again so the second block starts without a session.
                typeof(DirectNet).GetProperty("DirectSessionActive").SetValue(null, false);
            }

            int port;
            using (var run = Hosting(out port))
            {
                int seed = GameInfo.Seed;
                // During a live hosted session the switch back to Steam is refused and logged.
                ConnectionManager.Instance.SetTransport(true);
                Assert.False(ConnectionManager.IsUsingSteam);
                Assert.Contains("Ignoring a request to switch back to the Steam transport", run.Output);
                // Steam lobby entry is suppressed too, so the seed and the log are untouched.
                ConnectionManager.Instance.OnLobbyEntered(default(Steamworks.LobbyEnter_t));
                Assert.Equal(seed, GameInfo.Seed);
                Assert.DoesNotContain("[game] Steam lobby entered", run.Output);
            }
        }

        [Fact]
        public void TheHostSavesWhenTheApplicationQuits()
        {
            int port;
            // Disposing a hosting run quits the application, which must save the world with the
            // host's player in it.
            Run run = Hosting(out port);
            run.Dispose();
            Assert.Contains("Application quitting: saving host world.", run.Output);
            Assert.Contains("player=111", Net.ReadSave(run.Dir, "IP Host"));
        }
    }
}
