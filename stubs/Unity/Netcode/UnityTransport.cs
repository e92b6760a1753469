// Stand-in for Netcode for GameObjects' Unity Transport, written for this project: the transport
// component and the connection settings the menu writes (nothing is sent over a network here).
using System;

namespace Unity.Netcode.Transports.UTP
{
    [Serializable]
    public struct ConnectionAddressData
    {
        public string Address;
        public string ServerListenAddress;
    }

    public class UnityTransport : NetworkTransport
    {
        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", ServerListenAddress = "" };
    }
}
