/*
 * Names three host events: Connect, Disconnect and Accept, valued 0, 1 and 2.
 */
namespace Lorsanex.LanGame
{
    public enum HostEvent : int
    {
        Connect,
        Disconnect,
        Accept
    }
}
