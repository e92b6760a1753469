// Stand-in for Netcode for GameObjects, written for this project: the RPC markers and parameter
// structs, and the serialization interfaces. In one host process an RPC is a plain method call
// (what a host does for Server, Owner and Everyone targets), so the attributes only mark methods,
// and a default RpcParams names the host (client 0) as the sender.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum SendTo { Owner = 0, Server = 2, Everyone = 6 }
    public enum RpcInvokePermission { Server = 0, Everyone = 2 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcInvokePermission InvokePermission { get; set; } = RpcInvokePermission.Server;
        public RpcAttribute(SendTo target) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public struct RpcReceiveParams { public ulong SenderClientId; }
    public struct RpcParams { public RpcReceiveParams Receive; }

    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }

    /// Only a generic constraint in the game; it names what a reader or writer serializes.
    public interface IReaderWriter
    {
        void SerializeValue(ref ulong value);
        void SerializeValue(ref int value);
        void SerializeValue(ref float value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref FixedString64Bytes value);
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter m_Impl;
        internal BufferSerializer(TReaderWriter impl) { m_Impl = impl; }

        public void SerializeValue(ref ulong value) { m_Impl.SerializeValue(ref value); }
        public void SerializeValue(ref int value) { m_Impl.SerializeValue(ref value); }
        public void SerializeValue(ref float value) { m_Impl.SerializeValue(ref value); }
        public void SerializeValue(ref bool value) { m_Impl.SerializeValue(ref value); }
        public void SerializeValue(ref FixedString64Bytes value) { m_Impl.SerializeValue(ref value); }
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }
}
