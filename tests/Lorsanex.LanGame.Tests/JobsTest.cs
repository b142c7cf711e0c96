/*
 * Integration tests for the LAN game host and client, run across network namespaces through
 * Lan.Run. Each test instance starts a Host in lan-host and records every host and client event as
 * a text line in Events. Expect polls that log, so ordering checks and waits use the same strings.
 * Join connects a client from lan-a or lan-b and waits for its room list. EnterBoth builds the
 * shared two-client setup, and Dispose shuts everything down, ignoring parts already stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Lorsanex.LanGame.Tests
{
    /// <summary>
    /// 主机在lan-host，客户端A在lan-a、B在lan-b，游戏IP为各自的地址。
    /// </summary>
    public class JobsTest : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh Host and log.
        /// </summary>
        private Host Host = new Host();
        private Room One = new Room { Name = "一号" }, Two = new Room { Name = "二号" };
        private List<string> Events = new List<string>();
        private List<Client> Clients = new List<Client>();

        public JobsTest()
        {
            Host.PlayerConnect += (s, e) => Log("host connect " + e.Player.ConnectionIP.Address);
            Host.PlayerAccept += (s, e) => Log("host accept " + e.Player.GameIP + " " + e.Player.Status);
            Host.PlayerTimeout += (s, e) => Log("host timeout " + e.Player.ConnectionIP.Address);
            Host.PlayerDisconnect += (s, e) => Log("host disconnect " + e.Player.ConnectionIP.Address);
            Lan.Run("lan-host", Host.Start);
        }

        public void Dispose()
        {
            // Disconnect and Stop throw InvalidOperationException when already down, and that is
            // ignored so tests that stop things themselves still clean up.
            foreach (var client in Clients)
                try
                {
                    client.Disconnect();
                }
                catch (InvalidOperationException)
                {
                }
            try
            {
                Host.Stop();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Log(string e)
        {
            // Events arrive on library threads, so every read and write of the list takes the
            // lock.
            lock (Events)
                Events.Add(e);
        }

        private bool Seen(string e, int count = 1)
        {
            lock (Events)
                return Events.Count(x => x == e) >= count;
        }

        private void Expect(string e, int count = 1)
        {
            // Fails with the missing line if it has not appeared within Lan.Wait's default 3 s.
            Assert.True(Lan.Wait(() => Seen(e, count)), "no event: " + e);
        }

        private static void Connect(Client client, string side)
        {
            // Each side has its own subnet, which gives both the host address the client dials and
            // the client's own game address.
            string net = side == "a" ? "10.77.1." : "10.77.2.";
            Lan.Run("lan-" + side, () => client.Connect(IPAddress.Parse(net + "1"), IPAddress.Parse(net + "2")));
        }

        private Client Join(string side)
        {
            Client client = new Client();
            client.ConnectSuccess += (s, e) => Log(side + " success");
            client.ConnectDrop += (s, e) => Log(side + " drop");
            client.RoomReceive += (s, e) => Log(side + " rooms");
            client.PlayerEnter += (s, e) => Log(side + " enter " + e.Player.ConnectionIP.Address + " " + e.Player.GameIP);
            client.PlayerLeave += (s, e) => Log(side + " leave " + (e.Player == null ? "null" : e.Player.GameIP.ToString()));
            Clients.Add(client);
            Connect(client, side);
            // Waiting for success before GetRooms, and for rooms before returning, means Rooms is
            // filled when the test uses it.
            Expect(side + " success");
            client.GetRooms();
            Expect(side + " rooms");
            return client;
        }

        /// <summary>
        /// 主机有两个房间，本机玩家在一号；A、B依次进入一号。
        /// </summary>
        private void EnterBoth(out Client a, out Client b)
        {
            Host.AddRoom(One);
            Host.AddRoom(Two);
            // A player added on the host side with the host's lan-a address, so each joining
            // client finds one member already present.
            One.AddPlayer(new HostPlayer(new IPEndPoint(IPAddress.Parse("10.77.1.1"), 6790), IPAddress.Parse("10.77.1.1")));
            // Locals are needed because out parameters cannot be captured by the lambdas below.
            Client x = a = Join("a"), y = b = Join("b");
            Lan.Run("lan-a", () => x.EnterRoom(x.Rooms.Single(r => r.Name == "一号")));
            Expect("a enter 10.77.1.1 10.77.1.1");
            Lan.Run("lan-b", () => y.EnterRoom(y.Rooms.Single(r => r.Name == "一号")));
            // After B enters, B must learn of the host's player and of A, and A must learn of B.
            Expect("b enter 10.77.1.1 10.77.1.1");
            Expect("b enter 10.77.1.2 10.77.1.2");
            Expect("a enter 10.77.2.2 10.77.2.2");
        }

        [Fact]
        public void HostStartsStopsAndStartsAgain()
        {
            Assert.Equal("服务已开始。", Assert.Throws<InvalidOperationException>(() => Host.Start()).Message);
            Client a = Join("a");
            Host.Stop();
            Expect("a drop");
            Assert.Equal("服务未开始。", Assert.Throws<InvalidOperationException>(() => Host.Stop()).Message);
            Lan.Run("lan-host", Host.Start);
            Connect(a, "a");
            // The same Client object reconnects after the host restarts, so success is logged a
            // second time.
            Expect("a success", 2);
        }

        [Fact]
        public void ClientIsAdmittedAndUnconfirmedConnectionTimesOut()
        {
            Assert.Throws<InvalidOperationException>(() => new Client().Disconnect());
            Client a = Join("a");
            Expect("host accept 10.77.1.2 连接成功");
            lock (Events)
                Assert.InRange(Events.IndexOf("host connect 10.77.1.2"), 0, Events.IndexOf("host accept 10.77.1.2 连接成功"));
            Assert.Throws<InvalidOperationException>(() => Connect(a, "a"));

            Socket plain = null;
            // A plain socket that connects but never sends anything to the host.
            Lan.Run("lan-b", () =>
            {
                plain = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                plain.Connect(IPAddress.Parse("10.77.2.1"), 6790);
            });
            using (plain)
            {
                Expect("host connect 10.77.2.2");
                // The host must not time this connection out within 4 s, but must within the next
                // 3 s. It must then close the connection, so the read returns 0 bytes.
                Assert.False(Lan.Wait(() => Seen("host timeout 10.77.2.2"), 4000));
                Expect("host timeout 10.77.2.2");
                plain.ReceiveTimeout = 3000;
                Assert.Equal(0, plain.Receive(new byte[1]));
            }
        }

        [Fact]
        public void MembersHearOfEachOtherAndOfLeavers()
        {
            Client a, b;
            EnterBoth(out a, out b);
            Assert.Equal(new[] { "一号", "二号" }, a.Rooms.Select(r => r.Name).OrderBy(n => n));
            // The count is three: the host's own player plus the two clients.
            Assert.True(Lan.Wait(() => Host.Count == 3));

            b.LeaveRoom(b.CurrentRoom);
            Expect("a leave 10.77.2.2");
            b.Disconnect();
            Expect("host disconnect 10.77.2.2");
            a.LeaveRoom(a.CurrentRoom);
            Lan.Run("lan-a", () => a.EnterRoom(a.Rooms.Single(r => r.Name == "二号")));
            Assert.True(Lan.Wait(() => Two.Count == 1));
            Assert.Equal(2, Host.Count);
            a.GetRooms();
            Expect("a rooms", 2);
            // Leaving and entering must never report a leave without a player.
            Assert.False(Seen("a leave null"));
            Assert.Throws<ArgumentException>(() => a.EnterRoom(new Room()));
        }

        [Fact]
        public void MembersTestEachOtherAndUnansweredTestTimesOut()
        {
            HostPlayer silent = new HostPlayer(new IPEndPoint(IPAddress.Parse("10.77.1.2"), 6790), IPAddress.Parse("10.77.1.2"));
            // A player the host tests but that never answers. It must end as "连接超时" with ping "-",
            // while every real member reaches "连接成功" with a ping ending in "ms".
            Host.TestConnection(silent);
            Client a, b;
            EnterBoth(out a, out b);
            foreach (var player in a.CurrentRoom.Players.Concat(b.CurrentRoom.Players))
            {
                Assert.True(Lan.Wait(() => player.Status == "连接成功"), player.GameIP + " " + player.Status);
                Assert.EndsWith("ms", player.Ping);
            }
            Assert.True(Lan.Wait(() => silent.Status == "连接超时", 7000));
            Assert.Equal("-", silent.Ping);
        }

        [Fact]
        public void KickedAndDisconnectedPlayersLeaveTheRoom()
        {
            Client a, b;
            EnterBoth(out a, out b);
            // KickPlayer must return true for B. B's connection then drops, and both the host and
            // A see B go.
            Assert.True(Host.KickPlayer(One.Players.OfType<HostPlayer>().Single(p => p.GameIP.ToString() == "10.77.2.2")));
            Expect("b drop");
            Expect("host disconnect 10.77.2.2");
            Expect("a leave 10.77.2.2");

            a.Disconnect();
            Expect("host disconnect 10.77.1.2");
            // With both clients gone, only the host's own player remains.
            Assert.True(Lan.Wait(() => Host.Count == 1));
        }

        [Fact]
        public void BroadcastsInRoomReachMembersUntilLeave()
        {
            Client a, b;
            EnterBoth(out a, out b);
            UdpClient game = null;
            // The socket is created inside lan-b so it belongs to that namespace, and it stays
            // usable from the test thread.
            Lan.Run("lan-b", () => game = new UdpClient(47000));
            using (game)
            {
                game.Client.ReceiveTimeout = 3000;
                Broadcast("第一");
                IPEndPoint from = null;
                Assert.Equal("第一", Encoding.UTF8.GetString(game.Receive(ref from)));

                a.LeaveRoom(a.CurrentRoom);
                Broadcast("第二");
                // After A leaves the room, its broadcast no longer reaches B, so the read times
                // out after 3 s with a SocketException.
                Assert.Throws<SocketException>(() => game.Receive(ref from));
            }
        }

        private static void Broadcast(string text)
        {
            Lan.Run("lan-a", () =>
            {
                using (UdpClient game = new UdpClient())
                {
                    game.EnableBroadcast = true;
                    game.Send(Encoding.UTF8.GetBytes(text), new IPEndPoint(IPAddress.Broadcast, 47000));
                }
            });
        }
    }
}
