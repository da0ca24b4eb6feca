// Stand-in for Mirror's connections: each in-process client has a server-side NetworkConnectionToClient; messages are queued and run before the next frame.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isReady { get; internal set; }
        public NetworkIdentity identity { get; internal set; }
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();
        internal NetworkConnection(int id) { connectionId = id; }
        public abstract void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage;
        public abstract void Disconnect();
        public override string ToString() => "connection(" + connectionId + ")";
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        /// <summary>
        /// Both are fixed here, where Mirror asks the transport for the address and measures the
        /// round-trip time.
        /// </summary>
        public string address => "localhost";
        public double rtt => 0;
        /// <summary>Messages sent to a client that has no code in this process (a second connection from NetworkClient.ConectarOtro).</summary>
        public readonly List<NetworkMessage> Recibidos = new List<NetworkMessage>();
        internal NetworkConnectionToClient(int id) : base(id) { }

        /// <summary>
        /// channelId is ignored, so unreliable messages arrive in order like reliable ones, unlike
        /// Mirror.
        /// </summary>
        public override void Send<T>(T message, int channelId = Channels.Reliable)
        {
            if (!NetworkServer.connections.ContainsKey(connectionId) || NetworkServer.connections[connectionId] != this) return;
            if (this == NetworkServer.localConnection) Red.AlCliente(() => NetworkClient.Recibir(message));
            else Recibidos.Add(message);
        }
        public override void Disconnect() => Red.DesconectarServidor(this);
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        internal readonly NetworkConnectionToClient servidor;
        internal NetworkConnectionToServer(NetworkConnectionToClient servidor) : base(0) { this.servidor = servidor; }
        public override void Send<T>(T message, int channelId = Channels.Reliable) =>
            Red.AlServidor(() => { if (NetworkServer.connections.ContainsValue(servidor)) NetworkServer.Recibir(servidor, message); });
        public override void Disconnect() => NetworkClient.Disconnect();
    }
}
