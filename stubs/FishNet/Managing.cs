// Stand-in for FishNet's NetworkManager, ClientManager and ServerManager: broadcasts keyed by type
// name, connections and owner-only spawning, on top of the UnityTransport stand-in. Not FishNet.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.UTP;
using UnityEngine;

namespace FishNet.Managing.Logging
{
    public enum LoggingType : byte { Off = 0, Error = 1, Warning = 2, Common = 3 }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public ClientManager ClientManager { get; }
        public ServerManager ServerManager { get; }
        /// <summary>
        /// A plain list indexed by position here; in FishNet SpawnablePrefabs is a PrefabObjects
        /// asset of NetworkObjects.
        /// </summary>
        public List<NetworkBehaviour> SpawnablePrefabs = new List<NetworkBehaviour>();

        /// <summary>Sent in connect requests, so the server knows its own host client.</summary>
        internal readonly ulong Token = (ulong)System.Random.Shared.NextInt64();

        public NetworkManager()
        {
            ClientManager = new ClientManager(this);
            ServerManager = new ServerManager(this);
        }

        /// <summary>A Multipass on this GameObject if there is one, else the first transport.</summary>
        internal Transport Transport
        {
            get
            {
                Multipass multipass = GetComponent<Multipass>();
                return multipass != null ? multipass : GetComponent<Transport>();
            }
        }

        internal UnityTransport ClientTransport =>
            (Transport is Multipass multipass ? multipass.ClientTransport : Transport) as UnityTransport;

        private List<UnityTransport> UnityTransports()
        {
            Transport transport = Transport;
            IEnumerable<Transport> all = transport is Multipass multipass ? multipass.Transports : new[] { transport };
            return all.OfType<UnityTransport>().Where(t => t != null).ToList();
        }

        private void Update()
        {
            foreach (UnityTransport t in UnityTransports()) t.Poll();
        }

        private void OnDestroy()
        {
            foreach (UnityTransport t in UnityTransports())
            {
                t.StopConnection(false);
                t.StopConnection(true);
            }
        }

        // Message kinds inside a transport data packet.
        internal const byte MsgBroadcast = 1, MsgSpawn = 2;

        internal static void DestroyObject(NetworkBehaviour nb)
        {
            // The host's player may already be gone through the other side; destroying is checked.
            if (nb != null) UnityEngine.Object.Destroy(nb.gameObject);
        }
    }

    /// <summary>Broadcast handlers keyed by the type's full name, which the packet carries.</summary>
    internal sealed class Broadcasts
    {
        private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();
        private readonly Dictionary<string, Action<NetworkConnection, Reader, Channel>> _dispatch =
            new Dictionary<string, Action<NetworkConnection, Reader, Channel>>();

        // call invokes the handlers (one multicast delegate, each handler once) with the message read once.
        internal void Add<T>(Delegate handler, Action<Delegate, NetworkConnection, T, Channel> call)
        {
            string key = typeof(T).FullName;
            _handlers.TryGetValue(key, out Delegate existing);
            Delegate all = Delegate.Combine(Delegate.Remove(existing, handler), handler);
            _handlers[key] = all;
            _dispatch[key] = (conn, reader, channel) => call(all, conn, GenericReader<T>.Read(reader), channel);
        }

        internal static byte[] Write<T>(T message, Channel channel)
        {
            Action<Writer, T> write = GenericWriter<T>.Write
                ?? throw new InvalidOperationException("No GenericWriter registered for " + typeof(T).FullName + ".");
            var w = new Writer();
            w.WriteUInt8Unpacked(NetworkManager.MsgBroadcast);
            w.WriteUInt8Unpacked((byte)channel);
            w.WriteString(typeof(T).FullName);
            write(w, message);
            return w.ToArray();
        }

        // Called after the message kind is read. A type nobody registered for is ignored.
        internal void Receive(NetworkConnection conn, Reader reader)
        {
            var channel = (Channel)reader.ReadUInt8Unpacked();
            if (_dispatch.TryGetValue(reader.ReadStringAllocated() ?? "", out var dispatch)) dispatch(conn, reader, channel);
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        private readonly NetworkManager _manager;
        private readonly Broadcasts _broadcasts = new Broadcasts();
        private readonly List<NetworkBehaviour> _objects = new List<NetworkBehaviour>();

        internal ClientManager(NetworkManager manager) { _manager = manager; }

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        public bool Started => _manager.ClientTransport?.GetConnectionState(false) == LocalConnectionState.Started;

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, FishNet.Broadcast.IBroadcast
        {
            _broadcasts.Add<T>(handler, (all, conn, message, channel) => ((Action<T, Channel>)all)(message, channel));
        }

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, FishNet.Broadcast.IBroadcast
        {
            _manager.ClientTransport?.SendToServer(Broadcasts.Write(message, channel));
        }

        internal void SetState(LocalConnectionState state)
        {
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs { ConnectionState = state });
            if (state != LocalConnectionState.Stopped) return;
            // Whatever this client got goes with it.
            NetworkBehaviour[] gone = _objects.ToArray();
            _objects.Clear();
            foreach (NetworkBehaviour nb in gone) NetworkManager.DestroyObject(nb);
        }

        internal void Receive(Reader reader)
        {
            byte kind = reader.ReadUInt8Unpacked();
            if (kind == NetworkManager.MsgBroadcast)
            {
                _broadcasts.Receive(null, reader);
            }
            else if (kind == NetworkManager.MsgSpawn)
            {
                // The server sends the index of the prefab to copy; this side sets the rest.
                int index = reader.ReadInt32();
                List<NetworkBehaviour> prefabs = _manager.SpawnablePrefabs;
                if (index < 0 || index >= prefabs.Count || prefabs[index] == null) return;
                NetworkBehaviour copy = UnityEngine.Object.Instantiate(prefabs[index]);
                copy.NetworkManager = _manager;
                Got(copy);
            }
        }

        /// <summary>This client now has an object it owns, kept until the client stops.</summary>
        internal void Got(NetworkBehaviour nb)
        {
            nb.IsOwner = true;
            _objects.Add(nb);
            nb.OnStartClient();
        }
    }
}

