/*
 * Measures reachability and latency to players over UDP, and also answers probes that other
 * machines send. Test sends a 24-byte probe to the player's GameIP on port 6791 and registers a
 * 5-second wait on the player's ResetEvent. OnReceive either completes a pending probe or echoes
 * an unknown one back unchanged, and Timeout ends the wait in both cases. Players holds pending
 * probes by ID under a lock, and a second Test for a player that is still pending returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lorsanex.Net.Sockets;
using System.Threading;

namespace Lorsanex.LanGame
{
    public class ConnectionTest
    {
        private UDPService UDP;
        private Dictionary<Guid, Player> Players;
        public ConnectionTest(UDPService udp)
        {
            if (udp == null)
                throw new ArgumentNullException("udp");
            Players = new Dictionary<Guid, Player>();
            UDP = udp;
            udp.ReceiveCompleted += OnReceive;
        }

        private void OnReceive(object sender, UDPServiceEventArgs e)
        {
            if (e.DataLength == 24)
            {
                // Probe layout: bytes 0-15 hold the player ID and bytes 16-23 hold the sender's
                // DateTime in binary form.
                Guid id = new Guid(e.Data.Take(16).ToArray());
                bool contained;
                lock (Players)
                    contained = Players.ContainsKey(id);
                if (contained)
                {
                    Player p;
                    lock (Players)
                        p = Players[id];
                    p.ResetEvent.Set();
                    p.Status = "连接成功";
                    DateTime time = DateTime.FromBinary(BitConverter.ToInt64(e.Data, 16));
                    // The timestamp is the prober's own, echoed back, so half the round trip is
                    // reported: a probe sent at T and seen again at T+40 ms gives "20ms".
                    p.Ping = (int)((DateTime.Now - time).TotalMilliseconds / 2) + "ms";
                }
                else
                    UDP.SendAsync(e.EndPoint, e.Data.Take(24).ToArray());
            }
        }

        public void Test(Player player)
        {
            if (player == null)
                throw new ArgumentNullException("player");
            lock (Players)
                if (Players.ContainsValue(player))
                    return;
            byte[] buf = new byte[24];
            player.ID.ToByteArray().CopyTo(buf, 0);
            DateTime time = DateTime.Now;
            BitConverter.GetBytes(time.ToBinary()).CopyTo(buf, 16);
            lock (Players)
                Players.Add(player.ID, player);
            player.ResetEvent = new AutoResetEvent(false);
            ThreadPool.RegisterWaitForSingleObject(player.ResetEvent, Timeout, player, 5000, true);
            UDP.SendAsync(new System.Net.IPEndPoint(player.GameIP, 6791), buf);
        }
        private void Timeout(object state, bool timeout)
        {
            Player p = (Player)state;
            p.ResetEvent = null;
            if (timeout)
            {
                p.Status = "连接超时";
                p.Ping = "-";
            }
            // Removing the entry in both cases lets Test probe this player again.
            lock (Players)
                Players.Remove(p.ID);
        }
    }
}
