// Stand-in for Unity Netcode for GameObjects, which can't be had here. One process holds the host's
// NetworkManager and, when a client plays, the client's NetworkManager joined to it; each stands
// for one player's game. Named messages really travel as bytes through a queue that Tick delivers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager
    {
        public static NetworkManager Singleton;
        public const ulong ServerClientId = 0;

        /// <summary>Messages sent and not yet delivered, across every NetworkManager of the process.</summary>
        private static readonly Queue<(NetworkManager to, ulong from, string name, byte[] data)> queue = new Queue<(NetworkManager, ulong, string, byte[])>();

        public readonly bool IsServer;
        public bool IsListening;
        public readonly ulong LocalClientId;
        public readonly CustomMessagingManager CustomMessagingManager;
        public readonly NetworkSpawnManager SpawnManager = new NetworkSpawnManager();
        private readonly NetworkManager host;
        private readonly List<NetworkManager> clients = new List<NetworkManager>();

        private NetworkManager(NetworkManager host, ulong id)
        {
            this.host = host;
            IsServer = host == null;
            LocalClientId = id;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public static NetworkManager StartHost()
        {
            return new NetworkManager(null, ServerClientId);
        }

        /// <summary>A client's game joined to the host's, with the next client id.</summary>
        public static NetworkManager StartClient(NetworkManager host)
        {
            var client = new NetworkManager(host, (ulong)host.clients.Count + 1);
            host.clients.Add(client);
            return client;
        }

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                var ids = new List<ulong> { ServerClientId };
                foreach (NetworkManager c in clients) if (c.IsListening) ids.Add(c.LocalClientId);
                return ids;
            }
        }

        public static bool HasQueuedMessages => queue.Count > 0;

        /// <summary>
        /// Delivers the messages queued before this tick began; a reply sent during it waits for the
        /// next tick. Singleton is the receiving game's NetworkManager during each handler.
        /// </summary>
        public static void Tick()
        {
            for (int n = queue.Count; n > 0; n--)
            {
                var m = queue.Dequeue();
                if (!m.to.IsListening || !m.to.CustomMessagingManager.handlers.TryGetValue(m.name, out var handler)) continue;
                NetworkManager before = Singleton;
                Singleton = m.to;
                try { handler(m.from, new FastBufferReader(m.data)); }
                finally { Singleton = before; }
            }
        }

        internal void Send(string name, ulong target, byte[] data)
        {
            NetworkManager to = IsServer ? clients.Find(c => c.LocalClientId == target) : target == ServerClientId ? host : null;
            if (to == null) throw new ArgumentException($"No client {target} is connected.");
            queue.Enqueue((to, LocalClientId, name, data));
        }

        public void Shutdown()
        {
            IsListening = false;
            foreach (NetworkManager c in clients) c.IsListening = false;
            queue.Clear();
            if (Singleton == this) Singleton = null;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager owner;

        internal CustomMessagingManager(NetworkManager owner)
        {
            this.owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        /// <summary>Copies what was written into the network's queue.</summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // The delivery argument is ignored, so every message arrives, in send order, at the
            // next Tick; with Netcode an Unreliable message can be dropped.
            owner.Send(name, clientId, messageStream.ToArray());
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong lastId;
    }

    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        public ulong NetworkObjectId;
        public bool IsSpawned;
        private NetworkSpawnManager spawnedBy;

        /// <summary>Spawns the object on the game whose NetworkManager is the Singleton.</summary>
        public void Spawn()
        {
            // Any game can spawn here, and the object is registered only in that game's
            // SpawnedObjects; in Netcode only the server spawns, and the object then appears on
            // every client under the same id.
            spawnedBy = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = ++spawnedBy.lastId;
            spawnedBy.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("The object isn't spawned.");
            spawnedBy.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    }

    /// <summary>Writes values as bytes; grows up to its max size and refuses to go past it.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private int length;
        private readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[size];
            length = 0;
            this.maxSize = Math.Max(size, maxSize);
        }

        private void Write(byte[] bytes)
        {
            if (length + bytes.Length > buffer.Length)
            {
                if (length + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer.");
                Array.Resize(ref buffer, Math.Min(maxSize, Math.Max(length + bytes.Length, buffer.Length * 2)));
            }
            bytes.CopyTo(buffer, length);
            length += bytes.Length;
        }

        public void WriteValueSafe(int value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(bool value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(ulong value) => Write(BitConverter.GetBytes(value));

        public void WriteValueSafe(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            WriteValueSafe(bytes.Length);
            Write(bytes);
        }

        public byte[] ToArray() => buffer.AsSpan(0, length).ToArray();

        public void Dispose()
        {
            buffer = Array.Empty<byte>();
            length = 0;
        }
    }

    /// <summary>Reads back what a FastBufferWriter wrote; reading past the end throws.</summary>
    public struct FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        public FastBufferReader(byte[] data)
        {
            this.data = data;
            position = 0;
        }

        private ReadOnlySpan<byte> Take(int n)
        {
            // Running out of bytes throws EndOfStreamException here; Netcode's ReadValueSafe
            // throws OverflowException, so code catching one won't catch the other.
            if (n < 0 || position + n > data.Length) throw new EndOfStreamException("Reading past the end of the buffer.");
            position += n;
            return data.AsSpan(position - n, n);
        }

        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4));
        public void ReadValueSafe(out bool value) => value = BitConverter.ToBoolean(Take(1));
        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Take(8));

        public void ReadValueSafe(out string s)
        {
            ReadValueSafe(out int n);
            s = Encoding.UTF8.GetString(Take(n));
        }
    }
}
