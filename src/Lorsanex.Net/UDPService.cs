/*
 * UDP endpoint bound to every interface at Port. Start opens the socket and starts a thread that
 * raises ReceiveCompleted with a copy of each datagram and its sender. Stop closes the socket,
 * which ends that thread. Send blocks until sent, while SendAsync starts the send and returns.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lorsanex.Net.Sockets
{
    public class UDPServiceEventArgs : EventArgs
    {
        public UDPServiceEventArgs(byte[] data, IPEndPoint endPoint)
        {
            Data = data;
            EndPoint = endPoint;
        }
        public byte[] Data { get; private set; }
        public int DataLength { get { return Data.Length; } }
        public IPEndPoint EndPoint { get; private set; }
    }
    /// <summary>
    /// UDP服务，在0.0.0.0:Port上收发数据报。
    /// </summary>
    public class UDPService
    {
        private Socket Socket;

        public int Port { get; set; }

        /// <summary>
        /// 开始服务。
        /// </summary>
        /// <param name="broadcast">是否允许发送广播。</param>
        public void Start(bool broadcast)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // This must be enabled for a send to a broadcast address to succeed.
            socket.EnableBroadcast = broadcast;
            // A Port of 0 lets the system pick a free port.
            socket.Bind(new IPEndPoint(IPAddress.Any, Port));
            Socket = socket;
            new Thread(() => Receive(socket)) { IsBackground = true }.Start();
        }

        private void Receive(Socket socket)
        {
            byte[] buf = new byte[65536];
            while (true)
            {
                // ReceiveFrom fills this in with the sender's address.
                EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                int count;
                try
                {
                    count = socket.ReceiveFrom(buf, ref endPoint);
                }
                catch
                {
                    return;
                }
                // Exceptions from handlers are swallowed so one failing subscriber does not stop
                // reception.
                try
                {
                    // Only count bytes are copied, because the next receive reuses buf.
                    if (ReceiveCompleted != null)
                        ReceiveCompleted(this, new UDPServiceEventArgs(buf.Take(count).ToArray(), (IPEndPoint)endPoint));
                }
                catch
                {
                }
            }
        }

        public void Stop()
        {
            Socket socket = Socket;
            Socket = null;
            if (socket != null)
                socket.Close();
        }

        public void Send(IPEndPoint endPoint, byte[] data)
        {
            Socket.SendTo(data, endPoint);
        }

        public void SendAsync(IPEndPoint endPoint, byte[] data)
        {
            Socket.SendToAsync(data, SocketFlags.None, endPoint);
        }

        public event EventHandler<UDPServiceEventArgs> ReceiveCompleted;
    }
}
