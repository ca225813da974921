/*
 * Part of the server stand-in: play reservations, the lobby state (heartbeat, event, leave), the
 * private-room catalog and the diagnostics upload. SKELETON: the "play" helper writes it.
 */
namespace StubServer
{
    internal static partial class Server
    {
        static void StartPlay() { }
    }
}
