/*
 * Command-line demo of the LAN game library, where Main picks host or client mode from the
 * arguments or prints usage. Host mode adds one room per remaining argument, prints each of the
 * four player events with the current player count, and waits on the console before stopping the
 * host. Client mode asks for the room list once the connection succeeds, prints player arrivals
 * and status or ping changes, and turns typed "enter NAME" and "leave" lines into room calls.
 */
using System;
using System.Linq;
using System.Net;

namespace Lorsanex.LanGame.Example
{
    /// <summary>
    /// 示例：host ROOM... 开主机；client SERVERIP GAMEIP 连接主机，再输入 enter NAME、leave、quit。
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Host mode needs at least one room name, so "host" alone falls through to the usage
            // line. IPAddress.Parse throws on a malformed address.
            if (args.Length > 1 && args[0] == "host")
                RunHost(args.Skip(1).ToArray());
            else if (args.Length == 3 && args[0] == "client")
                RunClient(IPAddress.Parse(args[1]), IPAddress.Parse(args[2]));
            else
                Console.WriteLine("用法: host ROOM... | client SERVERIP GAMEIP");
        }

        private static void RunHost(string[] names)
        {
            Host host = new Host();
            foreach (var name in names)
                host.AddRoom(new Room { Name = name });
            // This local factory returns a handler labelled with what. host.Count is read when the
            // event fires, not when the handler is built.
            EventHandler<HostEventArgs> print(string what) => (s, e) =>
                Console.WriteLine("{0} {1} {2}，房间内玩家 {3}", what, e.Player.ConnectionIP, e.Player.GameIP, host.Count);
            host.PlayerConnect += print("玩家连接");
            host.PlayerAccept += print("玩家接受");
            host.PlayerTimeout += print("玩家超时");
            host.PlayerDisconnect += print("玩家断开");
            host.Start();
            Console.WriteLine("主机已开始，quit 停止。");
            string line;
            // The lines read here are ignored, so the loop only waits. Closed input makes ReadLine
            // return null, which ends the loop just like "quit".
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
            }
            host.Stop();
        }

        private static void RunClient(IPAddress serverIP, IPAddress gameIP)
        {
            Client client = new Client();
            client.ConnectSuccess += (s, e) => client.GetRooms();
            client.RoomReceive += (s, e) => Console.WriteLine("房间: " + string.Join(", ", client.Rooms.Select(r => r.Name)));
            client.PlayerEnter += (s, e) =>
            {
                Player p = e.Player;
                Console.WriteLine("玩家进入 {0} {1}", p.ConnectionIP, p.GameIP);
                // Each entering player gets its own handler, which reports only Status and Ping
                // changes.
                p.PropertyChanged += (o, a) =>
                {
                    if (a.PropertyName == "Status" || a.PropertyName == "Ping")
                        Console.WriteLine("玩家 {0} {1} {2}", p.GameIP, p.Status, p.Ping);
                };
            };
            client.PlayerLeave += (s, e) => Console.WriteLine("玩家离开 {0}", e.Player == null ? null : e.Player.ConnectionIP);
            client.ConnectDrop += (s, e) => Console.WriteLine("连接断开");
            client.Connect(serverIP, gameIP);
            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                try
                {
                    if (line.StartsWith("enter "))
                    {
                        // "enter " is six characters long, so "enter lobby" looks up exactly
                        // "lobby". The match is exact and case-sensitive.
                        Room room = client.Rooms.FirstOrDefault(r => r.Name == line.Substring(6));
                        if (room == null)
                            Console.WriteLine("没有该房间。");
                        else
                            client.EnterRoom(room);
                    }
                    else if (line == "leave")
                        client.LeaveRoom(client.CurrentRoom);
                }
                catch (Exception e)
                {
                    // Errors from one command are printed so the loop keeps reading input.
                    Console.WriteLine(e.Message);
                }
            }
            try
            {
                // Disconnect throws InvalidOperationException when there is no connection, as the
                // tests check for a client that never connected. That case is ignored on exit.
                client.Disconnect();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
