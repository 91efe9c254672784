// Stand-in for FishNet's transports: UnityTransport over real IPv4 UDP sockets, polled by the
// NetworkManager each frame, and Multipass, which only picks among its transports. Not FishNet.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using UnityEngine;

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
        // Every datagram starts with one of these.
        private const byte Connect = 1, Accept = 2, Refuse = 3, Disconnect = 4, Data = 5;

        // Unity Transport's defaults: a connect request a second, 60 of them, then give up.
        private const float ConnectInterval = 1f;
        private const int MaxConnectAttempts = 60;

        private string _address = "127.0.0.1";
        private ushort _port = 7770;
        private string _listenAddress = "0.0.0.0";
        private int _maxClients = 16;

        private UdpClient _server;
        private LocalConnectionState _serverState;
        private readonly Dictionary<IPEndPoint, NetworkConnection> _peers = new Dictionary<IPEndPoint, NetworkConnection>();

        private UdpClient _client;
        private LocalConnectionState _clientState;
        private IPEndPoint _serverEndPoint;
        private int _connectAttempts;
        private float _nextConnectTime;

        // Looked up each time: the manager gets the events and data, and may be added after us.
        private NetworkManager Manager => GetComponent<NetworkManager>();

        public void SetConnectionData(string address, ushort port, string listenAddress)
        {
            _address = address;
            _port = port;
            _listenAddress = listenAddress;
        }

        // Counts every connection, the host's own client included.
        public void SetMaximumClients(int value) { _maxClients = value; }

        public bool StartConnection(bool server) => server ? StartServer() : StartClient();

        public bool StopConnection(bool server) => server ? StopServer() : StopClient(true);

        public override LocalConnectionState GetConnectionState(bool server) => server ? _serverState : _clientState;

        // Frees the ports even if the manager was not destroyed first.
        private void OnDestroy()
        {
            StopClient(true);
            StopServer();
        }

        private bool StartServer()
        {
            if (_serverState != LocalConnectionState.Stopped) return false;
            try
            {
                _server = new UdpClient(new IPEndPoint(IPAddress.Parse(_listenAddress), _port));
            }
            catch (Exception e) when (e is SocketException || e is FormatException || e is ArgumentException)
            {
                // Most often the port is taken.
                Console.WriteLine("[FishNet] server could not listen on " + _listenAddress + ":" + _port + ": " + e.Message);
                return false;
            }
            _serverState = LocalConnectionState.Started;
            return true;
        }

        private bool StopServer()
        {
            if (_serverState != LocalConnectionState.Started) return false;
            _serverState = LocalConnectionState.Stopping;
            foreach (NetworkConnection conn in _peers.Values.ToList()) Drop(conn, true);
            _server.Close();
            _server = null;
            _serverState = LocalConnectionState.Stopped;
            Manager?.ServerManager.ServerStopped();
            return true;
        }

        private bool StartClient()
        {
            IPAddress address = Resolve(_address);
            if (_clientState != LocalConnectionState.Stopped || address == null) return false;
            _client = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            _serverEndPoint = new IPEndPoint(address, _port);
            _connectAttempts = 0;
            SetClientState(LocalConnectionState.Starting);
            SendConnect();
            return true;
        }

        private bool StopClient(bool tellServer)
        {
            if (_clientState != LocalConnectionState.Starting && _clientState != LocalConnectionState.Started) return false;
            if (tellServer) Send(_client, _serverEndPoint, Disconnect, null);
            SetClientState(LocalConnectionState.Stopping);
            _client.Close();
            _client = null;
            SetClientState(LocalConnectionState.Stopped);
            return true;
        }

        private void SetClientState(LocalConnectionState state)
        {
            _clientState = state;
            Manager?.ClientManager.SetState(state);
        }

        // An IPv4 literal, or the first IPv4 address a DNS name resolves to; else null.
        private static IPAddress Resolve(string address)
        {
            try
            {
                if (IPAddress.TryParse(address, out IPAddress ip)) return ip.AddressFamily == AddressFamily.InterNetwork ? ip : null;
                if (string.IsNullOrWhiteSpace(address)) return null;
                return Dns.GetHostAddresses(address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception e) when (e is SocketException || e is ArgumentException)
            {
                return null;
            }
        }

        // The manager's token lets the server tell its own host client from joiners.
        private void SendConnect()
        {
            var w = new Writer();
            w.WriteUInt64(Manager != null ? Manager.Token : 0);
            Send(_client, _serverEndPoint, Connect, w.ToArray());
            _connectAttempts++;
            _nextConnectTime = Time.unscaledTime + ConnectInterval;
        }

        /// <summary>Handles every datagram waiting on both sockets, then retries or gives up connecting.</summary>
        internal void Poll()
        {
            Drain(() => _server, HandleServer);
            Drain(() => _client, (data, from) => HandleClient(data));
            if (_clientState == LocalConnectionState.Starting && Time.unscaledTime >= _nextConnectTime)
            {
                if (_connectAttempts >= MaxConnectAttempts) StopClient(false);
                else SendConnect();
            }
        }

        // A handler may stop or restart the socket, so it is read again each time.
        private static void Drain(Func<UdpClient> socket, Action<byte[], IPEndPoint> handle)
        {
            while (socket() != null && socket().Available > 0)
            {
                try
                {
                    IPEndPoint from = null;
                    byte[] data = socket().Receive(ref from);
                    if (data.Length > 0) handle(data, from);
                }
                catch (SocketException)
                {
                    // Windows reports an earlier send to a closed port here; nothing was read.
                }
                catch (Exception e)
                {
                    // A bad packet or a throwing handler costs that packet only.
                    Console.WriteLine("[FishNet] packet dropped: " + e);
                }
            }
        }

        private void HandleServer(byte[] data, IPEndPoint from)
        {
            _peers.TryGetValue(from, out NetworkConnection conn);
            NetworkManager manager = Manager;
            if (data[0] == Connect && conn != null)
            {
                // A retry whose accept was lost or late: accept again, same id.
                SendAccept(conn);
            }
            else if (data[0] == Connect)
            {
                if (manager == null || _peers.Count >= _maxClients)
                {
                    Send(_server, from, Refuse, null);
                    return;
                }
                conn = new NetworkConnection
                {
                    ClientId = manager.ServerManager.TakeClientId(),
                    IsActive = true,
                    IsLocalClient = new Reader(data, 1).ReadUInt64() == manager.Token,
                    Transport = this,
                    EndPoint = from
                };
                _peers[from] = conn;
                SendAccept(conn);
                // Announced after the accept went out, so what the handlers send arrives after it.
                manager.ServerManager.AddConnection(conn);
            }
            else if (conn != null && data[0] == Disconnect)
            {
                Drop(conn, false);
            }
            else if (conn != null && data[0] == Data)
            {
                manager?.ServerManager.Receive(conn, new Reader(data, 1));
            }
        }

        private void SendAccept(NetworkConnection conn)
        {
            var w = new Writer();
            w.WriteInt32(conn.ClientId);
            Send(_server, conn.EndPoint, Accept, w.ToArray());
        }

        private void HandleClient(byte[] data)
        {
            if (data[0] == Accept && _clientState == LocalConnectionState.Starting)
                SetClientState(LocalConnectionState.Started);
            else if (data[0] == Disconnect || (data[0] == Refuse && _clientState == LocalConnectionState.Starting))
                StopClient(false);
            else if (data[0] == Data && _clientState == LocalConnectionState.Started)
                Manager?.ClientManager.Receive(new Reader(data, 1));
        }

        /// <summary>Ends a connection on the server; tellClient sends it the disconnect (kick) message.</summary>
        internal void Drop(NetworkConnection conn, bool tellClient)
        {
            if (!_peers.Remove(conn.EndPoint)) return;
            if (tellClient) Send(_server, conn.EndPoint, Disconnect, null);
            Manager?.ServerManager.RemoveConnection(conn);
        }

        internal void SendToServer(byte[] payload)
        {
            if (_clientState == LocalConnectionState.Started) Send(_client, _serverEndPoint, Data, payload);
        }

        internal void SendToClient(NetworkConnection conn, byte[] payload)
        {
            if (_peers.ContainsKey(conn.EndPoint)) Send(_server, conn.EndPoint, Data, payload);
        }

        private static void Send(UdpClient socket, IPEndPoint to, byte kind, byte[] payload)
        {
            var packet = new byte[1 + (payload?.Length ?? 0)];
            packet[0] = kind;
            payload?.CopyTo(packet, 1);
            try
            {
                socket?.Send(packet, packet.Length, to);
            }
            catch (SocketException)
            {
                // UDP promises nothing anyway; a lost connect request is sent again.
            }
        }
    }
}

namespace FishNet.Transporting.Multipass
{
    public class Multipass : Transport
    {
        public List<Transport> Transports = new List<Transport>();
        private Transport _clientTransport;

        public T GetTransport<T>() where T : Transport => Transports.OfType<T>().FirstOrDefault();

        public void SetClientTransport<T>() where T : Transport { _clientTransport = GetTransport<T>(); }

        /// <summary>The transport the client side uses: the one set, else the first.</summary>
        internal Transport ClientTransport => _clientTransport != null ? _clientTransport : Transports.FirstOrDefault();

        // The client's state is its transport's; the server is Started when any of them is.
        public override LocalConnectionState GetConnectionState(bool server)
        {
            if (server) return Transports.Any(t => t != null && t.GetConnectionState(true) == LocalConnectionState.Started)
                ? LocalConnectionState.Started : LocalConnectionState.Stopped;
            return ClientTransport != null ? ClientTransport.GetConnectionState(false) : LocalConnectionState.Stopped;
        }
    }
}
