/*
 * Loopback tests of the framed TCP layer. The first sends three messages each way between a
 * TCPListener and a TCPClient. It checks they arrive whole, separate and in order, and that
 * closing the accepted side ends both connections. The second checks that a header announcing an
 * oversized message makes the listener drop the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lorsanex.Net.Sockets;
using Xunit;

namespace Lorsanex.LanGame.Tests
{
    public class SocketsTest
    {
        [Fact]
        public void MessagesArriveWholeSeparateAndInOrderUntilDisconnect()
        {
            TCPListener listener = new TCPListener();
            listener.Port = 6790;
            TCPClient client = new TCPClient();
            TCPListenerClient accepted = null;
            List<byte[]> atHost = new List<byte[]>(), atClient = new List<byte[]>();
            bool hostEnded = false, clientEnded = false;
            listener.AcceptCompleted += (s, e) => accepted = e.Client;
            listener.ReceiveCompleted += (s, e) => atHost.Add(e.Data.Take(e.DataLength).ToArray());
            listener.DisconnectCompleted += (s, e) => hostEnded = true;
            client.ReceiveCompleted += (s, e) => atClient.Add(e.Data.Take(e.DataLength).ToArray());
            client.DisconnectCompleted += (s, e) => clientEnded = true;
            // The messages are 1, 100000 and 2 bytes long, with byte values in the large one
            // wrapping through 0 to 255. The large one may take several socket reads but must
            // still arrive as a single message.
            byte[][] messages = { new byte[] { 1 }, Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray(), new byte[] { 2, 3 } };

            listener.Start();
            try
            {
                client.Connect(new IPEndPoint(IPAddress.Loopback, 6790));
                Assert.True(Lan.Wait(() => accepted != null));
                // The listener stores the peer endpoint under this key when it accepts.
                Assert.Equal(IPAddress.Loopback, ((IPEndPoint)accepted["remoteendpoint"]).Address);
                foreach (var message in messages)
                {
                    client.Send(message);
                    listener.Send(accepted, message);
                }
                Assert.True(Lan.Wait(() => atHost.Count == 3 && atClient.Count == 3));
                Assert.Equal(messages, atHost);
                Assert.Equal(messages, atClient);

                // Closing the accepted socket ends the host's receive thread, and the client sees
                // the close, so both disconnect events fire.
                listener.DisconnectAsync(accepted);
                Assert.True(Lan.Wait(() => hostEnded && clientEnded));
            }
            finally
            {
                listener.Stop();
                client.Disconnect();
            }
        }

        [Fact]
        public void AHeaderAnnouncingAnOversizedMessageClosesTheConnection()
        {
            TCPListener listener = new TCPListener();
            listener.Port = 6790;
            bool ended = false;
            listener.DisconnectCompleted += (s, e) => ended = true;
            listener.Start();
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Connect(IPAddress.Loopback, 6790);
                    // 0x40000000 is 1,073,741,824, which is above MaxLength's 1,048,576. Read
                    // therefore returns null before allocating, and the listener closes the
                    // connection.
                    socket.Send(BitConverter.GetBytes(0x40000000));
                    Assert.True(Lan.Wait(() => ended));
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
