// Stand-in for FishNet, the game's networking library: the small part the game and the plug-in use,
// working over real UDP in one process or between machines. Not FishNet; see Transports.cs,
// Managing.cs and Serializing.cs for the rest.
using System;
using System.Net;
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Transporting.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Connection
{
    /// <summary>The server's view of one connected client.</summary>
    public class NetworkConnection
    {
        public int ClientId { get; internal set; }
        public bool IsActive { get; internal set; }
        public bool IsLocalClient { get; internal set; }

        internal UnityTransport Transport;
        internal IPEndPoint EndPoint;

        // The client is told, so it stops; the server drops the connection at once.
        public void Kick(KickReason kickReason, LoggingType loggingType = LoggingType.Common, string log = "")
        {
            if (!IsActive) return;
            if (loggingType != LoggingType.Off && !string.IsNullOrEmpty(log))
                Console.WriteLine("[FishNet] kicked client " + ClientId + " (" + kickReason + "): " + log);
            Transport.Drop(this, true);
        }
    }
}

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkManager _networkManager;

        /// <summary>The manager this object belongs to; before one is set, the scene's first.</summary>
        public NetworkManager NetworkManager
        {
            get => _networkManager != null ? _networkManager : FindObjectOfType<NetworkManager>();
            internal set => _networkManager = value;
        }

        public FishNet.Connection.NetworkConnection Owner { get; internal set; }
        public bool IsOwner { get; internal set; }
        public bool IsServerInitialized => NetworkManager != null && NetworkManager.ServerManager.Started;
        public bool IsClientInitialized => NetworkManager != null && NetworkManager.ClientManager.Started;

        /// <summary>Server only: go's NetworkBehaviour is spawned, and its owner's client gets it.</summary>
        public void Spawn(GameObject go, FishNet.Connection.NetworkConnection ownerConnection = null, Scene scene = default(Scene))
        {
            NetworkManager manager = NetworkManager;
            NetworkBehaviour nb = go != null ? go.GetComponent<NetworkBehaviour>() : null;
            if (manager == null || !manager.ServerManager.Started || nb == null)
            {
                Console.WriteLine("[FishNet] Spawn needs a started server and an object with a NetworkBehaviour.");
                return;
            }
            manager.ServerManager.Spawn(nb, ownerConnection);
        }

        public virtual void OnStartClient() { }
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => UnityEngine.Object.FindObjectOfType<NetworkManager>();
    }
}
