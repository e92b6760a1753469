// Stand-in for Netcode for GameObjects, written for this project: named messages in one host
// process. FastBufferWriter and FastBufferReader hold real little-endian bytes; the
// CustomMessagingManager hands each connected client (here only the local one) a fresh reader
// over a copy of the written bytes, at once.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Only ReliableSequenced exists in this stub; Netcode's enum also has unreliable and
    /// fragmented delivery modes.
    /// </summary>
    public enum NetworkDelivery { ReliableSequenced = 3 }

    /// A writer with the fixed capacity given to its constructor; writing past it throws, as in Netcode.
    public struct FastBufferWriter
    {
        private byte[] m_Buffer;
        private int m_Position;

        /// <summary>
        /// The allocator is ignored and the bytes live in a managed array; Netcode allocates native
        /// memory with it and expects the writer to be disposed.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            m_Buffer = new byte[size];
            m_Position = 0;
        }

        public int Capacity { get { return m_Buffer == null ? 0 : m_Buffer.Length; } }

        private Span<byte> Reserve(int bytes)
        {
            if (m_Position + bytes > Capacity)
                throw new OverflowException("Writing past the end of the buffer (capacity " + Capacity + " bytes)");
            var span = new Span<byte>(m_Buffer, m_Position, bytes);
            m_Position += bytes;
            return span;
        }

        public void WriteValueSafe(int value) { BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value); }
        public void WriteValueSafe(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8), value); }
        public void WriteValueSafe(bool value) { Reserve(1)[0] = value ? (byte)1 : (byte)0; }

        public byte[] ToArray()
        {
            var copy = new byte[m_Position];
            if (m_Position > 0) Array.Copy(m_Buffer, copy, m_Position);
            return copy;
        }
    }

    public struct FastBufferReader
    {
        private readonly byte[] m_Buffer;
        private int m_Position;

        internal FastBufferReader(byte[] bytes) { m_Buffer = bytes ?? new byte[0]; m_Position = 0; }

        public int Length { get { return m_Buffer == null ? 0 : m_Buffer.Length; } }

        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (m_Position + bytes > Length) throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(m_Buffer, m_Position, bytes);
            m_Position += bytes;
            return span;
        }

        public void ReadValueSafe(out int value) { value = BinaryPrimitives.ReadInt32LittleEndian(Take(4)); }
        public void ReadValueSafe(out ulong value) { value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8)); }
        public void ReadValueSafe(out bool value) { value = Take(1)[0] != 0; }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager m_Manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { m_Manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { m_Handlers[name] = callback; }

        /// Sends to one client; only the local client (this process) can receive anything here.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // networkDelivery is ignored in this stub, whereas Netcode uses it to choose the
            // transport's delivery pipeline.
            if (clientId == m_Manager.LocalClientId && m_Manager.IsConnectedClient)
                Deliver(messageName, m_Manager.LocalClientId, messageStream.ToArray());
        }

        /// Sends to every connected client, the host's own client included.
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!m_Manager.IsServer) throw new InvalidOperationException("Only the server can send a named message to all clients");
            byte[] bytes = messageStream.ToArray();
            foreach (ulong id in new List<ulong>(m_Manager.ConnectedClientsIds))
                if (id == m_Manager.LocalClientId) Deliver(messageName, m_Manager.LocalClientId, bytes);
        }

        private void Deliver(string name, ulong sender, byte[] bytes)
        {
            if (!m_Handlers.TryGetValue(name, out var handler) || handler == null) return;
            try { handler(sender, new FastBufferReader((byte[])bytes.Clone())); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
