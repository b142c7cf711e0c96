/*
 * Carries the ClientPlayer that an event concerns; it is set once in the constructor and cannot be
 * changed afterwards.
 */
using System;
using Lorsanex.Net.Sockets;

namespace Lorsanex.LanGame
{
    public class ClientEventArgs : EventArgs
    {
        public ClientEventArgs(ClientPlayer player)
        {
            Player = player;
        }
        public ClientPlayer Player { get; private set; }
    }
}
