// Stand-in for Netcode for GameObjects, written for this project: NetworkBehaviour (the roles
// read from the running NetworkManager, ownership from its NetworkObject) and NetworkVariable
// (a value that raises OnValueChanged only when it changes; in one host process every write is
// the server's and the owner's, so there is nothing to replicate).
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// Called with the old and the new value after a write that changed the value.
        public OnValueChangedDelegate OnValueChanged;

        private T m_Value;
        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            m_Value = value;
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        public T Value
        {
            get { return m_Value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                T previous = m_Value;
                m_Value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    /// Base of the game's networked scripts. It declares no Unity message methods (a script's own
    /// Awake or OnDestroy would hide them).
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [System.NonSerialized] private NetworkObject m_NetworkObject;

        /// The NetworkObject on this GameObject or the nearest parent.
        public NetworkObject NetworkObject
        {
            get
            {
                if (!Object.IsAlive(m_NetworkObject) && gameObject != null)
                    m_NetworkObject = GetComponentInParent<NetworkObject>(true);
                return m_NetworkObject;
            }
        }

        public bool IsServer { get { var nm = NetworkManager.Singleton; return nm != null && nm.IsServer; } }

        public bool IsSpawned { get { var no = NetworkObject; return no != null && no.IsSpawned; } }
        public bool IsOwner { get { var no = NetworkObject; return no != null && no.IsOwner; } }
        public ulong NetworkObjectId { get { var no = NetworkObject; return no != null ? no.NetworkObjectId : 0UL; } }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}
