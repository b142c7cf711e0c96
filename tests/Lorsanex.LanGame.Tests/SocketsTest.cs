using System.Collections.Generic;
using System.Linq;
using System.Net;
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
            byte[][] messages = { new byte[] { 1 }, Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray(), new byte[] { 2, 3 } };

            listener.Start();
            try
            {
                client.Connect(new IPEndPoint(IPAddress.Loopback, 6790));
                Assert.True(Lan.Wait(() => accepted != null));
                Assert.Equal(IPAddress.Loopback, ((IPEndPoint)accepted["remoteendpoint"]).Address);
                foreach (var message in messages)
                {
                    client.Send(message);
                    listener.Send(accepted, message);
                }
                Assert.True(Lan.Wait(() => atHost.Count == 3 && atClient.Count == 3));
                Assert.Equal(messages, atHost);
                Assert.Equal(messages, atClient);

                listener.DisconnectAsync(accepted);
                Assert.True(Lan.Wait(() => hostEnded && clientEnded));
            }
            finally
            {
                listener.Stop();
                client.Disconnect();
            }
        }
    }
}
