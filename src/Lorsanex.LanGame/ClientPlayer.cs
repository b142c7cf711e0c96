/*
 * A Player subtype with no members of its own; HostPlayer builds on it.
 */
namespace Lorsanex.LanGame
{
    public class ClientPlayer : Player
    {
    }
}
