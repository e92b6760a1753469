// Stand-in for Netcode for GameObjects, written for this project: NetworkObject. Spawn gives an
// id, registers the object with the NetworkManager's SpawnManager and calls OnNetworkSpawn on the
// object's NetworkBehaviours in component order; Despawn calls OnNetworkDespawn and destroys.
// A spawned object that is destroyed is despawned first.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode
{
    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] private NetworkManager m_Manager;
        [NonSerialized] private bool m_Spawned;
        [NonSerialized] private ulong m_Id;
        [NonSerialized] private ulong m_Owner;
        [NonSerialized] private bool m_IsPlayer;
        [NonSerialized] internal bool m_IsSceneObject;
        [NonSerialized] private List<NetworkBehaviour> m_SpawnedBehaviours;

        public ulong NetworkObjectId { get { return m_Id; } }
        public ulong OwnerClientId { get { return m_Owner; } }
        public bool IsSpawned { get { return m_Spawned; } }
        public bool IsOwner { get { return m_Spawned && Object.IsAlive(m_Manager) && m_Owner == m_Manager.LocalClientId; } }

        /// <summary>
        /// destroyWithScene is ignored in this stub, here and in SpawnWithOwnership; in Netcode for
        /// GameObjects, true makes the object be destroyed when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) { SpawnInternal(NetworkManager.Singleton, NetworkManager.ServerClientId, false, false); }
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) { SpawnInternal(NetworkManager.Singleton, clientId, false, false); }

        internal void SpawnInternal(NetworkManager nm, ulong owner, bool isPlayer, bool isSceneObject)
        {
            // Each failed check here throws InvalidOperationException, where Netcode for
            // GameObjects throws its own NotListeningException, NotServerException or
            // SpawnStateException.
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects");
            if (m_Spawned) throw new InvalidOperationException("Object is already spawned: " + name);
            if (!Object.IsAlive(this)) throw new InvalidOperationException("Cannot spawn a destroyed object");

            m_Manager = nm;
            m_Id = NetworkSystem.NextObjectId++;
            m_Owner = owner;
            m_IsPlayer = isPlayer;
            m_IsSceneObject = isSceneObject;
            m_Spawned = true;
            nm.SpawnManager.m_Spawned[m_Id] = this;
            if (isPlayer && nm.m_Clients.TryGetValue(owner, out var client)) client.PlayerObject = this;

            m_SpawnedBehaviours = Behaviours();
            foreach (var b in m_SpawnedBehaviours.ToArray())
            {
                if (!m_Spawned) break; // despawned by an earlier behaviour's OnNetworkSpawn
                try { b.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// Despawns the object (OnNetworkDespawn on its behaviours) and, by default, destroys it.
        public void Despawn(bool destroy = true)
        {
            if (!m_Spawned) { Debug.LogError("Despawn: the object " + name + " is not spawned"); return; }
            DespawnInternal(destroy);
        }

        internal void DespawnInternal(bool destroy)
        {
            if (!m_Spawned) return;
            foreach (var b in m_SpawnedBehaviours.ToArray())
            {
                if (!Object.IsAlive(b)) continue;
                try { b.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            m_Spawned = false;
            if (m_Manager != null)
            {
                m_Manager.SpawnManager.m_Spawned.Remove(m_Id);
                if (m_IsPlayer && m_Manager.m_Clients.TryGetValue(m_Owner, out var client) && ReferenceEquals(client.PlayerObject, this))
                    client.PlayerObject = null;
            }
            m_IsPlayer = false;
            m_SpawnedBehaviours = null;
            if (destroy && Object.IsAlive(gameObject)) Object.Destroy(gameObject);
        }

        /// The NetworkBehaviours on this object and its children that belong to it, in component order.
        private List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.gameObject.activeInHierarchy && ReferenceEquals(b.NetworkObject, this)) list.Add(b);
            return list;
        }

        internal override void OnDestroyedInternal()
        {
            if (m_Spawned) DespawnInternal(false);
        }
    }
}
