using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace WellaTia.Tests
{
    /// <summary>
    /// Runs the server stand-in (out/StubServer.exe) on a free loopback port with a data folder,
    /// and collects what it prints: one line per request, "METHOD /path status".
    /// </summary>
    internal sealed class ServerHost : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Guarded by a lock because the read handlers run on background threads while tests read
        /// Output.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Set once, by the handler, when the server reports it is listening; Start waits on it.
        /// </summary>
        private readonly ManualResetEventSlim listening = new ManualResetEventSlim();

        public string Origin { get; private set; }
        public string DataDir { get; private set; }
        public string Output { get { lock (output) return output.ToString(); } }

        private ServerHost(string dataDir, string firstInviteCode)
        {
            int port = LauncherHost.FreePort();
            DataDir = Path.GetFullPath(dataDir);
            Origin = "http://127.0.0.1:" + port;
            // Arguments in order: the exe path, port, data folder and invite code. Each text
            // argument is quoted so that paths with spaces survive.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(TestPaths.Out, "StubServer.exe") + "\" " + port + " \"" + DataDir + "\" \"" + firstInviteCode + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            process = new Process { StartInfo = start };
            DataReceivedEventHandler collect = (s, e) =>
            {
                // A null Data marks the end of a stream; skipping it also keeps StartsWith from
                // running on null.
                if (e.Data == null) return;
                lock (output) output.AppendLine(e.Data);
                if (e.Data.StartsWith("listening ", StringComparison.Ordinal)) listening.Set();
            };
            // Both streams share one handler, so stderr lines also land in Output in arrival
            // order, and a "listening " line on either stream counts.
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public static ServerHost Start(string dataDir, string firstInviteCode = "first-invite")
        {
            var host = new ServerHost(dataDir, firstInviteCode);
            // Waits 100 ms at a time and checks after each timeout; waited first exceeds 30000 at
            // 30100, so it gives up after roughly 30 seconds.
            for (int waited = 0; !host.listening.Wait(100); waited += 100)
                if (host.process.HasExited || waited > 30000)
                {
                    // Disposed before throwing so a half-started server is not left running;
                    // Output afterwards only reads the buffer.
                    host.Dispose();
                    throw new InvalidOperationException("the server stand-in did not start:\n" + host.Output);
                }
            return host;
        }

        public void Dispose()
        {
            // A process that exits between the HasExited check and Kill raises
            // InvalidOperationException, which is ignored so that Dispose still runs.
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
