using FishNet.Broadcast;

namespace HowToFishDirect
{
    /// <summary>Joiner to host, once its client starts: who it is and what it runs.</summary>
    public struct ClientHelloBroadcast : IBroadcast
    {
        public int Protocol;
        public ulong SteamId;
        public string InstallId;
        public string GameVersion;
        public string ModVersion;
    }

    /// <summary>Host to joiner, once the hello is accepted: the world seed and host versions.</summary>
    public struct SessionInfoBroadcast : IBroadcast
    {
        public int Seed;
        public string HostGameVersion;
        public string HostModVersion;
    }

    /// <summary>Host to joiner before a kick: why the hello was refused.</summary>
    public struct SessionRejectBroadcast : IBroadcast
    {
        public byte ReasonCode;
        public string HostVersion;
        public string ClientVersion;
        public string Reason;
    }
}
