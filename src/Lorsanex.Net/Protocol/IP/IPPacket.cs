/*
 * Parses a raw IPv4 datagram that carries UDP: addresses come from the IP header, ports from the
 * UDP header, and the payload follows it.
 */
using System.Linq;
using System.Net;

namespace Lorsanex.Net.Sockets.Protocol.IP
{
    /// <summary>
    /// IPv4上的UDP数据报。
    /// </summary>
    public class IPPacket
    {
        /// <summary>
        /// 从IP头开始解析数据报。
        /// </summary>
        public IPPacket(byte[] buffer)
        {
            // The low nibble of byte 0 counts 32-bit header words, so 0x45 gives 5 × 4 = 20 bytes.
            // Ports are read big-endian from that offset, and the payload starts 8 bytes later.
            int index = (buffer[0] & 0x0F) * 4;
            Source = new IPEndPoint(new IPAddress(buffer.Skip(12).Take(4).ToArray()), buffer[index] << 8 | buffer[index + 1]);
            Destination = new IPEndPoint(new IPAddress(buffer.Skip(16).Take(4).ToArray()), buffer[index + 2] << 8 | buffer[index + 3]);
            Data = buffer.Skip(index + 8).ToArray();
        }
        public IPEndPoint Source { get; private set; }
        public IPEndPoint Destination { get; private set; }
        public byte[] Data { get; private set; }
    }
}
