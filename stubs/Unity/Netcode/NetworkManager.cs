// Stand-in for Netcode for GameObjects, written for this project: NetworkManager for one process
// that can only host (there is no other process to connect to). StartHost makes this process the
// server and client 0, spawns the scene's NetworkObjects and the player prefab for client 0, and
// raises OnClientConnectedCallback(0); StartClient starts an attempt that never connects;
// Shutdown despawns everything, clears the roles and raises OnClientDisconnectCallback.
// Also NetworkConfig, NetworkClient, NetworkSpawnManager and the NetworkTransport base.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour { }

    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public class NetworkSpawnManager
    {
        private readonly NetworkManager m_Manager;
        internal readonly Dictionary<ulong, NetworkObject> m_Spawned = new Dictionary<ulong, NetworkObject>();

        internal NetworkSpawnManager(NetworkManager manager) { m_Manager = manager; }

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get { return m_Spawned; } }

        public NetworkObject GetLocalPlayerObject()
        {
            if (!m_Manager.m_Clients.TryGetValue(m_Manager.LocalClientId, out var client)) return null;
            var player = client.PlayerObject;
            return Object.IsAlive(player) && player.IsSpawned ? player : null;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        internal static NetworkManager s_Singleton;
        /// The NetworkManager created first while no other was alive; reads null once it is destroyed.
        public static NetworkManager Singleton { get { return s_Singleton; } }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        [NonSerialized] private bool m_Listening, m_IsServer, m_IsClient, m_Connected, m_ShuttingDown;
        [NonSerialized] internal Dictionary<ulong, NetworkClient> m_Clients = new Dictionary<ulong, NetworkClient>();
        [NonSerialized] private List<ulong> m_ClientIds = new List<ulong>();
        [NonSerialized] private List<NetworkClient> m_ClientList = new List<NetworkClient>();
        [NonSerialized] private NetworkSpawnManager m_SpawnManager;
        [NonSerialized] private CustomMessagingManager m_Messaging;

        [field: NonSerialized] public event Action<ulong> OnClientConnectedCallback;
        [field: NonSerialized] public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get { return m_IsServer; } }
        public bool IsClient { get { return m_IsClient; } }
        public bool IsHost { get { return m_IsServer && m_IsClient; } }
        public bool IsListening { get { return m_Listening; } }
        public bool IsConnectedClient { get { return m_Connected; } }
        public bool ShutdownInProgress { get { return m_ShuttingDown; } }
        public ulong LocalClientId { get { return 0; } }

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients { get { return m_Clients; } }
        public IReadOnlyList<ulong> ConnectedClientsIds { get { return m_ClientIds; } }
        public IReadOnlyList<NetworkClient> ConnectedClientsList { get { return m_ClientList; } }
        /// Exists while networking runs (host, or a client's connection attempt); null otherwise.
        public CustomMessagingManager CustomMessagingManager { get { return m_Messaging; } }
        public NetworkSpawnManager SpawnManager { get { return m_SpawnManager; } }

        internal override void OnCreatedInternal()
        {
            m_SpawnManager = new NetworkSpawnManager(this);
            if (!Object.IsAlive(s_Singleton)) s_Singleton = this;
        }

        internal override void OnDestroyedInternal()
        {
            if (m_Listening) Shutdown();
            if (ReferenceEquals(s_Singleton, this)) s_Singleton = null;
        }

        public bool StartHost()
        {
            if (m_Listening) { Debug.LogWarning("StartHost: networking is already running"); return false; }
            m_Listening = true; m_IsServer = true; m_IsClient = true; m_Connected = true;
            m_Messaging = new CustomMessagingManager(this);
            var local = new NetworkClient { ClientId = LocalClientId };
            m_Clients[LocalClientId] = local;
            m_ClientIds.Add(LocalClientId);
            m_ClientList.Add(local);

            // The scene's NetworkObjects: alive, active in the hierarchy (so not prefabs kept under
            // an inactive holder) and not yet spawned.
            foreach (var no in Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                if (Object.IsAlive(no) && !no.IsSpawned && no.gameObject.activeInHierarchy)
                    no.SpawnInternal(this, ServerClientId, false, true);

            var prefab = NetworkConfig != null ? NetworkConfig.PlayerPrefab : null;
            if (prefab != null)
            {
                var player = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                var no = player.GetComponent<NetworkObject>();
                if (no != null) no.SpawnInternal(this, LocalClientId, true, false);
                else Debug.LogError("The player prefab " + prefab.name + " has no NetworkObject");
            }

            RaiseCallback(OnClientConnectedCallback, LocalClientId);
            return true;
        }

        /// Starts a connection attempt. No host runs in this process's reach, so it never connects:
        /// IsClient is true (as while connecting), IsConnectedClient stays false, no callback fires.
        public bool StartClient()
        {
            if (m_Listening) { Debug.LogWarning("StartClient: networking is already running"); return false; }
            m_Listening = true; m_IsClient = true;
            m_Messaging = new CustomMessagingManager(this);
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!m_Listening || m_ShuttingDown) return;
            m_ShuttingDown = true;
            try
            {
                bool wasConnected = m_Connected;
                foreach (var no in new List<NetworkObject>(m_SpawnManager.m_Spawned.Values))
                    if (no.IsSpawned) no.DespawnInternal(!no.m_IsSceneObject);
                m_SpawnManager.m_Spawned.Clear();
                m_Listening = false; m_IsServer = false; m_IsClient = false; m_Connected = false;
                m_Clients.Clear(); m_ClientIds.Clear(); m_ClientList.Clear();
                m_Messaging = null;
                if (wasConnected) RaiseCallback(OnClientDisconnectCallback, LocalClientId);
            }
            finally { m_ShuttingDown = false; }
        }

        private static void RaiseCallback(Action<ulong> callback, ulong clientId)
        {
            if (callback == null) return;
            try { callback(clientId); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
