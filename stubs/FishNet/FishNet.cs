// Stand-in for FishNet, the game's networking library: SKELETON, to be filled in with real UDP.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }
    public enum LocalConnectionState : byte { Stopped = 0, Starting = 1, Started = 2, Stopping = 3 }
    public enum RemoteConnectionState : byte { Stopped = 0, Started = 2 }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
    }

    public abstract class Transport : MonoBehaviour
    {
        public abstract LocalConnectionState GetConnectionState(bool server);
    }
}

namespace FishNet.Transporting.UTP
{
    public class UnityTransport : Transport
    {
        public void SetConnectionData(string address, ushort port, string listenAddress) { }
        public void SetMaximumClients(int value) { }
        public bool StartConnection(bool server) => false;
        public bool StopConnection(bool server) => false;
        public override LocalConnectionState GetConnectionState(bool server) => LocalConnectionState.Stopped;
    }
}

namespace FishNet.Transporting.Multipass
{
    public class Multipass : Transport
    {
        public List<Transport> Transports = new List<Transport>();
        public T GetTransport<T>() where T : Transport => null;
        public void SetClientTransport<T>() where T : Transport { }
        public override LocalConnectionState GetConnectionState(bool server) => LocalConnectionState.Stopped;
    }
}

namespace FishNet.Managing.Logging
{
    public enum LoggingType : byte { Off = 0, Error = 1, Warning = 2, Common = 3 }
}

namespace FishNet.Managing.Server
{
    public enum KickReason : short { Unset = 0, ExploitAttempt = 1, ExploitExcessiveData = 2, MalformedData = 3, UnusualActivity = 4 }

    public class ServerManager
    {
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;
        public Dictionary<int, NetworkConnection> Clients = new Dictionary<int, NetworkConnection>();
        public bool Started => false;
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, FishNet.Broadcast.IBroadcast { }
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, FishNet.Broadcast.IBroadcast { }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public bool Started => false;
        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, FishNet.Broadcast.IBroadcast { }
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, FishNet.Broadcast.IBroadcast { }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public ClientManager ClientManager { get; } = new ClientManager();
        public ServerManager ServerManager { get; } = new ServerManager();
        public List<FishNet.Object.NetworkBehaviour> SpawnablePrefabs = new List<FishNet.Object.NetworkBehaviour>();
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public int ClientId { get; internal set; }
        public bool IsActive { get; internal set; }
        public bool IsLocalClient { get; internal set; }
        public void Kick(KickReason kickReason, LoggingType loggingType = LoggingType.Common, string log = "") { }
    }
}

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; internal set; }
        public NetworkConnection Owner { get; internal set; }
        public bool IsOwner { get; internal set; }
        public bool IsServerInitialized => false;
        public bool IsClientInitialized => false;
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, Scene scene = default(Scene)) { }
        public virtual void OnStartClient() { }
    }
}

namespace FishNet.Serializing
{
    public class Writer
    {
        public void WriteInt32(int value) { }
        public void WriteUInt64(ulong value) { }
        public void WriteString(string value) { }
        public void WriteUInt8Unpacked(byte value) { }
        public void WriteBoolean(bool value) { }
        public void WriteSingle(float value) { }
    }

    public class Reader
    {
        public int Remaining => 0;
        public int ReadInt32() => 0;
        public ulong ReadUInt64() => 0;
        public string ReadStringAllocated() => "";
        public byte ReadUInt8Unpacked() => 0;
        public bool ReadBoolean() => false;
        public float ReadSingle() => 0;
        public void Skip(int value) { }
    }

    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; }
        public static void SetWrite(Action<Writer, T> write) { Write = write; }
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; }
        public static void SetRead(Func<Reader, T> read) { Read = read; }
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => UnityEngine.Object.FindObjectOfType<NetworkManager>();
    }
}
