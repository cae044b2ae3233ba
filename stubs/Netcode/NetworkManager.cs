// Stand-in for Unity.Netcode's NetworkManager, CustomMessagingManager, spawn manager and NetworkDelivery.
// Named messages travel over TCP on 127.0.0.1 and are handled in Update, the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Both sides share one loop. StartHost binds a listener or StartClient connects a socket, and
    /// either then calls Begin, which marks the manager as listening and as a client and creates
    /// fresh messaging and spawn managers. Each Update accepts pending clients, numbering them
    /// upward from 1 and sending each its id in a frame with an empty name. It then drains each
    /// socket and passes every complete length-prefixed frame to the handler registered for its
    /// name. Send frames a name and payload the same way. Shutdown, also run from OnDestroy,
    /// despawns spawned objects, closes sockets and clears the state.
    /// </summary>
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public class NetworkManager : MonoBehaviour
    {
        /// <summary>
        /// The TCP port on 127.0.0.1. The host takes a free one when it is 0 and writes the port
        /// it bound here, so a client can be set to it.
        /// </summary>
        public int Port;

        TcpListener listener;
        // On the server, the clients by id; on a client, the server as id 0.
        readonly Dictionary<ulong, Socket> peers = new Dictionary<ulong, Socket>();
        readonly Dictionary<ulong, List<byte>> received = new Dictionary<ulong, List<byte>>();
        readonly List<ulong> connectedClientsIds = new List<ulong>();
        ulong nextClientId;

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }

        /// <summary>
        /// 0 on the host; on a client, the id the server sent once it accepted the connection.
        /// </summary>
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                if (!IsServer)
                {
                    throw new InvalidOperationException("[Netcode] ConnectedClientsIds should only be accessed on the server.");
                }
                return connectedClientsIds;
            }
        }

        void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        public bool StartHost()
        {
            if (IsListening)
            {
                return false;
            }
            try
            {
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
            }
            catch (SocketException ex)
            {
                Debug.LogWarning("[Netcode] Cannot listen on port " + Port + ": " + ex.Message);
                listener = null;
                return false;
            }
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            IsServer = true;
            nextClientId = 1;
            connectedClientsIds.Add(0);
            Begin();
            return true;
        }

        public bool StartClient()
        {
            if (IsListening)
            {
                return false;
            }
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(IPAddress.Loopback, Port);
            }
            catch (SocketException ex)
            {
                Debug.LogWarning("[Netcode] Cannot connect to port " + Port + ": " + ex.Message);
                socket.Close();
                return false;
            }
            socket.NoDelay = true;
            peers[0] = socket;
            received[0] = new List<byte>();
            Begin();
            return true;
        }

        void Begin()
        {
            IsListening = true;
            IsClient = true;
            LocalClientId = 0;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        public void Shutdown()
        {
            if (SpawnManager != null)
            {
                foreach (NetworkObject networkObject in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                {
                    networkObject.Despawn();
                }
            }
            foreach (Socket socket in peers.Values)
            {
                socket.Close();
            }
            peers.Clear();
            received.Clear();
            connectedClientsIds.Clear();
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }
            IsListening = false;
            IsServer = false;
            IsClient = false;
            LocalClientId = 0;
            CustomMessagingManager = null;
            SpawnManager = null;
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        void OnDestroy()
        {
            Shutdown();
        }

        /// <summary>
        /// Accepts new clients, then reads every complete message that has arrived and hands it
        /// to its handler with the id of the peer it came from.
        /// </summary>
        void Update()
        {
            while (listener != null && listener.Pending())
            {
                Socket socket = listener.AcceptSocket();
                socket.NoDelay = true;
                ulong clientId = nextClientId++;
                peers[clientId] = socket;
                received[clientId] = new List<byte>();
                connectedClientsIds.Add(clientId);
                // The first message tells the client its id; its name is empty.
                FastBufferWriter hello = new FastBufferWriter(8, Allocator.Temp);
                hello.WriteValueSafe(clientId);
                Send(clientId, "", hello.ToArray());
            }
            foreach (ulong peerId in new List<ulong>(peers.Keys))
            {
                if (!IsListening)
                {
                    return;
                }
                Socket socket = peers[peerId];
                bool closed = false;
                try
                {
                    // The socket blocks, but after a successful Poll a Receive returns at once:
                    // with data, or with 0 when the peer has closed the connection.
                    byte[] chunk = new byte[4096];
                    while (!closed && socket.Poll(0, SelectMode.SelectRead))
                    {
                        int count = socket.Receive(chunk);
                        received[peerId].AddRange(new ArraySegment<byte>(chunk, 0, count));
                        closed = count == 0;
                    }
                }
                catch (SocketException)
                {
                    closed = true;
                }
                ReadFrames(peerId);
                if (closed && peers.ContainsKey(peerId))
                {
                    Disconnect(peerId);
                }
            }
        }

        void ReadFrames(ulong peerId)
        {
            List<byte> buffer;
            // Each frame: int length of the rest, int name length, the UTF-8 name, the payload.
            while (received.TryGetValue(peerId, out buffer) && buffer.Count >= 4)
            {
                byte[] bytes = buffer.ToArray();
                BinaryReader header = new BinaryReader(new MemoryStream(bytes));
                int length = header.ReadInt32();
                if (bytes.Length < 4 + length)
                {
                    return;
                }
                buffer.RemoveRange(0, 4 + length);
                int nameLength = header.ReadInt32();
                string name = Encoding.UTF8.GetString(header.ReadBytes(nameLength));
                byte[] payload = header.ReadBytes(length - 4 - nameLength);
                if (name.Length == 0 && !IsServer)
                {
                    ulong clientId;
                    new FastBufferReader(payload).ReadValueSafe(out clientId);
                    LocalClientId = clientId;
                }
                else
                {
                    CustomMessagingManager.Receive(name, peerId, payload);
                }
            }
        }

        void Disconnect(ulong peerId)
        {
            if (!IsServer)
            {
                Debug.LogWarning("[Netcode] The server closed the connection.");
                Shutdown();
                return;
            }
            Debug.Log("[Netcode] Client " + peerId + " disconnected.");
            peers[peerId].Close();
            peers.Remove(peerId);
            received.Remove(peerId);
            connectedClientsIds.Remove(peerId);
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            Socket socket;
            if (!IsListening || (!IsServer && clientId != 0) || !peers.TryGetValue(clientId, out socket))
            {
                Debug.LogWarning("[Netcode] No connection to client " + clientId + "; message \"" + name + "\" dropped.");
                return;
            }
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame);
            writer.Write(4 + nameBytes.Length + payload.Length);
            writer.Write(nameBytes.Length);
            writer.Write(nameBytes);
            writer.Write(payload);
            try
            {
                socket.Send(frame.ToArray());
            }
            catch (SocketException ex)
            {
                // The peer is removed when Update sees the closed connection.
                Debug.LogWarning("[Netcode] Sending \"" + name + "\" to client " + clientId + " failed: " + ex.Message);
            }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        /// <summary>
        /// A client sends only to the server (0); the server sends to a connected client. The
        /// delivery mode is not used: TCP keeps every message, in order.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            manager.Send(clientId, messageName, messageStream.ToArray());
        }

        internal void Receive(string name, ulong senderClientId, byte[] payload)
        {
            HandleNamedMessageDelegate handler;
            if (!handlers.TryGetValue(name, out handler))
            {
                Debug.LogWarning("[Netcode] No handler for named message \"" + name + "\" from client " + senderClientId + "; dropped.");
                return;
            }
            try
            {
                handler(senderClientId, new FastBufferReader(payload));
            }
            catch (Exception ex)
            {
                // Unity logs an exception in a handler and goes on with the next message.
                Debug.LogError(ex.ToString());
            }
        }
    }

    public class NetworkSpawnManager
    {
        internal ulong nextObjectId = 1;

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }
}
