/*
 * Runs the host side of the LAN game: a TCP listener on port 6790 carries control messages, and a
 * UDP service on port 6791 carries address checks and ConnectionTest probes. Each accepted
 * connection gets a HostPlayer stored under the client's "player" key, which OnReceive and
 * OnDisconnect read back. The client sends its game address (0x00) and must echo the ID returned
 * over UDP (0x01) within five seconds; after that it can list (0x02), join (0x03) or leave (0x04)
 * rooms, and each join or leave is announced to the other members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lorsanex.Net.Sockets;
using System.Net;
using Lorsanex.Net.Sockets.Protocol.IP;
using System.Threading;

namespace Lorsanex.LanGame
{
    /// <summary>
    /// Carries the HostPlayer that a Host event concerns.
    /// </summary>
    public class HostEventArgs : EventArgs
    {
        public HostEventArgs(HostPlayer player)
        {
            Player = player;
        }
        public HostPlayer Player { get; private set; }
    }
    public class Host
    {
        private TCPListener Socket;
        private UDPService UDP;
        private List<HostPlayer> CustomPlayers;

        private ConnectionTest Test;

        public Host()
        {
            Rooms = new HashSet<Room>();
            CustomPlayers = new List<HostPlayer>();
            Socket = new TCPListener();
            Socket.Port = 6790;
            Socket.AcceptCompleted += OnAccept;
            Socket.ReceiveCompleted += OnReceive;
            Socket.DisconnectCompleted += OnDisconnect;
            UDP = new UDPService();
            UDP.Port = 6791;
            Test = new ConnectionTest(UDP);
        }
        /// <summary>
        /// Returns false only when DisconnectAsync throws.
        /// </summary>
        public bool KickPlayer(HostPlayer player)
        {
            if (player == null)
                throw new ArgumentNullException("player");
            try
            {
                Socket.DisconnectAsync(player.Client);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public int Count
        {
            get
            {
                // Counts players across all rooms; players who are not in a room are not included.
                return Rooms.Sum(r => r.Count);
            }
        }

        public void Start()
        {
            if (Socket.IsStarted)
                throw new InvalidOperationException("服务已开始。");
            Socket.Start();
            UDP.Start(false);
        }
        public void Stop()
        {
            if (!Socket.IsStarted)
                throw new InvalidOperationException("服务未开始。");
            // Errors from stopping the listener are ignored, so the UDP service is still stopped.
            try
            {
                Socket.Stop();
            }
            catch
            {
            }
            UDP.Stop();
        }

        private void OnAccept(object sender, TCPListenerEventArgs e)
        {
            HostPlayer player = new HostPlayer();
            player.Client = e.Client;
            player.ConnectionIP = (IPEndPoint)e.Client["remoteendpoint"];
            player.Status = "等待连接";
            e.Client["player"] = player;

            // Nothing signals ar, so OnTimeout always runs once, 5000 ms after the connection is
            // accepted.
            AutoResetEvent ar = new AutoResetEvent(false);
            ThreadPool.RegisterWaitForSingleObject(ar, OnTimeout, player, 5000, true);

            if (PlayerConnect != null)
                PlayerConnect(this, new HostEventArgs(player));
        }
        private void OnTimeout(object state, bool timeout)
        {
            HostPlayer player = (HostPlayer)state;
            // An accepted player is left alone; otherwise the connection is dropped, disconnect
            // errors are ignored, and PlayerTimeout is raised.
            if (!player.Accepted)
            {
                try
                {
                    Socket.DisconnectAsync(player.Client);
                }
                catch
                {
                }
                if (PlayerTimeout != null)
                    PlayerTimeout(this, new HostEventArgs(player));
            }
        }

        private void OnReceive(object sender, TCPListenerEventArgs e)
        {
            HostPlayer player = (HostPlayer)e.Client["player"];
            switch (e.Data[0])
            {
                case 0x00: //客户端提供地址
                    // The payload is a 4-byte IPv4 address. The player's ID is sent by UDP to that
                    // address, and the 0x01 handler expects that same ID back.
                    if (e.DataLength != 5)
                        break;
                    player.GameIP = new IPAddress(e.Data.Skip(1).ToArray());
                    UDP.Send(new IPEndPoint(player.GameIP, 6791), player.ID.ToByteArray());
                    break;
                case 0x01: //客户端批准
                    // The bytes after the type byte form the 16-byte ID. A matching ID marks the
                    // player accepted, which stops OnTimeout from dropping it, and a single 0x01
                    // byte is sent back.
                    Guid playerID = new Guid(e.Data.Skip(1).ToArray());
                    if (playerID != player.ID)
                        break;
                    Socket.Send(player.Client, new byte[] { 0x01 });
                    player.Status = "连接成功";
                    player.Accepted = true;
                    if (PlayerAccept != null)
                        PlayerAccept(this, new HostEventArgs(player));
                    break;
                case 0x02: //房间列表
                    if (e.DataLength != 1)
                        break;
                    // The reply is 0x02 followed, for each room, by its 16-byte ID, a 4-byte name
                    // length in machine byte order and the UTF-8 name; a room named "ab" adds 16 +
                    // 4 + 2 = 22 bytes.
                    List<byte> list = new List<byte>();
                    list.Add(0x02);
                    foreach (var item in Rooms)
                    {
                        list.AddRange(item.ID.ToByteArray());
                        byte[] name = Encoding.UTF8.GetBytes(item.Name);
                        list.AddRange(BitConverter.GetBytes(name.Length));
                        list.AddRange(name);
                    }
                    Socket.Send(player.Client, list.ToArray());
                    break;
                case 0x03: //加入
                    if (e.DataLength != 17)
                        break;
                    // The payload is the 16-byte room ID; an unknown ID is ignored.
                    Guid id = new Guid(e.Data.Skip(1).ToArray());
                    var room = Rooms.SingleOrDefault(r => r.ID == id);
                    if (room == null)
                        break;
                    player.Room = room;
                    // Members are exchanged before AddPlayer, so the joiner is not sent its own
                    // entry; players without a Client get no messages.
                    foreach (var p in room.Players)
                    {
                        var t = (HostPlayer)p;
                        SendPlayerEnter(player, t);
                        if (t.Client != null)
                            SendPlayerEnter(t, player);
                    }
                    room.AddPlayer(player);
                    break;
                case 0x04: //离开
                    if (e.DataLength != 1)
                        break;
                    if (player.Room == null)
                        break;
                    // The player is removed before notifying, so only the remaining members hear
                    // about the leave.
                    player.Room.RemovePlayer(player);
                    foreach (var p in player.Room.Players)
                    {
                        var t = (HostPlayer)p;
                        if (t.Client != null)
                            SendPlayerLeave(t, player);
                    }
                    player.Room = null;
                    break;
            }
        }

        private void OnDisconnect(object sender, TCPListenerEventArgs e)
        {
            HostPlayer player = (HostPlayer)e.Client["player"];
            // A dropped player who is still in a room is removed and announced to the remaining
            // members, as with 0x04.
            if (player.Room != null)
            {
                player.Room.RemovePlayer(player);
                foreach (var p in player.Room.Players)
                {
                    var t = (HostPlayer)p;
                    if (t.Client != null)
                        SendPlayerLeave(t, player);
                }
            }
            if (PlayerDisconnect != null)
                PlayerDisconnect(this, new HostEventArgs(player));
        }
        /// <summary>
        /// Tells oldPlayer about targetPlayer in 11 bytes: 0x03, the 4-byte connection address, its
        /// 2-byte port in machine byte order, and the 4-byte game address. Both addresses must be
        /// IPv4 and GameIP must already be set.
        /// </summary>
        private void SendPlayerEnter(HostPlayer oldPlayer, HostPlayer targetPlayer)
        {
            byte[] buf = new byte[11];
            buf[0] = 0x03;
            targetPlayer.ConnectionIP.Address.GetAddressBytes().CopyTo(buf, 1);
            BitConverter.GetBytes((ushort)targetPlayer.ConnectionIP.Port).CopyTo(buf, 5);
            targetPlayer.GameIP.GetAddressBytes().CopyTo(buf, 7);
            Socket.Send(oldPlayer.Client, buf);
        }
        /// <summary>
        /// Uses the same layout without the game address, 7 bytes in all; the connection endpoint
        /// identifies who left.
        /// </summary>
        private void SendPlayerLeave(HostPlayer oldPlayer, HostPlayer targetPlayer)
        {
            byte[] buf = new byte[7];
            buf[0] = 0x04;
            targetPlayer.ConnectionIP.Address.GetAddressBytes().CopyTo(buf, 1);
            BitConverter.GetBytes((ushort)targetPlayer.ConnectionIP.Port).CopyTo(buf, 5);
            Socket.Send(oldPlayer.Client, buf);
        }

        public void TestConnection(HostPlayer player)
        {
            Test.Test(player);
        }

        public event EventHandler<HostEventArgs> PlayerConnect;

        public event EventHandler<HostEventArgs> PlayerAccept;

        public event EventHandler<HostEventArgs> PlayerDisconnect;

        /// <summary>
        /// Raised only for players who were not accepted within the 5000 ms window.
        /// </summary>
        public event EventHandler<HostEventArgs> PlayerTimeout;

        /// <summary>
        /// Rooms is a HashSet, so adding the same Room instance twice has no effect.
        /// </summary>
        public void AddRoom(Room room)
        {
            Rooms.Add(room);
        }
        public void RemoveRoom(Room room)
        {
            Rooms.Remove(room);
        }
        private HashSet<Room> Rooms;
    }
}
