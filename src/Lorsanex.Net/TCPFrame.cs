/*
 * Length-prefixed messaging over TCP. Send writes a 4-byte length followed by the data. Receive
 * runs a thread that reads a length and then exactly that many bytes, delivering messages in
 * order. A failed read, a closed peer or an oversized length ends the loop, after which the socket
 * is closed and end runs once.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Lorsanex.Net.Sockets
{
    /// <summary>
    /// TCP消息帧：每条消息前加4字节长度，一次发送对应一次接收。发送失败或收到的长度超过MaxLength则关闭连接。
    /// </summary>
    internal static class TCPFrame
    {
        /// <summary>
        /// 0x100000 is 1,048,576 bytes.
        /// </summary>
        public const int MaxLength = 0x100000;

        public static void Send(Socket socket, byte[] data)
        {
            byte[] buf = new byte[data.Length + 4];
            // The length uses BitConverter's byte order, and the receiving side decodes it with
            // BitConverter.ToInt32.
            BitConverter.GetBytes(data.Length).CopyTo(buf, 0);
            data.CopyTo(buf, 4);
            try
            {
                // The lock stops frames sent from different threads from interleaving on the
                // stream.
                lock (socket)
                    socket.Send(buf);
            }
            catch
            {
                Close(socket);
            }
        }

        /// <summary>
        /// 在新线程上按顺序接收消息，连接结束后关闭连接并调用end。
        /// </summary>
        public static void Receive(Socket socket, Action<byte[]> receive, Action end)
        {
            new Thread(() =>
            {
                try
                {
                    byte[] head;
                    while ((head = Read(socket, 4)) != null)
                    {
                        // A negative length throws when the array is allocated, and the catch
                        // below then closes the connection.
                        byte[] data = Read(socket, BitConverter.ToInt32(head, 0));
                        if (data == null)
                            break;
                        receive(data);
                    }
                }
                catch
                {
                }
                Close(socket);
                end();
            }) { IsBackground = true }.Start();
        }

        private static byte[] Read(Socket socket, int length)
        {
            if (length > MaxLength)
                return null;
            byte[] buf = new byte[length];
            for (int index = 0; index < length; )
            {
                // Receive may return fewer bytes than requested, so the loop runs until all length
                // bytes have arrived. A return of 0 means the peer closed.
                int count = socket.Receive(buf, index, length - index, SocketFlags.None);
                if (count == 0)
                    return null;
                index += count;
            }
            return buf;
        }

        public static void Close(Socket socket)
        {
            try
            {
                // Shutdown throws on a socket that is already closed or not connected. The error
                // is ignored so Close still runs.
                socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }
            socket.Close();
        }
    }
}
