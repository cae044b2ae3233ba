// Stand-in for Unity.Netcode's NetworkBehaviour and NetworkObject. Spawns stay on this machine:
// each machine's host part spawns the same objects in the same order, so the ids match.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager
        {
            get { return NetworkManager.Singleton; }
        }

        public NetworkObject NetworkObject
        {
            get { return GetComponentInParent<NetworkObject>(true); }
        }

        public ulong NetworkObjectId
        {
            get { return NetworkObject != null ? NetworkObject.NetworkObjectId : 0; }
        }

        public bool IsServer
        {
            get { return NetworkManager != null && NetworkManager.IsServer; }
        }

        public virtual void OnNetworkSpawn()
        {
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }

        /// <summary>
        /// True only for the object that was spawned, not for a copy made of it by Instantiate.
        /// </summary>
        public bool IsSpawned
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                NetworkObject spawned;
                return manager != null && manager.SpawnManager != null
                    && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out spawned) && spawned == this;
            }
        }

        public void Spawn()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Here only a listening manager is needed. Netcode's Spawn also throws unless it is
            // called on the server, so a client can spawn in this stub.
            if (manager == null || !manager.IsListening)
            {
                throw new InvalidOperationException("[Netcode] Start a host or client before spawning objects.");
            }
            if (IsSpawned)
            {
                throw new InvalidOperationException("[Netcode] Object " + NetworkObjectId + " is already spawned.");
            }
            NetworkObjectId = manager.SpawnManager.nextObjectId++;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                behaviour.OnNetworkSpawn();
            }
        }

        internal void Despawn()
        {
            if (!IsSpawned)
            {
                return;
            }
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }

        void OnDestroy()
        {
            Despawn();
        }
    }
}
