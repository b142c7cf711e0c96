/*
 * Captures UDP traffic through a raw socket on a background thread. Each datagram whose source or
 * destination matches the given address first goes to PreviewSniffe, which can set Handle to drop
 * it, and then to Sniffed. Stop closes the socket, which makes the blocking Receive throw, and the
 * thread then exits.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorsanex.Net.Sockets.Protocol.IP;

namespace Lorsanex.Net.Sockets
{
    public class SnifferEventArgs : EventArgs
    {
        public SnifferEventArgs(byte[] buffer)
        {
            Buffer = buffer;
        }
        /// <summary>
        /// 从IP头开始的数据报。
        /// </summary>
        public byte[] Buffer { get; private set; }
        /// <summary>
        /// 设为true则丢弃该数据报。
        /// </summary>
        public bool Handle { get; set; }
        /// <summary>
        /// The receive loop sets this after parsing and before either event fires.
        /// </summary>
        public IPPacket Packet { get; internal set; }
    }
    /// <summary>
    /// 用原始套接字监听本机收发的UDP数据报（需要root权限）。
    /// </summary>
    public class Sniffer
    {
        private Socket Socket;

        /// <summary>
        /// 开始监听源地址或目的地址为address的数据报。
        /// </summary>
        public void Start(IPAddress address)
        {
            // Each call to Start creates a new socket and thread, and the field keeps only the
            // latest socket for Stop.
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp);
            Socket = socket;
            new Thread(() => Receive(socket, address)) { IsBackground = true }.Start();
        }

        private void Receive(Socket socket, IPAddress address)
        {
            // A 65536-byte buffer holds any IPv4 datagram. The bytes read are copied out because
            // buf is reused on every pass.
            byte[] buf = new byte[65536];
            while (true)
            {
                SnifferEventArgs e;
                try
                {
                    e = new SnifferEventArgs(buf.Take(socket.Receive(buf)).ToArray());
                }
                catch
                {
                    // Any receive error, including the one caused by Stop closing the socket, ends
                    // the loop for good.
                    return;
                }
                e.Packet = new IPPacket(e.Buffer);
                if (!e.Packet.Source.Address.Equals(address) && !e.Packet.Destination.Address.Equals(address))
                    continue;
                if (PreviewSniffe != null)
                    PreviewSniffe(this, e);
                if (e.Handle)
                    continue;
                if (Sniffed != null)
                    Sniffed(this, e);
            }
        }

        public void Stop()
        {
            Socket socket = Socket;
            Socket = null;
            if (socket != null)
                socket.Close();
        }

        public event EventHandler<SnifferEventArgs> PreviewSniffe;
        public event EventHandler<SnifferEventArgs> Sniffed;
    }
}
