// Stand-in for Mirror's NetworkServer and NetworkClient: server and client run in this process (host mode); spawning, observers, messages, ready, add-player and disconnects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static bool activeHost => localConnection != null;
        public static NetworkConnectionToClient localConnection { get; internal set; }
        public static bool disconnectInactiveConnections;
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static Action<NetworkConnectionToClient> OnConnectedEvent;
        internal static InterestManagementBase aoi;
        internal static readonly Dictionary<Type, Action<NetworkConnectionToClient, object>> manejadores = new Dictionary<Type, Action<NetworkConnectionToClient, object>>();
        static uint ultimoNetId;

        /// <summary>
        /// requireAuthentication is ignored here, so every connection's messages reach the handler,
        /// whereas Mirror drops messages from unauthenticated connections when it is true.
        /// </summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            if (manejadores.ContainsKey(typeof(T)))
                Debug.LogWarning($"NetworkServer.RegisterHandler replacing handler for {typeof(T).FullName}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            ReplaceHandler(handler, requireAuthentication);
        }
        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            manejadores[typeof(T)] = (c, m) => handler(c, (T)m);
        internal static void Recibir(NetworkConnectionToClient conn, object msg)
        {
            if (manejadores.TryGetValue(msg.GetType(), out var h)) Red.Seguro(() => h(conn, msg), "server handler " + msg.GetType().Name);
            else Debug.LogWarning($"Unknown message id: {msg.GetType().Name} for connection: {conn}. This can happen if no handler was registered for this message.");
        }

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable, bool sendToReadyOnly = false) where T : struct, NetworkMessage
        {
            if (!active) { Debug.LogWarning("Can not send using NetworkServer.SendToAll<T>(T msg) because NetworkServer is not active"); return; }
            foreach (var c in connections.Values.ToArray()) if (!sendToReadyOnly || c.isReady) c.Send(message, channelId);
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (!active) { Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server."); return; }
            if (obj == null) { Debug.LogError("SpawnObject: object is null"); return; }
            var id = obj.GetComponent<NetworkIdentity>();
            if (id == null) { Debug.LogError($"SpawnObject {obj} has no NetworkIdentity. Please add a NetworkIdentity to {obj}"); return; }
            if (id.esServidor) { Debug.LogWarning($"{id} with netId={id.netId} was already spawned."); return; }
            Red.Asegurar();
            id.Reiniciar();
            id.netId = ++ultimoNetId;
            spawned[id.netId] = id;
            if (ownerConnection != null) { id.connectionToClient = ownerConnection; ownerConnection.owned.Add(id); }
            id.Juntar();
            foreach (var b in id.comportamientos) Red.Mirar(b, false);
            id.Llamar(b => b.OnStartServer(), "OnStartServer");
            if (aoi) Red.Seguro(() => aoi.OnSpawned(id), "OnSpawned");
            RebuildObservers(id, true);
        }

        public static void Destroy(GameObject obj)
        {
            if (!active) { Debug.LogWarning("NetworkServer.Destroy() called without an active server. Servers can only destroy while active, clients can only ask the server to destroy (for example, with a [Command]), after which the server may decide to destroy the object and broadcast the change to all clients."); return; }
            if (obj == null) { Debug.Log("NetworkServer.Destroy(): object is null"); return; }
            var id = obj.GetComponent<NetworkIdentity>();
            if (id == null) { Debug.LogWarning($"NetworkServer.Destroy() called on {obj.name} which doesn't have a NetworkIdentity component."); return; }
            Red.Desaparecer(id);
            UnityEngine.Object.Destroy(obj);
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            var id = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (id == null) { Debug.LogWarning($"AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}"); return false; }
            if (conn.identity != null) { Debug.Log("AddPlayer: player object already exists"); return false; }
            conn.identity = id;
            id.connectionToClient = conn;
            conn.owned.Add(id);
            if (conn == localConnection) { NetworkClient.localPlayer = id; NetworkClient.connection.identity = id; }
            SetClientReady(conn);
            if (!id.esServidor) Spawn(player, conn);
            else RebuildObservers(id, false);
            return true;
        }

        public static void RemovePlayerForConnection(NetworkConnectionToClient conn, RemovePlayerOptions options = RemovePlayerOptions.KeepActive)
        {
            var id = conn?.identity;
            if (id == null) return;
            conn.identity = null;
            conn.owned.Remove(id);
            if (options == RemovePlayerOptions.Destroy) { Destroy(id.gameObject); return; }
            id.connectionToClient = null;
            if (options == RemovePlayerOptions.Unspawn) { Red.Desaparecer(id); id.gameObject.SetActive(false); return; }
            if (conn == localConnection)
                Red.AlCliente(() => { id.isOwned = false; if (id.isLocalPlayer) { id.Llamar(b => b.OnStopLocalPlayer(), "OnStopLocalPlayer"); NetworkClient.localPlayer = null; } });
        }

        public static void DisconnectAll() { foreach (var c in connections.Values.ToArray()) c.Disconnect(); }

        public static void RebuildObservers(NetworkIdentity identity, bool initialize)
        {
            if (identity == null || !identity.esServidor) return;
            var nuevos = new HashSet<NetworkConnectionToClient>();
            if (aoi is InterestManagement im) Red.Seguro(() => im.OnRebuildObservers(identity, nuevos), "OnRebuildObservers");
            else if (aoi) { foreach (var c in connections.Values) if (Red.Seguro(() => aoi.OnCheckObserver(identity, c))) nuevos.Add(c); }
            else if (initialize) { foreach (var c in connections.Values) nuevos.Add(c); }
            else return;
            if (identity.connectionToClient != null) nuevos.Add(identity.connectionToClient);
            // Host mode, as Mirror: spawned unseen by the host's client, or no longer seen by it, it is hidden from it.
            var local = localConnection;
            if (aoi && local != null && !nuevos.Contains(local) && (initialize || identity.observers.ContainsKey(local.connectionId)))
            {
                identity.ocultoAlHost = true;
                Red.Seguro(() => aoi.SetHostVisibility(identity, false), "SetHostVisibility");
            }
            foreach (var c in nuevos)
                if (c != null && c.isReady && connections.ContainsValue(c) && !identity.observers.ContainsKey(c.connectionId)) Red.Mostrar(identity, c);
            foreach (var c in identity.observers.Values.ToArray()) if (!nuevos.Contains(c)) identity.observers.Remove(c.connectionId);
        }

        internal static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            if (conn.identity == null) return;
            foreach (var id in spawned.Values.ToArray())
                if (id && id.gameObject.activeSelf && !id.observers.ContainsKey(conn.connectionId) && (!aoi || Red.Seguro(() => aoi.OnCheckObserver(id, conn))))
                    Red.Mostrar(id, conn);
        }

        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (var id in conn.owned.ToArray()) if (id) Destroy(id.gameObject);
            conn.owned.Clear();
            if (conn.identity) Destroy(conn.identity.gameObject);
            conn.identity = null;
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
        public static bool isConnected { get; internal set; }
        public static bool ready { get; internal set; }
        public static NetworkConnection connection { get; internal set; }
        public static NetworkIdentity localPlayer { get; internal set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        static readonly Dictionary<Type, Action<object>> manejadores = new Dictionary<Type, Action<object>>();

        /// <summary>
        /// As on the server, requireAuthentication is ignored here, unlike Mirror.
        /// </summary>
        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            if (manejadores.ContainsKey(typeof(T)))
                Debug.LogWarning($"NetworkClient.RegisterHandler replacing handler for {typeof(T).FullName}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            ReplaceHandler(handler, requireAuthentication);
        }
        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            manejadores[typeof(T)] = m => handler((T)m);
        internal static void Recibir(object msg)
        {
            if (!isConnected) return;
            if (manejadores.TryGetValue(msg.GetType(), out var h)) Red.Seguro(() => h(msg), "client handler " + msg.GetType().Name);
            else Debug.LogWarning($"Unknown message id: {msg.GetType().Name}. This can happen if no handler was registered for this message.");
        }

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null || !isConnected) { Debug.LogError("NetworkClient Send when not connected to a server"); return; }
            connection.Send(message, channelId);
        }

        public static bool Ready()
        {
            if (ready) { Debug.LogError("NetworkClient is already ready. It shouldn't be called twice."); return false; }
            if (connection == null) { Debug.LogError("Ready() called with invalid connection object: conn=null"); return false; }
            ready = true;
            connection.isReady = true;
            var conn = ((NetworkConnectionToServer)connection).servidor;
            Red.AlServidor(() => { if (NetworkServer.connections.ContainsValue(conn)) Red.Gestor(m => m.OnServerReady(conn), "OnServerReady"); });
            return true;
        }

        public static bool AddPlayer()
        {
            if (!ready) { Debug.LogError("AddPlayer() requires a ready client"); return false; }
            if (connection.identity != null) { Debug.LogError("NetworkClient.AddPlayer: a PlayerController was already added. Did you call AddPlayer twice?"); return false; }
            var conn = ((NetworkConnectionToServer)connection).servidor;
            Red.AlServidor(() => { if (NetworkServer.connections.ContainsValue(conn)) Red.AgregarJugador(conn); });
            return true;
        }

        public static void Disconnect()
        {
            if (!active || Red.cerrando) return;
            if (isConnected && NetworkServer.localConnection != null) Red.DesconectarServidor(NetworkServer.localConnection);
            else Red.CerrarCliente();
        }

        /// <summary>Joins one more client in this process (a second player): its connection runs the server's connect, ready and add-player path now; what is sent to it lands in its Recibidos list.</summary>
        public static NetworkConnectionToClient ConectarOtro()
        {
            if (!NetworkServer.active) { Debug.LogError("ConectarOtro: the server is not active"); return null; }
            var conn = new NetworkConnectionToClient(Red.siguienteConexion++);
            NetworkServer.connections[conn.connectionId] = conn;
            Red.ServidorConectado(conn);
            Red.Gestor(m => m.OnServerReady(conn), "OnServerReady");
            if (NetworkManager.singleton != null && NetworkManager.singleton.autoCreatePlayer) Red.AgregarJugador(conn);
            return conn;
        }
    }

    /// <summary>The in-process transport and the frame work: connect, message queues, SyncVar hooks.</summary>
    static class Red
    {
        static bool suscrito;
        internal static bool cerrando;
        internal static string direccionPendiente;
        internal static int siguienteConexion = 1;
        static readonly Queue<Action> alServidor = new Queue<Action>(), alCliente = new Queue<Action>();

        internal static void Asegurar()
        {
            if (suscrito) return;
            suscrito = true;
            Motor.AntesDelCuadro += Procesar;
            Motor.DespuesDelCuadro += CompararSyncVars;
        }
        internal static void AlServidor(Action a) => alServidor.Enqueue(a);
        internal static void AlCliente(Action a) => alCliente.Enqueue(a);

        internal static void Seguro(Action a, string que)
        {
            try { a(); } catch (Exception e) { Debug.LogException(new Exception(que + ": " + e.Message, e)); }
        }
        internal static bool Seguro(Func<bool> f)
        {
            try { return f(); } catch (Exception e) { Debug.LogException(e); return false; }
        }
        internal static void Gestor(Action<NetworkManager> a, string que)
        {
            var m = NetworkManager.singleton;
            if (m != null) Seguro(() => a(m), que);
        }

        /// <summary>
        /// This stands in for a transport: where Mirror reads messages from sockets, queued actions
        /// run here before the frame. A waiting server action always runs before the next client
        /// action, so a reply a client action queues for the server goes ahead of the client
        /// actions still queued. Past 10000 actions, the rest wait for the next frame.
        /// </summary>
        static void Procesar()
        {
            if (direccionPendiente != null) { var d = direccionPendiente; direccionPendiente = null; Conectar(d); }
            int vueltas = 0;
            while ((alServidor.Count > 0 || alCliente.Count > 0) && vueltas++ < 10000)
            {
                if (alServidor.Count > 0) Seguro(alServidor.Dequeue(), "server message");
                else Seguro(alCliente.Dequeue(), "client message");
            }
        }

        /// <summary>True when the address names this machine: localhost, loopback, its host name or one of its IP addresses.</summary>
        internal static bool EsEstaMaquina(string direccion)
        {
            string a = (direccion ?? "").Trim().Trim('[', ']').ToLowerInvariant();
            if (a == "") return false;
            if (a == "localhost" || a == "::1" || a.StartsWith("127.")) return true;
            try
            {
                string host = System.Net.Dns.GetHostName().ToLowerInvariant();
                if (a == host || a.StartsWith(host.Split('.')[0] + ".") && !System.Net.IPAddress.TryParse(a, out _)) return true;
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var u in ni.GetIPProperties().UnicastAddresses)
                        if (u.Address.ToString().ToLowerInvariant().Split('%')[0] == a.Split('%')[0]) return true;
            }
            catch (Exception) { }
            return false;
        }

        static void Conectar(string direccion)
        {
            if (!NetworkClient.active) return;
            var gestor = NetworkManager.singleton;
            string fallo = !EsEstaMaquina(direccion) ? "Connection to " + direccion + " failed: no route to that address from this machine"
                : !NetworkServer.active ? "Connection to " + direccion + " refused: no server is listening"
                : gestor != null && NetworkServer.connections.Count >= gestor.maxConnections ? "Server full, connection refused" : null;
            if (fallo != null)
            {
                // The connect fails with no socket opened: an address outside this machine ends as
                // Timeout and a missing or full server as Refused, where a Mirror transport
                // reports what its real connection attempt met.
                var error = !EsEstaMaquina(direccion) ? TransportError.Timeout : TransportError.Refused;
                Debug.LogWarning("Client error: " + fallo);
                Gestor(m => m.OnClientError(error, fallo), "OnClientError");
                CerrarCliente();
                return;
            }
            // Every client joined this way becomes the server's local connection with id 0, so the
            // pair always runs as a host; in Mirror only a host's own client gets that local
            // connection and other clients connect through the transport.
            var conn = new NetworkConnectionToClient(0);
            NetworkServer.connections[0] = conn;
            NetworkServer.localConnection = conn;
            NetworkClient.connection = new NetworkConnectionToServer(conn);
            NetworkClient.isConnected = true;
            ServidorConectado(conn);
            Gestor(m => m.OnClientConnect(), "OnClientConnect");
        }

        internal static void ServidorConectado(NetworkConnectionToClient conn)
        {
            var ev = NetworkServer.OnConnectedEvent;
            if (ev != null) Seguro(() => ev(conn), "OnConnectedEvent");
            Gestor(m => m.OnServerConnect(conn), "OnServerConnect");
        }

        internal static void AgregarJugador(NetworkConnectionToClient conn)
        {
            var m = NetworkManager.singleton;
            if (m == null) return;
            if (m.autoCreatePlayer && m.playerPrefab == null) { Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object."); return; }
            if (m.autoCreatePlayer && m.playerPrefab.GetComponent<NetworkIdentity>() == null) { Debug.LogError("The PlayerPrefab does not have a NetworkIdentity. Please add a NetworkIdentity to the player prefab."); return; }
            if (conn.identity != null) { Debug.LogError("There is already a player for this connection."); return; }
            Seguro(() => m.OnServerAddPlayer(conn), "OnServerAddPlayer");
        }

        /// <summary>The server drops a connection: OnServerDisconnect, then (for this process's client) the client side.</summary>
        internal static void DesconectarServidor(NetworkConnectionToClient conn)
        {
            if (conn == null || !NetworkServer.connections.TryGetValue(conn.connectionId, out var c) || c != conn) return;
            NetworkServer.connections.Remove(conn.connectionId);
            conn.isReady = false;
            foreach (var id in NetworkServer.spawned.Values) id.observers.Remove(conn.connectionId);
            if (NetworkManager.singleton != null) Gestor(m => m.OnServerDisconnect(conn), "OnServerDisconnect");
            else NetworkServer.DestroyPlayerForConnection(conn);
            if (conn == NetworkServer.localConnection) { NetworkServer.localConnection = null; CerrarCliente(); }
        }

        /// <summary>The client side ends (disconnect or failed connect): OnClientDisconnect, OnStopClient, then the objects' client callbacks.</summary>
        internal static void CerrarCliente(bool avisarGestor = true)
        {
            if (!NetworkClient.active || cerrando) return;
            cerrando = true;
            try
            {
                direccionPendiente = null;
                if (avisarGestor) { Gestor(m => m.OnClientDisconnect(), "OnClientDisconnect"); Gestor(m => m.OnStopClient(), "OnStopClient"); }
                foreach (var id in NetworkClient.spawned.Values.ToArray()) if (id) PararEnCliente(id);
                NetworkClient.spawned.Clear();
                alCliente.Clear();
                NetworkClient.localPlayer = null;
                NetworkClient.connection = null;
                NetworkClient.isConnected = NetworkClient.ready = NetworkClient.active = false;
            }
            finally { cerrando = false; }
        }

        /// <summary>The server stops: its connections go, spawned objects get OnStopServer; scene objects are disabled, the rest destroyed.</summary>
        internal static void CerrarServidor(bool destruir)
        {
            foreach (var c in NetworkServer.connections.Values.ToArray()) { if (destruir) DesconectarServidor(c); else NetworkServer.connections.Remove(c.connectionId); }
            if (!destruir && NetworkServer.localConnection != null) { NetworkServer.localConnection = null; CerrarCliente(false); }
            foreach (var id in NetworkServer.spawned.Values.ToArray())
            {
                if (!id) continue;
                Desaparecer(id);
                if (!destruir) continue;
                if (id.deEscena) id.gameObject.SetActive(false); else UnityEngine.Object.Destroy(id.gameObject);
            }
            NetworkServer.spawned.Clear();
            NetworkServer.connections.Clear();
            NetworkServer.manejadores.Clear();
            alServidor.Clear();
            NetworkServer.active = false;
        }

        internal static void Mostrar(NetworkIdentity id, NetworkConnectionToClient conn)
        {
            id.observers[conn.connectionId] = conn;
            if (conn != NetworkServer.localConnection) return;
            AlCliente(() =>
            {
                if (id && id.ocultoAlHost && NetworkServer.aoi) { id.ocultoAlHost = false; Seguro(() => NetworkServer.aoi.SetHostVisibility(id, true), "SetHostVisibility"); }
                IniciarEnCliente(id);
            });
        }

        static void IniciarEnCliente(NetworkIdentity id)
        {
            if (!id || !id.esServidor || id.esCliente || !NetworkClient.isConnected) return;
            id.esCliente = true;
            NetworkClient.spawned[id.netId] = id;
            id.isOwned = id.connectionToClient != null && id.connectionToClient == NetworkServer.localConnection;
            if (id.isOwned) id.Llamar(b => b.OnStartAuthority(), "OnStartAuthority");
            id.Llamar(b => b.OnStartClient(), "OnStartClient");
            if (id.isLocalPlayer) id.Llamar(b => b.OnStartLocalPlayer(), "OnStartLocalPlayer");
        }

        static void PararEnCliente(NetworkIdentity id)
        {
            if (!id.esCliente) return;
            if (id.isLocalPlayer) id.Llamar(b => b.OnStopLocalPlayer(), "OnStopLocalPlayer");
            id.Llamar(b => b.OnStopClient(), "OnStopClient");
            id.esCliente = false;
            id.isOwned = false;
            NetworkClient.spawned.Remove(id.netId);
            if (id.isLocalPlayer) NetworkClient.localPlayer = null;
        }

        /// <summary>Unspawns on both sides: the client callbacks (host mode), OnStopServer, the interest manager, observers and owner.</summary>
        internal static void Desaparecer(NetworkIdentity id)
        {
            if (!id.esServidor) return;
            PararEnCliente(id);
            id.Llamar(b => b.OnStopServer(), "OnStopServer");
            NetworkServer.spawned.Remove(id.netId);
            if (NetworkServer.aoi) Seguro(() => NetworkServer.aoi.OnDestroyed(id), "OnDestroyed");
            id.observers.Clear();
            id.connectionToClient?.owned.Remove(id);
        }

        /// <summary>Scene objects with a NetworkIdentity (active, not DontDestroyOnLoad, not yet spawned) spawn when the server starts.</summary>
        internal static void SpawnObjects()
        {
            foreach (var id in UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsSortMode.None))
                if (!id.esServidor && id.gameObject.scene.buildIndex >= 0)
                {
                    NetworkServer.Spawn(id.gameObject);
                    id.deEscena = true;
                }
        }

        // ---- SyncVar hooks: after each frame, each hooked [SyncVar] field is compared with its last seen value; hooks run on objects the client has started,
        //      and in host mode on every spawned object (Mirror's setter calls the hook when NetworkServer.activeHost); a dedicated server runs none ----
        static readonly Dictionary<Type, (FieldInfo campo, MethodInfo gancho)[]> marcados = new Dictionary<Type, (FieldInfo campo, MethodInfo gancho)[]>();
        const BindingFlags Todos = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static (FieldInfo campo, MethodInfo gancho)[] Marcados(Type t)
        {
            if (marcados.TryGetValue(t, out var r)) return r;
            var lista = new List<(FieldInfo campo, MethodInfo gancho)>();
            for (var tt = t; tt != null && tt != typeof(NetworkBehaviour); tt = tt.BaseType)
                foreach (var f in tt.GetFields(Todos))
                {
                    var sv = (SyncVarAttribute)Attribute.GetCustomAttribute(f, typeof(SyncVarAttribute));
                    if (string.IsNullOrEmpty(sv?.hook)) continue;
                    MethodInfo m = null;
                    // A hook that cannot be found is logged the first time the type is scanned,
                    // since the result is cached, and the field stays unwatched; Mirror's weaver
                    // rejects such a field when the code is built.
                    for (var th = t; th != null && m == null; th = th.BaseType)
                        m = th.GetMethods(Todos).FirstOrDefault(x => x.Name == sv.hook && x.GetParameters().Length == 2);
                    if (m == null) Debug.LogError($"SyncVar hook {sv.hook} not found on {t.Name} for {f.Name}");
                    else lista.Add((f, m));
                }
            return marcados[t] = lista.ToArray();
        }

        /// <summary>Compares the hooked SyncVars of one behaviour with the last values seen; calls the hooks when asked to.</summary>
        internal static void Mirar(NetworkBehaviour b, bool llamarGanchos)
        {
            var campos = Marcados(b.GetType());
            if (b.vistos == null || !llamarGanchos) { b.vistos = campos.Select(c => c.campo.GetValue(b)).ToArray(); return; }
            for (int i = 0; i < campos.Length; i++)
            {
                object viejo = b.vistos[i], nuevo = campos[i].campo.GetValue(b);
                // Changes are found by comparing after the frame, not in the setter. A value
                // changed and set back within one frame calls no hook, and three changes in one
                // frame, such as 1 to 2 to 3 to 4, call it once with 1 and 4. On a host, Mirror's
                // setter calls the hook at each change.
                if (Equals(viejo, nuevo)) continue;
                b.vistos[i] = nuevo;
                try { campos[i].gancho.Invoke(b, new[] { viejo, nuevo }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        // Mirror's generated setter calls the hook on a host (NetworkServer.activeHost) whether or not the host's client
        // observes the object; without a host, on the client that has the object.
        static void CompararSyncVars()
        {
            foreach (var id in NetworkServer.spawned.Values.ToArray())
                if (id) foreach (var b in id.comportamientos) if (b) Mirar(b, id.esCliente || NetworkServer.activeHost);
        }
    }
}
