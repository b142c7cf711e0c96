/*
 * Framed TCP client. Connect blocks until the connection is made, then hands the socket to
 * TCPFrame, whose thread raises ReceiveCompleted for each message and DisconnectCompleted once the
 * connection ends.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Lorsanex.Net.Sockets
{
    public class TCPClientEventArgs : EventArgs
    {
        public TCPClientEventArgs(byte[] data)
        {
            Data = data;
        }
        public byte[] Data { get; private set; }
        public int DataLength { get { return Data.Length; } }
    }
    /// <summary>
    /// TCP客户端。
    /// </summary>
    public class TCPClient
    {
        private Socket Socket;

        /// <summary>
        /// This is true from a successful Connect until Disconnect clears the field.
        /// </summary>
        public bool Connected { get { return Socket != null; } }

        public void Connect(IPEndPoint endPoint)
        {
            Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(endPoint);
            // The field is set only after Connect succeeds, so a failed connect leaves the client
            // unconnected.
            Socket = socket;
            TCPFrame.Receive(socket, data =>
            {
                if (ReceiveCompleted != null)
                    ReceiveCompleted(this, new TCPClientEventArgs(data));
            }, () =>
            {
                // The disconnect event carries an empty array.
                if (DisconnectCompleted != null)
                    DisconnectCompleted(this, new TCPClientEventArgs(new byte[0]));
            });
        }

        public void Send(byte[] data)
        {
            TCPFrame.Send(Socket, data);
        }

        public void Disconnect()
        {
            Socket socket = Socket;
            // The field is swapped to null before closing, so a second Disconnect does nothing.
            Socket = null;
            if (socket != null)
                TCPFrame.Close(socket);
        }

        public event EventHandler<TCPClientEventArgs> ReceiveCompleted;
        public event EventHandler<TCPClientEventArgs> DisconnectCompleted;
    }
}
