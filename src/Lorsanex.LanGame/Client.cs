/*
 * Runs the client side of a LAN game relay: a TCP link to the server on port 6790 carries framed
 * commands and replies, and a UDP service on port 6791 is shared by the connection tester and the
 * data hook. Every TCP frame starts with a type byte. Outgoing, 0 announces the game IP, 1 relays
 * a datagram, 2 asks for rooms, 3 enters a room and 4 leaves it. Incoming, 1 acknowledges the
 * connection, 2 returns rooms, 3 reports a joining player and 4 a leaving one. Calls must go
 * Connect, then GetRooms, then EnterRoom with a room from the received list.
 */
using Lorsanex.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lorsanex.LanGame
{
    public class Client
    {
        /// <summary>
        /// Carries every command to the server and raises OnReceive and OnDisconnect.
        /// </summary>
        private TCPClient Socket;
        private UDPService UDP;

        private ConnectionTest Test;
        /// <summary>
        /// 数据挂钩
        /// </summary>
        private DataHook Hook;

        /// <summary>
        /// 创建一个客户端。
        /// </summary>
        public Client()
        {
            Socket = new TCPClient();
            UDP = new UDPService();
            // Local UDP port; the server's TCP port, 6790, is fixed in Connect.
            UDP.Port = 6791;
            // The tester and the hook below are both built over this one UDP service.
            Test = new ConnectionTest(UDP);
            Socket.ReceiveCompleted += OnReceive;
            Socket.DisconnectCompleted += OnDisconnect;
            UDP.ReceiveCompleted += OnUDPReceive;
            Hook = new DataHook(UDP);
        }

        /// <summary>
        /// 连接服务器。
        /// </summary>
        /// <param name="serverIP">服务器IP。</param>
        /// <param name="gameIP">局域网游戏IP。</param>
        public void Connect(IPAddress serverIP, IPAddress gameIP)
        {
            if (Socket.Connected)
                throw new InvalidOperationException("已连接服务器。");

            Socket.Connect(new IPEndPoint(serverIP, 6790));
            UDP.Start(false);
            byte[] data = new byte[5];
            // Only an IPv4 address fits; an IPv6 address yields 16 bytes, and CopyTo throws
            // ArgumentException.
            gameIP.GetAddressBytes().CopyTo(data, 1);
            Socket.Send(data);
        }

        /// <summary>
        /// 断开服务器连接。
        /// </summary>
        public void Disconnect()
        {
            if (!Socket.Connected)
                throw new InvalidOperationException("未连接服务器。");
            if (Hook != null)
                Hook.Room = null;
            CurrentRoom = null;
            // With Rooms cleared, EnterRoom needs a fresh room list after reconnecting.
            Rooms = null;
            UDP.Stop();
            Socket.Disconnect();
        }

        private void OnUDPReceive(object sender, UDPServiceEventArgs e)
        {
            // Only datagrams of exactly 16 bytes are forwarded; any other size is dropped.
            if (e.DataLength == 16)
            {
                // Relay frame: type byte 1 followed by the 16 datagram bytes, 17 bytes in all.
                byte[] data = new byte[17];
                data[0] = 0x1;
                e.Data.Take(16).ToArray().CopyTo(data, 1);
                Socket.Send(data);
            }
        }

        private void OnReceive(object sender, TCPClientEventArgs e)
        {
            // Dispatches on the type byte; codes other than 1 to 4 are ignored.
            switch (e.Data[0])
            {
                case 0x1:
                    if (ConnectSuccess != null)
                        ConnectSuccess(this, null);
                    break;
                case 0x2:
                    // Room list body: repeated records of a 16-byte GUID, a 4-byte Int32 name
                    // length in machine byte order, then that many UTF-8 bytes. One room named
                    // "abc" makes DataLength 24, and index moves 1, 17, 21, 24.
                    List<Room> roomlist = new List<Room>();
                    int index = 1;
                    while (index < e.DataLength)
                    {
                        // Fewer than 20 bytes left cannot hold a GUID and a length, so parsing
                        // stops and the rooms read so far are kept.
                        if (e.DataLength - index < 20)
                            break;
                        Room room = new Room();
                        room.ID = new Guid(e.Data.Skip(index).Take(16).ToArray());
                        index += 16;
                        int length = BitConverter.ToInt32(e.Data, index);
                        index += 4;
                        // A negative length, or one running past the data, also ends parsing
                        // without adding this room.
                        if (length < 0 || length > e.DataLength - index)
                            break;
                        room.Name = Encoding.UTF8.GetString(e.Data.Skip(index).Take(length).ToArray());
                        index += length;
                        roomlist.Add(room);
                    }
                    // The array is replaced, so rooms from an earlier list no longer pass
                    // EnterRoom's reference check.
                    Rooms = roomlist.ToArray();
                    if (RoomReceive != null)
                        RoomReceive(this, null);
                    break;
                case 0x3:
                    // Player frame: bytes 1 to 4 hold the IPv4 address, bytes 5 and 6 the port in
                    // machine byte order, and bytes 7 to 10 the game address.
                    ClientPlayer p = new ClientPlayer();
                    p.Status = "未测试";
                    p.ConnectionIP = new IPEndPoint(new IPAddress(e.Data.Skip(1).Take(4).ToArray()), BitConverter.ToUInt16(e.Data.Skip(5).Take(2).ToArray(), 0));
                    p.GameIP = new IPAddress(e.Data.Skip(7).Take(4).ToArray());
                    // CurrentRoom must have been set by EnterRoom, otherwise this throws
                    // NullReferenceException.
                    CurrentRoom.AddPlayer(p);
                    if (PlayerEnter != null)
                        PlayerEnter(this, new ClientEventArgs(p));
                    // The player is added and announced before its connection test starts.
                    TestConnection(p);
                    break;
                case 0x4:
                    // The leave frame carries the same address and port as the player frame; only
                    // the first two bytes from offset 5 form the port.
                    IPEndPoint ip = new IPEndPoint(new IPAddress(e.Data.Skip(1).Take(4).ToArray()), BitConverter.ToUInt16(e.Data.Skip(5).ToArray(), 0));
                    // IPEndPoint equality compares address and port. No match gives null, which
                    // RemovePlayer leaves without effect, and more than one match throws.
                    Player player = CurrentRoom.Players.SingleOrDefault(a => object.Equals(a.ConnectionIP, ip));
                    CurrentRoom.RemovePlayer(player);
                    if (PlayerLeave != null)
                        PlayerLeave(this, new ClientEventArgs((ClientPlayer)player));
                    break;
            }
        }

        private void OnDisconnect(object sender, TCPClientEventArgs e)
        {
            // Cleanup errors are swallowed so that ConnectDrop is still raised; unlike Disconnect,
            // this path keeps Rooms.
            try
            {
                CurrentRoom = null;
                if (Hook != null)
                    Hook.Room = null;
                UDP.Stop();
                Socket.Disconnect();
            }
            catch
            {
            }
            if (ConnectDrop != null)
                ConnectDrop(this, null);
        }

        /// <summary>
        /// 进入房间。
        /// </summary>
        /// <param name="room">房间。</param>
        public void EnterRoom(Room room)
        {
            if (!Socket.Connected)
                throw new InvalidOperationException("未连接主机。");
            if (room == null)
                return;
            // Rooms.Contains compares references, so the room must be an instance from the latest
            // list; before any list arrives, Rooms is null and this throws ArgumentNullException.
            if (!Rooms.Contains(room))
                throw new ArgumentException("房间不属于该主机。");
            CurrentRoom = room;
            // Enter frame: type byte 3 and the 16 GUID bytes. CurrentRoom is set before sending,
            // so player frames in reply find a room to fill.
            byte[] data = new byte[17];
            data[0] = 3;
            room.ID.ToByteArray().CopyTo(data, 1);
            Socket.Send(data);
            Hook.Room = room;
        }

        /// <summary>
        /// 离开房间。
        /// </summary>
        /// <param name="room">房间。</param>
        public void LeaveRoom(Room room)
        {
            if (!Socket.Connected)
                throw new InvalidOperationException("未连接主机。");
            // A room other than the current one is ignored, and no leave frame goes out.
            if (room != CurrentRoom)
                return;
            // The leave frame is the lone type byte 4 and names no room.
            byte[] data = new byte[1];
            data[0] = 4;
            Socket.Send(data);
            CurrentRoom = null;
            Hook.Room = null;
        }

        /// <summary>
        /// 获取房间。
        /// </summary>
        public void GetRooms()
        {
            // The reply comes back through OnReceive as type 2 and raises RoomReceive.
            byte[] data = new byte[1];
            data[0] = 2;
            Socket.Send(data);
        }

        /// <summary>
        /// 主机房间列表。
        /// </summary>
        public Room[] Rooms { get; private set; }

        /// <summary>
        /// 玩家加入时发生。
        /// </summary>
        public event EventHandler<ClientEventArgs> PlayerEnter;
        /// <summary>
        /// 玩家离开时发生。
        /// </summary>
        public event EventHandler<ClientEventArgs> PlayerLeave;
        /// <summary>
        /// 已成功连接到主机时发生。
        /// </summary>
        public event EventHandler ConnectSuccess;
        /// <summary>
        /// 已断开连接时发生。
        /// </summary>
        public event EventHandler ConnectDrop;
        /// <summary>
        /// 接收到主机房间列表时发生。
        /// </summary>
        public event EventHandler RoomReceive;

        /// <summary>
        /// 当前房间。
        /// </summary>
        public Room CurrentRoom { get; private set; }

        /// <summary>
        /// 测试指定玩家的连接。
        /// </summary>
        /// <param name="player">玩家。</param>
        public void TestConnection(Player player)
        {
            // Runs the test over the UDP service that the hook also uses.
            Test.Test(player);
        }
    }
}
