// Stand-in for Mirror's NetworkIdentity, NetworkBehaviour and NetworkTransform: one shared object serves server and client (host mode).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public bool isServer => esServidor;
        public bool isClient => esCliente;
        public bool isLocalPlayer => ReferenceEquals(NetworkClient.localPlayer, this);
        public bool isOwned { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        public readonly Dictionary<int, NetworkConnectionToClient> observers = new Dictionary<int, NetworkConnectionToClient>();

        internal bool esCliente, deEscena, ocultoAlHost;
        internal bool esServidor => netId != 0 && NetworkServer.spawned.TryGetValue(netId, out var x) && ReferenceEquals(x, this);
        internal NetworkBehaviour[] comportamientos = new NetworkBehaviour[0];

        internal void Juntar() =>
            comportamientos = GetComponentsInChildren<NetworkBehaviour>(true).Where(b => ReferenceEquals(b.netIdentity, this)).ToArray();
        internal void Llamar(Action<NetworkBehaviour> f, string que)
        {
            foreach (var b in comportamientos)
            {
                if (!b) continue;
                try { f(b); }
                catch (Exception e) { Debug.LogException(new Exception(que + " en " + b.GetType().Name + " (" + name + "): " + e.Message, e)); }
            }
        }

        // Instantiate copies every field, so a copy of a spawned object starts clean here.
        void Awake() { if (!esServidor) Reiniciar(); }
        internal void Reiniciar() { netId = 0; esCliente = deEscena = isOwned = ocultoAlHost = false; connectionToClient = null; }
        void OnDestroy() => Red.Desaparecer(this);
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public SyncDirection syncDirection = SyncDirection.ServerToClient;
        public float syncInterval = 0.1f;

        NetworkIdentity identidad;
        internal object[] vistos;
        public NetworkIdentity netIdentity => identidad ? identidad : (identidad = GetComponentInParent<NetworkIdentity>(true));
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isOwned => netIdentity != null && netIdentity.isOwned;
        public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStopLocalPlayer() { }
        public virtual void OnStartAuthority() { }
    }

    /// <summary>In one process the transform is shared, so nothing is interpolated: settings are data, ServerTeleport moves.</summary>
    public abstract class NetworkTransformBase : NetworkBehaviour
    {
        public CoordinateSpace coordinateSpace = CoordinateSpace.Local;
        public bool interpolatePosition = true;
        public bool interpolateRotation = true;
        public float bufferResetMultiplier = 3f;

        public virtual void ResetState() { }
        /// <summary>
        /// Only the shared transform moves; Mirror's server teleport also sends the teleport to
        /// clients so their interpolation restarts.
        /// </summary>
        public void ServerTeleport(Vector3 destination, Quaternion rotation)
        {
            ResetState();
            transform.position = destination;
            transform.rotation = rotation;
        }
    }

    public class NetworkTransformUnreliable : NetworkTransformBase { }
}
