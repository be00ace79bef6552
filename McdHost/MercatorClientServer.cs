using System;
using System.Net;
using System.Net.Sockets;

namespace MercatorClientServer
{
    public enum IpAddressFamily
    {
        InterNetwork,
        InterNetworkV6,
        IPv4IPv6DualStackNetwork
    }

    /// <summary>
    /// Called for each accepted client; false closes it at once.
    /// </summary>
    public delegate bool ConnectionAccepted(Server listener, ClientInfo client);

    /// <summary>
    /// Called for every read of a client: buffer holds count bytes that arrived.
    /// </summary>
    public delegate void ConnectionReadBytes(ClientInfo client, byte[] buffer, int count);

    /// <summary>
    /// Listens on a TCP port of every local address and hands each client to the accept callback.
    /// </summary>
    public class Server
    {
        readonly Socket listener;
        readonly ConnectionAccepted accepted;

        public Server(int port, ConnectionAccepted acceptCallback, IpAddressFamily addressFamily)
        {
            accepted = acceptCallback;
            if (addressFamily == IpAddressFamily.InterNetwork)
            {
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                listener.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            else
            {
                listener = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                listener.DualMode = addressFamily == IpAddressFamily.IPv4IPv6DualStackNetwork;
                listener.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
            }
            listener.Listen(100);
            listener.BeginAccept(OnAccept, null);
        }

        void OnAccept(IAsyncResult result)
        {
            try
            {
                ClientInfo client = new ClientInfo(listener.EndAccept(result));
                if (accepted(this, client))
                {
                    client.Receive();
                }
                else
                {
                    client.Close();
                }
            }
            catch (Exception)
            {
                // A client that went before it was taken in is dropped.
            }
            listener.BeginAccept(OnAccept, null);
        }
    }

    /// <summary>
    /// One connected client. Its reads are handed to OnReadBytes one after the other until it goes.
    /// </summary>
    public class ClientInfo
    {
        public readonly Socket Socket;
        /// <summary>
        /// Free for the owner: McdServerHost keeps the frame being put together here.
        /// </summary>
        public object Tag;
        public event ConnectionReadBytes OnReadBytes;
        readonly byte[] buffer = new byte[65536];

        internal ClientInfo(Socket socket)
        {
            Socket = socket;
        }

        internal void Receive()
        {
            try
            {
                Socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, OnReceive, null);
            }
            catch (Exception)
            {
                Close();
            }
        }

        void OnReceive(IAsyncResult result)
        {
            try
            {
                int count = Socket.EndReceive(result);
                if (count == 0)
                {
                    Close();
                    return;
                }
                OnReadBytes?.Invoke(this, buffer, count);
            }
            catch (Exception)
            {
                // A client that broke off or sent what can't be handled is dropped.
                Close();
                return;
            }
            Receive();
        }

        public void Send(byte[] data)
        {
            Socket.Send(data);
        }

        public void Close()
        {
            Socket.Close();
        }
    }
}
