// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode): the network manager over the
// lobby's wire that example/ hands to each machine, named messages, buffers, and network
// objects that the host spawns on every machine. The game's own syncs (spawn, despawn, a death,
// a dropped item) travel on the same wire under names of their own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        internal const string SpawnSync = "__spawn", DespawnSync = "__despawn", KillSync = "__kill", DropSync = "__drop";

        // Network prefabs by name; each machine registers its own.
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        private readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();
        private ulong nextObjectId = 1;
        private ulong[] clients = new ulong[0];
        private Action<ulong, string, byte[]> send;
        private Func<(ulong, string, byte[])[]> receive;

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        // Joins this machine to a lobby's wire: send(to, name, bytes), and receive for what came
        // in. Client 0 is the host.
        public void Connect(ulong localClientId, int machines, Action<ulong, string, byte[]> send, Func<(ulong, string, byte[])[]> receive)
        {
            Singleton = this;
            LocalClientId = localClientId;
            IsServer = localClientId == 0;
            clients = Enumerable.Range(0, machines).Select(id => (ulong)id).ToArray();
            this.send = send;
            this.receive = receive;
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
        }

        // The lobby is over: spawned objects go, and nothing more is sent or taken in.
        public void Shutdown()
        {
            foreach (var networkObject in spawned.Values) Destroy(networkObject.gameObject);
            spawned.Clear();
            IsListening = false;
            CustomMessagingManager = null;
        }

        internal void Send(ulong clientId, string name, byte[] data)
        {
            if (IsListening) send(clientId, name, data);
        }

        internal void SendToOthers(string name, byte[] data)
        {
            foreach (var id in clients)
                if (id != LocalClientId) Send(id, name, data);
        }

        // Called by the frame loop: what the wire brought since this machine's last frame.
        internal void TakeIncoming()
        {
            if (!IsListening) return;
            foreach (var (sender, name, data) in receive())
            {
                var reader = new BinaryReader(new MemoryStream(data));
                switch (name)
                {
                    case SpawnSync: SpawnCopy(reader); break;
                    case DespawnSync: Despawn(reader.ReadUInt64(), false); break;
                    case KillSync: PlayerControllerB.Find(reader.ReadUInt64())?.Die((CauseOfDeath)reader.ReadInt32()); break;
                    case DropSync: PlayerControllerB.Find(reader.ReadUInt64())?.Drop(); break;
                    default: CustomMessagingManager?.Deliver(sender, name, data); break;
                }
            }
        }

        internal void Spawn(NetworkObject networkObject)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            networkObject.NetworkObjectId = nextObjectId++;
            spawned[networkObject.NetworkObjectId] = networkObject;
            var transform = networkObject.transform;
            SendToOthers(SpawnSync, Bytes(w =>
            {
                w.Write(networkObject.NetworkObjectId);
                w.Write(networkObject.OwnerClientId);
                w.Write(networkObject.prefabName);
                var p = transform.position;
                var r = transform.rotation;
                foreach (var f in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w }) w.Write(f);
            }));
        }

        // A client's own copy of the prefab the host spawned.
        private void SpawnCopy(BinaryReader reader)
        {
            var id = reader.ReadUInt64();
            var owner = reader.ReadUInt64();
            if (!prefabs.TryGetValue(reader.ReadString(), out var prefab)) return;
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var networkObject = Instantiate(prefab, position, rotation, null).GetComponent<NetworkObject>();
            networkObject.NetworkObjectId = id;
            networkObject.OwnerClientId = owner;
            spawned[id] = networkObject;
        }

        internal void Despawn(ulong networkObjectId, bool tellOthers)
        {
            if (spawned.TryGetValue(networkObjectId, out var networkObject))
            {
                spawned.Remove(networkObjectId);
                Destroy(networkObject.gameObject);
            }
            if (tellOthers) SendToOthers(DespawnSync, BitConverter.GetBytes(networkObjectId));
        }

        internal static byte[] Bytes(Action<BinaryWriter> write)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) write(writer);
            return stream.ToArray();
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored and every message goes straight to the send callback.
        /// Netcode for GameObjects sends it over the transport channel that the delivery names.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.Send(clientId, messageName, messageStream.ToArray());

        // No handler, no delivery.
        internal void Deliver(ulong senderClientId, string name, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(senderClientId, new FastBufferReader(data));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private int position;

        /// <summary>
        /// The allocator is ignored and a managed array of the given size is made, where Netcode
        /// for GameObjects allocates native memory with it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator)
        {
            buffer = new byte[size];
            position = 0;
        }

        public void WriteBytesSafe(byte[] value)
        {
            if (position + value.Length > buffer.Length)
                throw new OverflowException("Writing past the end of the buffer");
            Array.Copy(value, 0, buffer, position, value.Length);
            position += value.Length;
        }

        public byte[] ToArray() => buffer.Take(position).ToArray();

        /// <summary>
        /// Only an empty array is swapped in here, while the library frees the native memory it
        /// allocated.
        /// </summary>
        public void Dispose() => buffer = new byte[0];
    }

    public struct FastBufferReader
    {
        private readonly byte[] buffer;

        internal FastBufferReader(byte[] data)
        {
            buffer = data;
            Position = 0;
        }

        public int Length => buffer.Length;
        public int Position { get; private set; }

        public void ReadBytesSafe(ref byte[] value, int size)
        {
            if (Position + size > buffer.Length)
                throw new OverflowException("Reading past the end of the buffer");
            Array.Copy(buffer, Position, value, 0, size);
            Position += size;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        internal string prefabName;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }

        public void Spawn() => NetworkManager.Singleton.Spawn(this);

        /// <summary>
        /// Ownership changes only on this machine, with no check and no message to others. In
        /// Netcode for GameObjects only the server may change it, and the change reaches every
        /// client.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        public bool IsOwner => NetworkObject != null && NetworkManager.Singleton != null
            && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }
}
