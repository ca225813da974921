using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace WellaTia.Tests
{
    /// <summary>
    /// Web sign-in approval as a user runs it: the account server and the sign-in site are reached
    /// under the code's own https names, which stubs/tls/setup.sh points at this machine; a TLS
    /// proxy passes them to the server stand-in. Dialogs are answered with xdotool.
    /// </summary>
    public class WebLoginTests : IDisposable
    {
        private readonly string root = TestPaths.Temp("weblogin");
        private readonly ServerHost server;
        private readonly Process proxy;

        public WebLoginTests()
        {
            Assert.True(Dns.GetHostAddresses("account.evlanix.example").Contains(IPAddress.Loopback), "run stubs/tls/setup.sh first");
            // "web-code" is the invite code that Register later sends.
            server = ServerHost.Start(Path.Combine(root, "server"), "web-code");
            proxy = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(TestPaths.Out, "..", "stubs", "tls", "tls-proxy.sh") + "\" " + new Uri(server.Origin).Port) { UseShellExecute = false });
            // Nothing signals that the proxy is ready, so a fixed half-second pause gives it time
            // to start listening.
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            try { proxy.Kill(); proxy.WaitForExit(5000); } catch (InvalidOperationException) { }
            server.Dispose();
        }

        /// <summary>Registers "Mika" through the launcher against the launcher's own account origin.</summary>
        private string Register()
        {
            // local plays the part of LOCALAPPDATA for the launched exes; profile is the
            // launcher's folder inside it.
            string local = Path.Combine(root, "local"), profile = Path.Combine(local, "ApexExplorerLauncher");
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(profile, "launcher.json"),
                "{\"server\":\"https://account.evlanix.example\",\"downloads\":\"" + server.Origin + "\"}");
            using (var launcher = LauncherHost.Start(profile, local))
            {
                var reply = (Dictionary<string, object>)launcher.Call("register", new Dictionary<string, object> { { "code", "web-code" }, { "name", "Mika" } });
                Assert.Equal("Mika", ((Dictionary<string, object>)reply["account"])["name"]);
            }
            // Returning local lets later processes started with LOCALAPPDATA set to it find the
            // registered profile.
            return local;
        }

        private static Process Start(string exe, string link, string local)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(TestPaths.Out, exe) + "\" " + link) { UseShellExecute = false };
            start.EnvironmentVariables["LOCALAPPDATA"] = local;
            return Process.Start(start);
        }

        /// <summary>
        /// Builds the link prefix followed by 64 copies of c; the wrong-link test uses 64 'A'
        /// instead.
        /// </summary>
        private static string Challenge(char c) { return "apexflow://login/" + new string(c, 64); }

        private void Approve(string exe, string challenge, string local)
        {
            using (var login = Start(exe, challenge, local))
            {
                // Order matters: "y" accepts the approval question, and only after that does the
                // code dialog appear.
                LauncherWindows.Answer("y");
                // The code dialog comes after the ticket; Return closes it.
                LauncherWindows.Answer("Return");
                Assert.True(login.WaitForExit(30000));
            }
        }

        [Fact]
        public void ApprovesASignInLinkDirectlyAndThroughTheLegacyStarter()
        {
            string local = Register();
            Approve("ApexFlowLauncher.exe", Challenge('a'), local);
            Assert.Contains("POST /api/login/seen 200", server.Output);
            // A ticket line is the name followed by eight digits.
            Assert.Matches("web-ticket Mika [0-9]{8}\r?\n", server.Output);
            // The legacy starter forwards the launcher's own link to the launcher beside it.
            int tickets = server.Output.Split('\n').Count(l => l.StartsWith("web-ticket Mika"));
            using (var legacy = Start("LegacyStart.exe", Challenge('b'), local))
            {
                Assert.True(legacy.WaitForExit(30000));
                // The starter exits 0 by itself after handing the link on, and the dialogs belong
                // to the launcher it started, so they are answered only after it has exited.
                Assert.Equal(0, legacy.ExitCode);
            }
            LauncherWindows.Answer("y");
            LauncherWindows.Answer("Return");
            // Polls up to 100 × 100 ms, about 10 seconds, until the ticket count changes.
            for (int i = 0; i < 100 && server.Output.Split('\n').Count(l => l.StartsWith("web-ticket Mika")) == tickets; i++) Thread.Sleep(100);
            Assert.Equal(tickets + 1, server.Output.Split('\n').Count(l => l.StartsWith("web-ticket Mika")));
        }

        [Fact]
        public void AWrongLinkDoesNothingAndAnUnregisteredUserIsAskedToRegister()
        {
            // A fresh folder with no profile, so no account is registered here.
            string local = Path.Combine(root, "nobody");
            Directory.CreateDirectory(local);
            using (var wrong = Start("ApexFlowLauncher.exe", "apexflow://login/" + new string('A', 64), local))
                Assert.True(wrong.WaitForExit(30000));
            // The malformed link must not reach the site at all.
            Assert.DoesNotContain("/api/login/seen", server.Output);
            using (var login = Start("ApexFlowLauncher.exe", Challenge('c'), local))
            {
                // Only one dialog appears, the prompt to register, and Return closes it.
                LauncherWindows.Answer("Return");
                Assert.True(login.WaitForExit(30000));
            }
            // The site saw the challenge, but without a registration no session was asked for.
            Assert.Contains("POST /api/login/seen 200", server.Output);
            Assert.DoesNotContain("/api/launcher/session", server.Output);
        }
    }
}
