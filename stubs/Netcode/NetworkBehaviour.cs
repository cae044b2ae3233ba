// Stand-in for Unity.Netcode's NetworkBehaviour and NetworkObject (skeleton, to be filled in).
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool IsServer { get; internal set; }
        public bool IsOwner { get; internal set; }
        public NetworkObject NetworkObject { get { return GetComponent<NetworkObject>(); } }

        public virtual void OnNetworkSpawn()
        {
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
    }
}
