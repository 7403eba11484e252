// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections: a single-process
// network where this machine is the host or a client. Spawning gives objects ids, named messages written
// with FastBufferWriter are delivered to the handlers registered for the target client, and
// FastBufferReader reads the same bytes back. Other clients connect by id; the messages of other machines
// (on a client, the server's from client 0) arrive through Receive, and what is sent to them is kept in
// SentToOthers. On a client, the objects the server spawned arrive through ReceiveSpawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        private readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();
        private ulong nextId = 1;

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening => IsServer || IsClient;
        /// <summary>
        /// Always false in this stub; in Netcode it is true while a shutdown is under way.
        /// </summary>
        public bool ShutdownInProgress => false;
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        /// <summary>
        /// The local Time.time in this stub; Netcode's server time is kept in step between
        /// machines.
        /// </summary>
        public NetworkTime ServerTime => new NetworkTime(UnityEngine.Time.time);

        private void Awake() => Singleton = this;

        /// <summary>Starts this machine as the host: server and client 0 at once.</summary>
        public bool StartHost()
        {
            IsServer = IsHost = true;
            Begin(ServerClientId);
            ConnectClient(ServerClientId);
            return true;
        }

        /// <summary>Starts this machine as a client; the server, which runs in no process here, gives it the first id after its own.</summary>
        public bool StartClient()
        {
            IsServer = IsHost = false;
            Begin(ServerClientId + 1);
            return true;
        }

        private void Begin(ulong localClientId)
        {
            IsClient = true;
            LocalClientId = localClientId;
            ConnectedClientsIds.Clear();
            ConnectedClients.Clear();
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager(spawned);
        }

        /// <summary>On a client: an object the server spawned arrives, owned by the given client, under the next id as the server gave them.</summary>
        public void ReceiveSpawn(NetworkObject networkObject, ulong ownerClientId)
        {
            networkObject.ChangeOwnership(ownerClientId);
            networkObject.Spawned(this);
        }

        /// <summary>The host's side of a crewmate joining: the client is connected under its id.</summary>
        public void ConnectClient(ulong clientId)
        {
            if (!ConnectedClientsIds.Contains(clientId)) ConnectedClientsIds.Add(clientId);
            ConnectedClients[clientId] = new NetworkClient { ClientId = clientId };
        }

        /// <summary>
        /// This stub only drops the ids: spawned objects stay in the scene with IsSpawned still
        /// true and get no OnNetworkDespawn call, whereas Netcode despawns them on shutdown.
        /// </summary>
        public void Shutdown()
        {
            IsServer = IsHost = IsClient = false;
            CustomMessagingManager = null;
            spawned.Clear();
        }

        internal ulong Spawn(NetworkObject networkObject)
        {
            var id = nextId++;
            spawned[id] = networkObject;
            return id;
        }

        internal void Despawn(NetworkObject networkObject) => spawned.Remove(networkObject.NetworkObjectId);
    }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public readonly struct NetworkTime
    {
        public NetworkTime(double time) => Time = time;
        public double Time { get; }
    }

    public class NetworkSpawnManager
    {
        public NetworkSpawnManager(Dictionary<ulong, NetworkObject> spawned) => SpawnedObjects = spawned;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>
        /// destroyWithScene is ignored here, and spawning an already spawned object gives it a
        /// second id; Netcode throws a SpawnStateException instead.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) throw new NotServerException("Only the server can spawn NetworkObjects");
            Spawned(manager);
        }

        internal void Spawned(NetworkManager manager)
        {
            NetworkObjectId = manager.Spawn(this);
            IsSpawned = true;
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnNetworkSpawn();
        }

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) { OwnerClientId = clientId; Spawn(destroyWithScene); }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnNetworkDespawn();
            NetworkManager.Singleton?.Despawn(this);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// This stub has no server check, which lets ReceiveSpawn set the owner on a client; in
        /// Netcode only the server may change ownership.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
        /// <summary>
        /// This stub always succeeds; Netcode returns false on a client or for an object that is
        /// not spawned.
        /// </summary>
        public bool TrySetParent(Transform parent, bool worldPositionStays = true) { transform.SetParent(parent, worldPositionStays); return true; }
        public bool TrySetParent(GameObject parent, bool worldPositionStays = true) => TrySetParent(parent?.transform, worldPositionStays);
    }

    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public ulong NetworkObjectId => NetworkObject?.NetworkObjectId ?? 0;
        public ulong OwnerClientId => NetworkObject?.OwnerClientId ?? 0;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; private set; }

        public NetworkObjectReference(NetworkObject networkObject) => NetworkObjectId = networkObject.NetworkObjectId;
        public NetworkObjectReference(GameObject gameObject) : this(gameObject.GetComponent<NetworkObject>()) { }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager ??= NetworkManager.Singleton;
            networkObject = null;
            return networkManager?.SpawnManager != null && networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
        public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.TryGet(out var o) ? o : null;
    }

    public struct FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private int position;

        /// <summary>
        /// This stub ignores allocator and maxSize and never grows the buffer, so any write past
        /// size throws OverflowException; in Netcode a maxSize above size lets the buffer grow up
        /// to maxSize.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[size];
            position = 0;
        }

        public int Length => position;

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var size = Marshal.SizeOf<T>();
            if (position + size > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            MemoryMarshal.Write(buffer.AsSpan(position), in value);
            position += size;
        }

        /// <summary>
        /// This stub writes an int byte count and UTF-8 bytes and ignores oneByteChars; Netcode
        /// writes a length and then one or two bytes per char. These bytes therefore only read back
        /// through this stub's reader.
        /// </summary>
        public void WriteValueSafe(string value, bool oneByteChars = false)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(value ?? "");
            WriteValueSafe(bytes.Length);
            if (position + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer, position);
            position += bytes.Length;
        }

        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferReader(byte[] data) { buffer = data; position = 0; }
        public FastBufferReader(FastBufferWriter writer, Unity.Collections.Allocator allocator) : this(writer.ToArray()) { }

        public int Length => buffer.Length;
        public int Position => position;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            var size = Marshal.SizeOf<T>();
            if (position + size > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(buffer.AsSpan(position));
            position += size;
        }

        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            ReadValueSafe(out int length);
            if (position + length > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            value = System.Text.Encoding.UTF8.GetString(buffer, position, length);
            position += length;
        }

        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>The names that have a handler on this machine.</summary>
        public IReadOnlyCollection<string> RegisteredNames => handlers.Keys;

        /// <summary>What was sent to other clients, which run in no other process here: message name, client and bytes.</summary>
        public readonly List<(string name, ulong clientId, byte[] payload)> SentToOthers = new List<(string, ulong, byte[])>();

        /// <summary>A message arriving from another machine: it reaches this machine's handler for the name, if any.</summary>
        public void Receive(string messageName, ulong senderClientId, byte[] payload)
        {
            if (handlers.TryGetValue(messageName, out var handler)) handler(senderClientId, new FastBufferReader(payload));
        }

        /// <summary>Delivers to the local handler when the target is this machine; what goes to another client is kept in SentToOthers.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId != manager.LocalClientId) { SentToOthers.Add((messageName, clientId, messageStream.ToArray())); return; }
            if (!handlers.TryGetValue(messageName, out var handler)) return;
            handler(manager.LocalClientId, new FastBufferReader(messageStream.ToArray()));
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in clientIds) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }
    }
}
