// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): one process holds the network manager, whose role
// (host or client) a caller can switch; named messages are recorded in an outbox and delivered by hand.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, ReliableSequenced }

    public struct NetworkTime
    {
        public double Time { get; }
        public NetworkTime(double time) => Time = time;
    }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        internal ulong next = 1;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; set; }
        public bool IsHost { get; set; }
        public bool IsClient { get; set; }
        public bool IsListening { get; set; }
        public ulong LocalClientId { get; set; }
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public NetworkTime ServerTime => new(Time.timeAsDouble);
        public NetworkSpawnManager SpawnManager { get; } = new();
        public CustomMessagingManager CustomMessagingManager { get; } = new();
        public readonly List<GameObject> Prefabs = new();

        void Awake() => Singleton = this;
        void OnDestroy() { if (Singleton == this) Singleton = null; }

        public bool StartHost()
        {
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            return true;
        }

        /// A client joins the host.
        public void Join(ulong clientId) => ConnectedClients[clientId] = new NetworkClient { ClientId = clientId };

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (!prefab.GetComponent<NetworkObject>()) throw new Exception(prefab.name + " has no NetworkObject");
            if (Prefabs.Contains(prefab)) throw new Exception(prefab.name + " is already registered");
            Prefabs.Add(prefab);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }
        internal override void Cloned(Component original) { base.Cloned(original); NetworkObjectId = 0; IsSpawned = false; }

        public void Spawn(bool destroyWithScene = false)
        {
            var net = NetworkManager.Singleton;
            if (!net || !net.IsListening || !net.IsServer) throw new Exception("Only the server can spawn " + name);
            NetworkObjectId = net.SpawnManager.next++;
            net.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// Sets the owner with no check, unlike Netcode, which throws when this is called anywhere
        /// but on the server or on an object that is not spawned.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject && NetworkManager.Singleton && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;
    }

    public struct NetworkObjectReference
    {
        readonly ulong id;
        /// <summary>
        /// Stores the ID of any NetworkObject, including 0 for one not yet spawned, unlike Netcode,
        /// which throws when the object is not spawned.
        /// </summary>
        public NetworkObjectReference(NetworkObject o) => id = o.NetworkObjectId;
        public static implicit operator NetworkObjectReference(NetworkObject o) => new(o);
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var net = networkManager ? networkManager : NetworkManager.Singleton;
            return net && net.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject) && networkObject;
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;
        public int Length { get; private set; }
        /// <summary>
        /// The allocator is ignored and the buffer is a managed array, so Dispose below frees
        /// nothing, whereas Netcode's writer holds native memory that Dispose releases.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) => buffer = new byte[size];
        void Put(ReadOnlySpan<byte> bytes)
        {
            if (Length + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer.AsSpan(Length)); Length += bytes.Length;
        }
        /// Writes the value's bytes as laid out in memory: little-endian on every supported machine.
        public void WriteValueSafe<T>(in T value) where T : unmanaged => Put(MemoryMarshal.AsBytes(stackalloc T[] { value }));
        public void WriteByteSafe(byte value) => Put(stackalloc byte[] { value });
        public byte[] ToArray() => buffer.AsSpan(0, Length).ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] buffer;
        public int Length => buffer.Length;
        public int Position { get; private set; }
        public FastBufferReader(byte[] bytes) => buffer = bytes;
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (Position + size > Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(buffer.AsSpan(Position)); Position += size;
        }
        public void ReadByteSafe(out byte value) => ReadValueSafe(out value);
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        /// Every message sent, in order.
        public readonly List<(string channel, ulong target, byte[] bytes)> Outbox = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        /// <summary>
        /// The delivery argument is ignored and nothing is sent: the bytes are only appended to
        /// Outbox and reach a handler when a caller passes them to Deliver, unlike Netcode, which
        /// hands them to the transport.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            Outbox.Add((name, clientId, writer.ToArray()));

        /// Hands bytes that arrived from the sender to the handler registered for the channel, if any.
        public void Deliver(string name, ulong sender, byte[] bytes)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(bytes));
        }
    }
}
