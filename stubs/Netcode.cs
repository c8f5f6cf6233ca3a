// Stand-in for the network library (Unity.Netcode, Unity.Collections): one process plays the local
// peer. Messages sent to another client go to an outbox that the game stand-in forwards or a test
// reads; Receive runs a handler as the transport would for a message from a client. No sockets.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, ReliableSequenced = 3 }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        private ulong _nextObjectId = 1;
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new();
        public List<ulong> ConnectedClientsIds { get; } = new();
        public readonly List<GameObject> NetworkPrefabs = new();   // stand-in: what was registered

        private void Awake() => Singleton = this;
        private void OnDestroy() { if (Singleton == this) Singleton = null; }

        public void AddNetworkPrefab(GameObject prefab) => NetworkPrefabs.Add(prefab);

        /// <summary>
        /// Sets the flags at once and always returns true, unlike the library's StartHost, which
        /// starts the transport and returns false when that fails.
        /// </summary>
        public bool StartHost()
        {
            IsListening = IsServer = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager();
            return true;
        }

        /// <summary>
        /// The library gives LocalClientId its value once the server approves the connection, but
        /// here it keeps whatever the caller set, so it has to be set before this call.
        /// </summary>
        public bool StartClient()
        {
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager();
            return true;
        }

        internal ulong NextObjectId() => _nextObjectId++;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// There is no server check here, so this spawns on any peer, while the library refuses a
        /// Spawn call made on a client.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            NetworkObjectId = nm.NextObjectId();
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new() { NetworkObjectId = networkObject.NetworkObjectId };

        public bool TryGet(out NetworkObject networkObject) =>
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public record Message(string Name, ulong ClientId, byte[] Bytes, NetworkDelivery Delivery);   // stand-in

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        public readonly List<Message> Outbox = new();   // stand-in: sent, not yet delivered

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            Outbox.Add(new Message(messageName, clientId, messageStream.ToArray(), networkDelivery));

        // Stand-in: the transport hands over a message from a client.
        public void Receive(string messageName, ulong senderClientId, byte[] bytes)
        {
            if (_handlers.TryGetValue(messageName, out var h)) h(senderClientId, new FastBufferReader(bytes, Allocator.Temp));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _bytes = new();
        private readonly BinaryWriter _w;

        /// <summary>
        /// The size is ignored and the stream grows without limit, unlike the library, where
        /// WriteValueSafe throws once a write would go past the buffer's size.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { _w = new BinaryWriter(_bytes); }

        public void WriteValueSafe(ulong value) => _w.Write(value);
        public void WriteValueSafe(int value) => _w.Write(value);
        public void WriteValueSafe(byte value) => _w.Write(value);
        public void WriteValueSafe(ushort value) => _w.Write(value);
        public void WriteValueSafe(float value) => _w.Write(value);
        public void WriteValueSafe(Vector3 value) { _w.Write(value.x); _w.Write(value.y); _w.Write(value.z); }
        public byte[] ToArray() => _bytes.ToArray();
        public void Dispose() => _w.Dispose();
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly BinaryReader _r;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator) { _r = new BinaryReader(new MemoryStream(buffer)); }

        public void ReadValueSafe(out ulong value) => value = _r.ReadUInt64();
        public void ReadValueSafe(out int value) => value = _r.ReadInt32();
        public void ReadValueSafe(out byte value) => value = _r.ReadByte();
        public void ReadValueSafe(out ushort value) => value = _r.ReadUInt16();
        public void ReadValueSafe(out float value) => value = _r.ReadSingle();
        public void ReadValueSafe(out Vector3 value) => value = new Vector3(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
        public void Dispose() => _r.Dispose();
    }
}