namespace FishNet.Managing.Server
{
    public enum KickReason : short { Unset = 0, ExploitAttempt = 1, ExploitExcessiveData = 2, MalformedData = 3, UnusualActivity = 4 }

    public class ServerManager
    {
        private readonly NetworkManager _manager;
        private readonly Broadcasts _broadcasts = new Broadcasts();
        private readonly List<NetworkBehaviour> _objects = new List<NetworkBehaviour>();
        private int _nextClientId;

        internal ServerManager(NetworkManager manager) { _manager = manager; }

        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;
        public Dictionary<int, NetworkConnection> Clients = new Dictionary<int, NetworkConnection>();

        public bool Started => _manager.Transport?.GetConnectionState(true) == LocalConnectionState.Started;

        // There is no authentication here, so requireAuthentication changes nothing.
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, FishNet.Broadcast.IBroadcast
        {
            _broadcasts.Add<T>(handler, (all, conn, message, channel) => ((Action<NetworkConnection, T, Channel>)all)(conn, message, channel));
        }

        /// <summary>
        /// requireAuthenticated is ignored: any active connection gets the message, while FishNet
        /// skips unauthenticated clients when it is true.
        /// </summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, FishNet.Broadcast.IBroadcast
        {
            if (connection != null && connection.IsActive) connection.Transport.SendToClient(connection, Broadcasts.Write(message, channel));
        }

        internal int TakeClientId() => _nextClientId++;

        internal void AddConnection(NetworkConnection conn)
        {
            Clients[conn.ClientId] = conn;
            Raise(conn, RemoteConnectionState.Started);
        }

        /// <summary>After the handlers ran, the connection's objects go.</summary>
        internal void RemoveConnection(NetworkConnection conn)
        {
            Clients.Remove(conn.ClientId);
            conn.IsActive = false;
            Raise(conn, RemoteConnectionState.Stopped);
            List<NetworkBehaviour> gone = _objects.FindAll(o => o.Owner == conn);
            _objects.RemoveAll(o => o.Owner == conn);
            foreach (NetworkBehaviour nb in gone) NetworkManager.DestroyObject(nb);
        }

        private void Raise(NetworkConnection conn, RemoteConnectionState state)
        {
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs { ConnectionState = state, ConnectionId = conn.ClientId });
        }

        /// <summary>A server transport stopped; once none runs, its objects go and ids start again at 0.</summary>
        internal void ServerStopped()
        {
            if (Started) return;
            NetworkBehaviour[] gone = _objects.ToArray();
            _objects.Clear();
            foreach (NetworkBehaviour nb in gone) NetworkManager.DestroyObject(nb);
            _nextClientId = 0;
        }

        internal void Receive(NetworkConnection conn, Reader reader)
        {
            if (reader.ReadUInt8Unpacked() == NetworkManager.MsgBroadcast) _broadcasts.Receive(conn, reader);
        }

        internal void Spawn(NetworkBehaviour nb, NetworkConnection owner)
        {
            nb.NetworkManager = _manager;
            nb.Owner = owner;
            _objects.Add(nb);
            if (owner == null || !owner.IsActive) return;
            if (owner.IsLocalClient)
            {
                // The host's own client shares this very object.
                _manager.ClientManager.Got(nb);
                return;
            }
            // A joiner builds its copy from the prefab of the same type, found by index.
            int index = _manager.SpawnablePrefabs.FindIndex(p => p != null && p.GetType() == nb.GetType());
            if (index < 0)
            {
                Console.WriteLine("[FishNet] " + nb.GetType().Name + " is not a spawnable prefab; its owner does not get it.");
                return;
            }
            var w = new Writer();
            w.WriteUInt8Unpacked(NetworkManager.MsgSpawn);
            w.WriteInt32(index);
            owner.Transport.SendToClient(owner, w.ToArray());
        }
    }
}
