/*
 * Accepts TCP connections on all interfaces at Port and runs a TCPFrame receive thread for each
 * one. Each connection is wrapped in a TCPListenerClient with a locked key-value bag, which starts
 * with its remote endpoint under "remoteendpoint". The wrapper stays in Clients from accept until
 * its receive thread ends. Per connection, AcceptCompleted, then ReceiveCompleted for each
 * message, then DisconnectCompleted fire on background threads. Stop closes the listening socket
 * and every tracked connection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lorsanex.Net.Sockets
{
    public class TCPListenerEventArgs : EventArgs
    {
        public TCPListenerEventArgs(TCPListenerClient client, byte[] data)
        {
            Client = client;
            Data = data;
        }
        public TCPListenerClient Client { get; private set; }
        public byte[] Data { get; private set; }
        public int DataLength { get { return Data.Length; } }
    }
    /// <summary>
    /// 监听器接受的连接，可按名称保存数据。
    /// </summary>
    public class TCPListenerClient
    {
        /// <summary>
        /// This has its own lock because the indexer is used from the accept and receive threads as
        /// well as from callers.
        /// </summary>
        private Dictionary<string, object> Values = new Dictionary<string, object>();
        internal Socket Socket;

        public object this[string key]
        {
            get
            {
                object value;
                lock (Values)
                    Values.TryGetValue(key, out value);
                // A missing key leaves value null, so the getter returns null instead of throwing.
                return value;
            }
            set
            {
                lock (Values)
                    Values[key] = value;
            }
        }
    }
    /// <summary>
    /// TCP监听器。
    /// </summary>
    public class TCPListener
    {
        private Socket Socket;
        private List<TCPListenerClient> Clients = new List<TCPListenerClient>();

        public int Port { get; set; }
        public bool IsStarted { get { return Socket != null; } }

        public void Start()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Any, Port));
            // The backlog allows up to 100 pending connections.
            socket.Listen(100);
            Socket = socket;
            new Thread(() => Accept(socket)) { IsBackground = true }.Start();
        }

        private void Accept(Socket socket)
        {
            while (true)
            {
                TCPListenerClient client = new TCPListenerClient();
                try
                {
                    // When Stop closes the listening socket, Accept throws, and the loop ends.
                    client.Socket = socket.Accept();
                }
                catch
                {
                    return;
                }
                client["remoteendpoint"] = client.Socket.RemoteEndPoint;
                // The client is added before AcceptCompleted and before its receive thread starts,
                // so Stop can close it as soon as it is announced.
                lock (Clients)
                    Clients.Add(client);
                if (AcceptCompleted != null)
                    AcceptCompleted(this, new TCPListenerEventArgs(client, new byte[0]));
                TCPFrame.Receive(client.Socket, data =>
                {
                    if (ReceiveCompleted != null)
                        ReceiveCompleted(this, new TCPListenerEventArgs(client, data));
                }, () =>
                {
                    // This runs on the receive thread after TCPFrame has closed the socket. If
                    // Stop holds the lock, it waits until Stop's loop finishes, so the list is
                    // never changed during that iteration.
                    lock (Clients)
                        Clients.Remove(client);
                    if (DisconnectCompleted != null)
                        DisconnectCompleted(this, new TCPListenerEventArgs(client, new byte[0]));
                });
            }
        }

        /// <summary>
        /// 停止监听并关闭所有连接。
        /// </summary>
        public void Stop()
        {
            Socket socket = Socket;
            Socket = null;
            socket.Close();
            lock (Clients)
                foreach (var client in Clients)
                    TCPFrame.Close(client.Socket);
        }

        public void Send(TCPListenerClient client, byte[] data)
        {
            TCPFrame.Send(client.Socket, data);
        }

        /// <summary>
        /// Closes the connection at once. DisconnectCompleted then follows from the receive thread.
        /// </summary>
        public void DisconnectAsync(TCPListenerClient client)
        {
            TCPFrame.Close(client.Socket);
        }

        public event EventHandler<TCPListenerEventArgs> AcceptCompleted;
        public event EventHandler<TCPListenerEventArgs> ReceiveCompleted;
        public event EventHandler<TCPListenerEventArgs> DisconnectCompleted;
    }
}
