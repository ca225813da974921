using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace WellaTia.Tests
{
    /// <summary>
    /// The launcher's self-update: the stand-in server offers out/ApexFlowSetup.exe (the setup
    /// stand-in) as launcher/ApexFlowLauncher_0.6.49_Setup.exe, the real launcher downloads it and
    /// hands off to out/ApexFlowUpdater.exe, which runs it and starts the installed launcher.
    /// Mono puts LocalAppData, where the launcher and the setup go without an uninstall entry, under
    /// XDG_DATA_HOME, so each test gives the launcher or the helper its own.
    /// </summary>
    public class LauncherUpdateTests : IDisposable
    {
        private readonly List<string> folders = new List<string>();
        private static string Setup => Path.Combine(TestPaths.Out, "ApexFlowSetup.exe");

        [Fact]
        public void UpdateRunsTheSetupAfterTheLauncherExitsAndStartsTheLauncherAgain()
        {
            string root = NewFolder(), data = Path.Combine(root, "server"), profile = Path.Combine(root, "profile");
            Directory.CreateDirectory(Path.Combine(data, "launcher"));
            File.Copy(Setup, Path.Combine(data, "launcher", "ApexFlowLauncher_0.6.49_Setup.exe"));
            string xdg = Path.Combine(root, "xdg"), installed = Installed(xdg), page;
            using (var server = ServerHost.Start(data))
            {
                WriteServers(profile, server.Origin, server.Origin);
                DateTime exited;
                using (var launcher = LauncherHost.Start(profile, Path.Combine(root, "appdata"), new Dictionary<string, string> { { "XDG_DATA_HOME", xdg } }))
                {
                    page = launcher.PageUrl;
                    var overview = (Dictionary<string, object>)launcher.Call("overview");
                    Assert.Equal("0.6.49", ((Dictionary<string, object>)overview["launcher"])["update"]);
                    var reply = (Dictionary<string, object>)launcher.Call("updateLauncher");
                    Assert.Equal(true, reply["restarting"]);
                    Assert.Contains(launcher.Events, e => (string)e["event"] == "progress" && ((Dictionary<string, object>)e["data"])["kind"] as string == "launcherUpdate");
                    Assert.True(launcher.Process.WaitForExit(20000));
                    exited = launcher.Process.ExitTime.ToUniversalTime();
                }
                Process again = null;
                Assert.True(SpinWait.SpinUntil(() => (again = Running(installed)) != null, 30000), "the installed launcher was not started");
                try
                {
                    // The setup ran once, from the update's cache folder, after the launcher had
                    // gone; the launcher it left serves the page again (the same stand-in port is
                    // passed down).
                    string ran = File.ReadAllLines(Directory.GetFiles(Path.Combine(profile, "updates"), "ApexFlowSetup.log", SearchOption.AllDirectories).Single()).Single();
                    Assert.True(DateTime.Parse(ran.Split(' ')[0], null, System.Globalization.DateTimeStyles.RoundtripKind) >= exited);
                    Assert.EndsWith("installed into " + Path.GetDirectoryName(installed), ran);
                    using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
                        Assert.True(SpinWait.SpinUntil(() => { try { return http.GetAsync(page).Result.IsSuccessStatusCode; } catch (AggregateException) { Thread.Sleep(200); return false; } }, 30000));
                }
                finally { again.Kill(); }
            }
        }

        [Fact]
        public void LauncherRefusesASetupOfTheWrongSizeOrContent()
        {
            // The account server reports its own copy of the setup; the download server serves
            // another file under the same name.
            string root = NewFolder(), profile = Path.Combine(root, "profile");
            string offered = Path.Combine(root, "account", "launcher", "ApexFlowLauncher_0.6.49_Setup.exe");
            string served = Path.Combine(root, "downloads", "launcher", "ApexFlowLauncher_0.6.49_Setup.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(offered));
            Directory.CreateDirectory(Path.GetDirectoryName(served));
            File.Copy(Setup, offered);
            byte[] setup = File.ReadAllBytes(Setup);
            using (var account = ServerHost.Start(Path.Combine(root, "account")))
            using (var downloads = ServerHost.Start(Path.Combine(root, "downloads")))
            {
                WriteServers(profile, account.Origin, downloads.Origin);
                using (var launcher = LauncherHost.Start(profile, Path.Combine(root, "appdata"), new Dictionary<string, string> { { "XDG_DATA_HOME", Path.Combine(root, "xdg") } }))
                {
                    File.WriteAllBytes(served, setup.Concat(new byte[] { 0 }).ToArray());
                    Assert.Equal("corrupt_download", ((Dictionary<string, object>)launcher.Call("updateLauncher"))["error"]);
                    setup[setup.Length / 2] ^= 0xff;
                    File.WriteAllBytes(served, setup);
                    Assert.Equal("corrupt_download", ((Dictionary<string, object>)launcher.Call("updateLauncher"))["error"]);
                    // No handoff: the launcher runs on and no helper was put in place.
                    Assert.False(launcher.Process.HasExited);
                    Assert.Empty(Directory.GetFiles(Path.Combine(profile, "updates"), "ApexFlowUpdater.exe", SearchOption.AllDirectories));
                }
            }
        }

        [Fact]
        public void HelperWaitsUntilTheLauncherHasExited()
        {
            // A process standing in for the launcher, named in the request by its id and start
            // time as LauncherUpdate.Handoff reads them.
            string cache = NewFolder(), xdg = Path.Combine(cache, "xdg");
            using (var parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (var helper = StartHelper(cache, parent.Id, parent.StartTime.ToUniversalTime().Ticks, false, xdg))
            {
                Process again = null;
                try
                {
                    Thread.Sleep(3000);
                    Assert.False(File.Exists(Path.Combine(cache, "ApexFlowSetup.log")));
                    parent.Kill();
                    Assert.True(SpinWait.SpinUntil(() => (again = Running(Installed(xdg))) != null, 30000), "the installed launcher was not started");
                    Assert.True(File.Exists(Path.Combine(cache, "ApexFlowSetup.log")));
                    Assert.True(helper.WaitForExit(10000));
                    Assert.Equal(0, helper.ExitCode);
                }
                finally
                {
                    if (!parent.HasExited) parent.Kill();
                    if (again != null) again.Kill();
                }
            }
        }

        [Fact]
        public void HelperRefusesASetupThatChangedAfterTheDownload()
        {
            // parentStarted does not match this process, so the helper takes the launcher as gone.
            string cache = NewFolder(), xdg = Path.Combine(cache, "xdg");
            using (var helper = StartHelper(cache, Process.GetCurrentProcess().Id, 0, true, xdg))
            {
                try
                {
                    // The message is written to standard error as the message box opens; the box
                    // waits for a click, so the helper is killed once it is up.
                    var line = helper.StandardError.ReadLineAsync();
                    Assert.True(line.Wait(30000), "the helper reported nothing");
                    Assert.Contains("壊れています", line.Result);
                    Assert.False(File.Exists(Path.Combine(cache, "ApexFlowSetup.log")));
                    Assert.False(Directory.Exists(xdg));
                }
                finally { helper.Kill(); }
            }
        }

        /// <summary>
        /// Starts out/ApexFlowUpdater.exe as LauncherUpdate.Handoff leaves it: the setup and
        /// update-request.json in the cache folder. With changed, the setup differs from the hash in
        /// the request in one byte.
        /// </summary>
        private static Process StartHelper(string cache, int parentPid, long parentStarted, bool changed, string xdg)
        {
            string installer = Path.Combine(cache, "ApexFlowLauncher_Setup.exe"), request = Path.Combine(cache, "update-request.json");
            byte[] setup = File.ReadAllBytes(Setup);
            string sha256;
            using (var sha = SHA256.Create())
                sha256 = BitConverter.ToString(sha.ComputeHash(setup)).Replace("-", "").ToLowerInvariant();
            if (changed) setup[setup.Length / 2] ^= 0xff;
            File.WriteAllBytes(installer, setup);
            File.WriteAllText(request, "{\"parentPid\":" + parentPid + ",\"parentStarted\":" + parentStarted + ",\"installer\":\"" + installer +
                "\",\"sha256\":\"" + sha256 + "\",\"size\":" + setup.Length + ",\"version\":\"0.6.49\",\"launcher\":\"" + Installed(xdg) + "\"}");
            var start = new ProcessStartInfo(Path.Combine(TestPaths.Out, "ApexFlowUpdater.exe"), "\"" + request + "\"")
            { UseShellExecute = false, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = cache };
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            // Passed down to the launcher the helper starts.
            start.EnvironmentVariables["XDG_DATA_HOME"] = xdg;
            start.EnvironmentVariables["LAUNCHER_PROFILE"] = start.EnvironmentVariables["LOCALAPPDATA"] = Path.Combine(cache, "profile");
            start.EnvironmentVariables["WEBVIEW2_STAND_IN_PORT"] = LauncherHost.FreePort().ToString();
            return Process.Start(start);
        }

        /// <summary>Where the launcher names the installed launcher to the helper (no uninstall entry under Mono).</summary>
        private static string Installed(string xdg) => Path.Combine(xdg, "Programs", "ApexFlowLauncher", "ApexFlowLauncher.exe");

        private string NewFolder()
        {
            string dir = TestPaths.Temp("launcher-update");
            Directory.CreateDirectory(dir);
            folders.Add(dir);
            return dir;
        }

        public void Dispose()
        {
            foreach (string dir in folders)
                try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private static void WriteServers(string profile, string server, string downloads)
        {
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(profile, "launcher.json"), "{\"server\":\"" + server + "\",\"downloads\":\"" + downloads + "\"}");
        }

        /// <summary>A process whose command line names exe (under Mono: mono exe), or null.</summary>
        private static Process Running(string exe)
        {
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0').Contains(exe)) return Process.GetProcessById(pid);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            }
            return null;
        }
    }
}
