/*
 * Relays local LAN broadcasts to remote room members. Assigning Room tears down any running
 * sniffers and, for a non-null room, starts one Sniffer per local IPv4 address. PreviewSniffe
 * flags packets to skip. Sniffed resends broadcast UDP payloads that come from this machine to
 * each room player's GameIP through the shared UDPService, keeping the original destination port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorsanex.Net.Sockets;
using System.Net;

namespace Lorsanex.LanGame
{
    public class DataHook
    {
        private Sniffer[] Sniffers;
        private List<long> HostValues;

        private UDPService UDP;
        private Room _Room;
        public Room Room
        {
            get
            {
                return _Room;
            }
            set
            {
                _Room = value;

                // The old sniffers are stopped and unhooked first, so handlers from the previous
                // room do not keep firing.
                if (Sniffers != null)
                {
                    for (int i = 0; i < Sniffers.Length; i++)
                    {
                        Sniffers[i].Stop();
                        Sniffers[i].PreviewSniffe -= PreviewSniffe;
                        Sniffers[i].Sniffed -= Sniffed;
                    }
                    Sniffers = null;
                }
                if (value != null)
                {
                    var hosts = Dns.Resolve(Dns.GetHostName()).AddressList.Where(h => h.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
                    // The addresses are kept as their numeric Address values so that Sniffed can
                    // match a packet's source against the local interfaces.
                    HostValues = hosts.Select(h => h.Address).ToList();
                    Sniffers = new Sniffer[hosts.Length];
                    for (int i = 0; i < hosts.Length; i++)
                    {
                        Sniffers[i] = new Sniffer();
                        Sniffers[i].PreviewSniffe += PreviewSniffe;
                        Sniffers[i].Sniffed += Sniffed;
                        try
                        {
                            // A sniffer that fails to start stays in the array unstarted, while
                            // the other interfaces still work.
                            Sniffers[i].Start(hosts[i]);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        public DataHook(UDPService udp)
        {
            if (udp == null)
                throw new ArgumentNullException("udp");
            UDP = udp;
        }

        private void PreviewSniffe(object sender, SnifferEventArgs e)
        {
            if (Room == null)
                e.Handle = true;
            // Byte 9 of an IPv4 header is the protocol field, so anything other than UDP is
            // flagged.
            if (e.Buffer[9] != (byte)System.Net.Sockets.ProtocolType.Udp)
                e.Handle = true;
        }

        private void Sniffed(object sender, SnifferEventArgs e)
        {
            try
            {
                if (!HostValues.Contains(e.Packet.Source.Address.Address))
                    return;
                if (!e.Packet.Destination.Address.Equals(IPAddress.Broadcast))
                    return;
                foreach (var p in Room.Players)
                {
                    UDP.SendAsync(new IPEndPoint(p.GameIP, e.Packet.Destination.Port), e.Packet.Data);
                }
            }
            catch
            {
            }
        }
    }
}
