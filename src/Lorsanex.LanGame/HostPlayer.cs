/*
 * Host-side player record: the TCP client and current room used by Host, plus whether the player
 * has finished the acceptance handshake.
 */
using System.Net;
using Lorsanex.Net.Sockets;

namespace Lorsanex.LanGame
{
    public class HostPlayer : ClientPlayer
    {
        internal TCPListenerClient Client;
        internal Room Room;

        /// <summary>
        /// 未经连接建立的玩家数据
        /// </summary>
        public HostPlayer()
        {
        }
        /// <summary>
        /// 已经建立连接的玩家
        /// </summary>
        public HostPlayer(IPEndPoint connectionIP, IPAddress gameIP)
        {
            ConnectionIP = connectionIP;
            GameIP = gameIP;
            // Such a player has no Client, so Host sends it no room messages.
            Accepted = true;
        }
        public bool Accepted { get; internal set; }
    }
}
