// Stand-in for Netcode for GameObjects (Unity.Netcode): several peers in one process, named messages, spawned objects and prefabs.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        internal static readonly List<NetworkManager> peers = new List<NetworkManager>();
        // One world in this process: every peer sees the same spawned objects.
        internal static readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();
        internal static ulong nextObjectId = 1;

        public static NetworkManager Singleton { get; private set; }

        /// <summary>Stand-in: raised whenever SetSingleton changes the active peer.</summary>
        public static event Action<NetworkManager> SingletonChanged;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager(spawned);
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }

        // The first network manager to wake becomes the Singleton, as in a game scene.
        private void OnEnable()
        {
            if (Singleton == null) SetSingleton(this);
        }

        /// <summary>Stand-in: makes nm the active peer (the one this process is acting as).</summary>
        public static void SetSingleton(NetworkManager nm)
        {
            if (ReferenceEquals(Singleton, nm)) return;
            Singleton = nm;
            SingletonChanged?.Invoke(nm);
        }

        public bool StartHost()
        {
            Begin(ServerClientId, true);
            return true;
        }

        /// <summary>
        /// Unlike Netcode, where the server gives a client its id after it connects, this stub
        /// picks an id above every id in use at once and returns true without any connection.
        /// </summary>
        public bool StartClient()
        {
            ulong id = 1;
            foreach (NetworkManager p in peers) if (p.LocalClientId >= id) id = p.LocalClientId + 1;
            Begin(id, false);
            return true;
        }

        private void Begin(ulong id, bool server)
        {
            LocalClientId = id;
            IsServer = server;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (!peers.Contains(this)) peers.Add(this);
        }

        /// <summary>Stand-in for tests: stops every peer, forgets the Singleton and the spawned objects.</summary>
        public static void Shutdown()
        {
            // Netcode's Shutdown is an instance method that stops one manager, while this static
            // one stops every peer at once.
            foreach (NetworkManager p in peers)
            {
                p.IsServer = false;
                p.CustomMessagingManager = null;
            }
            peers.Clear();
            foreach (NetworkObject o in spawned.Values) o.IsSpawned = false;
            spawned.Clear();
            CustomMessagingManager.queue.Clear();
            Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        internal override void OnEngineDestroy()
        {
            peers.Remove(this);
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;

        // A prefab is registered once; two prefabs may not share an id hash.
        public bool Add(NetworkPrefab networkPrefab)
        {
            uint hash = Hash(networkPrefab.Prefab);
            foreach (NetworkPrefab p in prefabs)
                if (ReferenceEquals(p.Prefab, networkPrefab.Prefab) || (hash != 0 && Hash(p.Prefab) == hash)) return false;
            prefabs.Add(networkPrefab);
            return true;
        }

        private static uint Hash(GameObject go)
        {
            NetworkObject n = go != null ? go.GetComponent<NetworkObject>() : null;
            return n != null ? n.GlobalObjectIdHash : 0;
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects;

        internal NetworkSpawnManager(Dictionary<ulong, NetworkObject> spawnedObjects) { SpawnedObjects = spawnedObjects; }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }

        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>
        /// No server check is made here, whereas Netcode throws NotServerException when a
        /// non-server spawns an object.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            NetworkObjectId = NetworkManager.nextObjectId++;
            IsSpawned = true;
            NetworkManager.spawned[NetworkObjectId] = this;
        }

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            OwnerClientId = clientId;
            Spawn(destroyWithScene);
        }

        /// <summary>
        /// No server check is made here, whereas Netcode allows only the server to change
        /// ownership.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        public void Despawn(bool destroy = true)
        {
            Forget();
            if (destroy) Destroy(gameObject);
        }

        private void Forget()
        {
            if (!IsSpawned) return;
            NetworkManager.spawned.Remove(NetworkObjectId);
            IsSpawned = false;
        }

        internal override void OnEngineDestroy() => Forget();

        // A copy is a new, unspawned object.
        internal override void OnCloned()
        {
            NetworkObjectId = 0;
            OwnerClientId = 0;
            IsSpawned = false;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        internal struct Message
        {
            public NetworkManager to;
            public string name;
            public ulong sender;
            public byte[] data;
        }

        internal static readonly Queue<Message> queue = new Queue<Message>();
        private static bool draining;
        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>Stand-in: what this peer's handlers were given, in order (the peers share one world's objects, so this
        /// is what tells which peer a message reached).</summary>
        public readonly List<(string name, byte[] data)> Received = new List<(string, byte[])>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The message is delivered within this call and networkDelivery is ignored, whereas
        /// Netcode sends over the transport and the receiver's handler runs later in its own
        /// network update.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (NetworkManager p in NetworkManager.peers)
                if (p.LocalClientId == clientId) Enqueue(p, messageName, messageStream);
            Drain();
        }

        // From the server to every peer, itself included.
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!owner.IsServer) throw new InvalidOperationException("Only the server can send a named message to all clients.");
            foreach (NetworkManager p in NetworkManager.peers) Enqueue(p, messageName, messageStream);
            Drain();
        }

        private void Enqueue(NetworkManager to, string name, FastBufferWriter w)
            => queue.Enqueue(new Message { to = to, name = name, sender = owner.LocalClientId, data = w.ToArray() });

        // Messages sent while a handler runs wait their turn behind the ones already queued.
        private static void Drain()
        {
            if (draining) return;
            draining = true;
            try
            {
                while (queue.Count > 0)
                {
                    Message m = queue.Dequeue();
                    CustomMessagingManager cm = m.to.CustomMessagingManager;
                    if (cm == null || !cm.handlers.TryGetValue(m.name, out HandleNamedMessageDelegate h)) continue;
                    cm.Received.Add((m.name, m.data));
                    NetworkManager was = NetworkManager.Singleton;
                    NetworkManager.SetSingleton(m.to);
                    try { h(m.sender, new FastBufferReader(m.data, Allocator.Temp)); }
                    catch (Exception e) { EngineLoop.Log(e); }
                    finally { NetworkManager.SetSingleton(was); }
                }
            }
            finally { draining = false; }
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        // Shared by copies of the struct, as the real writer's native buffer is.
        private sealed class Store
        {
            public byte[] data;
            public int position, max;
        }

        private readonly Store s;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            s = new Store { data = new byte[size], max = Math.Max(size, maxSize) };
        }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = sizeof(T);
            if (s.position + n > s.max) throw new OverflowException("Writing past the end of the buffer");
            if (s.position + n > s.data.Length) Array.Resize(ref s.data, Math.Min(s.max, Math.Max(s.data.Length * 2, s.position + n)));
            T v = value;
            byte* src = (byte*)&v;
            for (int i = 0; i < n; i++) s.data[s.position + i] = src[i];
            s.position += n;
        }

        public byte[] ToArray()
        {
            var r = new byte[s.position];
            Array.Copy(s.data, r, s.position);
            return r;
        }

        /// <summary>
        /// Frees nothing because the buffer is a managed array here, whereas Netcode's Dispose
        /// releases the writer's native memory.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Store
        {
            public byte[] data;
            public int position;
        }

        private readonly Store s;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            var data = new byte[length < 0 ? buffer.Length - offset : length];
            Array.Copy(buffer, offset, data, 0, data.Length);
            s = new Store { data = data };
        }

        public int Length => s.data.Length;
        public int Position => s.position;

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = sizeof(T);
            if (s.position + n > s.data.Length) throw new OverflowException("Reading past the end of the buffer");
            T v = default;
            byte* dst = (byte*)&v;
            for (int i = 0; i < n; i++) dst[i] = s.data[s.position + i];
            s.position += n;
            value = v;
        }

        public void Dispose() { }
    }
}
