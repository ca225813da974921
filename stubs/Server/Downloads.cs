/*
 * Part of the server stand-in: the download server (api/check, releases, chunks, launcher setups).
 * SKELETON: the "server" helper writes it.
 */
namespace StubServer
{
    internal static partial class Server
    {
        static void StartDownloads() { }
    }
}
