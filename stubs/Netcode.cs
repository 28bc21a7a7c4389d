// Stand-in for Unity Netcode for GameObjects and Unity.Collections: the custom messaging manager
// stands in for the transport, keeping what is sent for the host to read and delivering what the
// host hands in.
namespace Unity.Collections {
    public enum Allocator { Temp, Persistent }
}

namespace Unity.Netcode {
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Unity.Collections;
    using UnityEngine;

    public enum NetworkDelivery { Unreliable, ReliableSequenced }

    public class NetworkBehaviour : MonoBehaviour {
        public bool IsOwner;
        public ulong OwnerClientId;
    }

    public sealed class NetworkClient { }

    public sealed class NetworkManager : MonoBehaviour {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton;
        public bool IsListening;
        public bool IsServer;
        public readonly CustomMessagingManager CustomMessagingManager = new CustomMessagingManager();
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public IReadOnlyList<ulong> ConnectedClientsIds => new List<ulong>(ConnectedClients.Keys);

        /// <summary>The host's part: listens as the server, with its own client, or as a client.</summary>
        public void StartHost() {
            IsListening = IsServer = true;
            ConnectedClients[ServerClientId] = new NetworkClient();
        }

        public void StartClient() => IsListening = true;

        public void Connect(ulong client) {
            ConnectedClients[client] = new NetworkClient();
            OnClientConnectedCallback?.Invoke(client);
        }

        public void Disconnect(ulong client) {
            ConnectedClients.Remove(client);
            OnClientDisconnectCallback?.Invoke(client);
        }
    }

    public sealed class CustomMessagingManager {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        /// <summary>Every message sent, for the host to read.</summary>
        public readonly List<(string Channel, ulong Client, byte[] Bytes)> Sent = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) {
            // Nothing is transmitted and the delivery mode is ignored; the bytes only join Sent,
            // whereas Netcode hands them to the transport for that client.
            Sent.Add((name, clientId, messageStream.ToArray()));
        }

        /// <summary>The host's part: bytes from a sender reach the handler registered for the channel.</summary>
        public void Deliver(string name, ulong sender, byte[] bytes) {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) {
                handler(sender, new FastBufferReader(bytes));
            }
        }
    }

    public sealed class FastBufferWriter : IDisposable {
        private readonly List<byte> bytes = new();

        /// <summary>
        /// The size and allocator are ignored and the buffer grows with each write, unlike Netcode,
        /// whose writer without a larger maximum size throws when a write passes the capacity it
        /// was made with.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { }

        public void WriteValueSafe<T>(in T value) where T : unmanaged {
            byte[] written = new byte[Unsafe.SizeOf<T>()];
            MemoryMarshal.Write(written, in value);
            bytes.AddRange(written);
        }

        public byte[] ToArray() => bytes.ToArray();

        public void Dispose() { }
    }

    public sealed class FastBufferReader {
        private readonly byte[] bytes;
        private int position;

        public FastBufferReader(byte[] bytes) {
            this.bytes = bytes;
        }

        public bool TryBeginRead(int length) => bytes.Length - position >= length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged {
            value = MemoryMarshal.Read<T>(bytes.AsSpan(position));
            position += Unsafe.SizeOf<T>();
        }
    }
}
