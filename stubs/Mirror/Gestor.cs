// Stand-in for Mirror's NetworkManager, transports and interest management: starts the in-process server and client and runs the manager's callbacks.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }

        public bool dontDestroyOnLoad = true;
        public HeadlessStartOptions headlessStartMode = HeadlessStartOptions.DoNothing;
        public int sendRate = 60;
        public string networkAddress = "localhost";
        public int maxConnections = 100;
        public bool disconnectInactiveConnections;
        public Transport transport;
        public GameObject playerPrefab;
        public bool autoCreatePlayer = true;
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        public virtual void Awake()
        {
            if (singleton != null && singleton != this && dontDestroyOnLoad)
            {
                Debug.LogWarning("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will be destroyed.");
                Destroy(gameObject);
                return;
            }
            singleton = this;
            if (dontDestroyOnLoad) { transform.SetParent(null); DontDestroyOnLoad(gameObject); }
            if (transport == null) transport = GetComponent<Transport>();
            Transport.active = transport;
        }

        public virtual void Start()
        {
            if (!Application.isBatchMode) return;
            if (headlessStartMode == HeadlessStartOptions.AutoStartServer) StartServer();
            else if (headlessStartMode == HeadlessStartOptions.AutoStartClient) StartClient();
        }

        /// <summary>The manager leaves with its scene: the in-process server and client it ran stop without further manager callbacks.</summary>
        public virtual void OnDestroy()
        {
            if (!ReferenceEquals(singleton, this)) return;
            if (NetworkServer.active) Red.CerrarServidor(false);
            else Red.CerrarCliente(false);
        }

        public void StartServer()
        {
            if (NetworkServer.active) { Debug.LogWarning("Server already started."); return; }
            singleton = this;
            Red.Asegurar();
            if (Application.isBatchMode) ConfigureHeadlessFrameRate();
            NetworkServer.disconnectInactiveConnections = disconnectInactiveConnections;
            NetworkServer.active = true;
            Red.Seguro(OnStartServer, "OnStartServer");
            Red.SpawnObjects();
        }

        /// <summary>Connects to the server in this process (starting it first when none runs) if networkAddress names this machine; the outcome comes before the next frame.</summary>
        public void StartClient()
        {
            if (NetworkClient.active) { Debug.LogWarning("Client already started."); return; }
            singleton = this;
            Red.Asegurar();
            if (!NetworkServer.active && Red.EsEstaMaquina(networkAddress)) StartServer();
            NetworkClient.active = true;
            Red.direccionPendiente = networkAddress;
            Red.Seguro(OnStartClient, "OnStartClient");
        }

        public void StartHost()
        {
            if (!NetworkServer.active) StartServer();
            StartClient();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) { Debug.LogWarning("Server already stopped."); return; }
            Red.Seguro(OnStopServer, "OnStopServer");
            Red.CerrarServidor(true);
        }
        public void StopClient() { if (NetworkClient.active) NetworkClient.Disconnect(); }
        public void StopHost() { StopClient(); if (NetworkServer.active) StopServer(); }

        public virtual void ConfigureHeadlessFrameRate() { Application.targetFrameRate = sendRate; }
        /// <summary>
        /// Always null in this stub, so players appear at the prefab's own pose; Mirror returns a
        /// registered NetworkStartPosition, picked by its spawn method, when any exists.
        /// </summary>
        public Transform GetStartPosition() => null;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);
        public virtual void OnServerReady(NetworkConnectionToClient conn) => NetworkServer.SetClientReady(conn);
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            Transform start = GetStartPosition();
            GameObject player = start != null ? Instantiate(playerPrefab, start.position, start.rotation) : Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }
        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready) NetworkClient.Ready();
            if (autoCreatePlayer) NetworkClient.AddPlayer();
        }
        public virtual void OnClientDisconnect() { }
        public virtual void OnClientError(TransportError error, string reason) { }
    }

    /// <summary>
    /// No abstract members here: Mirror's transports implement connecting, sending and receiving,
    /// while this type only offers the static active field.
    /// </summary>
    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;
    }

    public interface PortTransport
    {
        ushort Port { get; set; }
    }

    /// <summary>No socket is opened: the client and server meet in this process; the port is data.</summary>
    public class TelepathyTransport : Transport, PortTransport
    {
        public ushort port = 7777;
        public ushort Port { get => port; set => port = value; }
    }

    /// <summary>The server's interest manager: registered while enabled; the server asks it who observes each spawned object.</summary>
    public abstract class InterestManagementBase : MonoBehaviour
    {
        protected virtual void OnEnable() { NetworkServer.aoi = this; }
        protected virtual void OnDisable() { if (ReferenceEquals(NetworkServer.aoi, this)) NetworkServer.aoi = null; }
        public abstract bool OnCheckObserver(NetworkIdentity identity, NetworkConnectionToClient newObserver);
        public virtual void OnSpawned(NetworkIdentity identity) { }
        public virtual void OnDestroyed(NetworkIdentity identity) { }
        // Host mode: what the host's own client does not observe stays in the scene, with its renderers off.
        public virtual void SetHostVisibility(NetworkIdentity identity, bool visible)
        {
            foreach (var r in identity.GetComponentsInChildren<Renderer>()) r.enabled = visible;
        }
    }

    public abstract class InterestManagement : InterestManagementBase
    {
        public abstract void OnRebuildObservers(NetworkIdentity identity, HashSet<NetworkConnectionToClient> newObservers);
    }
}
