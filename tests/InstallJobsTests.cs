/*
 * Drives a game launcher's install, update, cancel-and-resume, repair, uninstall and play jobs end
 * to end against a local test server. Each test starts a Rig, which runs the server and a launcher
 * host, registers an account, and then publishes release folders into the server's data folder.
 * The tests call launcher methods through Rig.Call and check the returned overview, the emitted
 * events, the bytes in the install folder, and the number of chunk downloads in the server's log.
 * File contents come from seeded random bytes, so the same seed always gives the same file. That
 * lets a test compare installed bytes exactly and publish an earlier release's content again.
 * Rig.Dispose stops the launcher, then the server, and then deletes the temp root.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace WellaTia.Tests
{
    /// <summary>
    /// The page's install jobs run through the real launcher (via the WebView2 stand-in) against the
    /// server stand-in, with release files each test writes into the stand-in's data folder.
    /// </summary>
    public class InstallJobsTests
    {
        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576 bytes. The file sizes below sit just above or below multiples
        /// of it, so the expected chunk counts come out as whole numbers.
        /// </summary>
        const int MiB = 1 << 20;

        [Fact]
        public void PlanHdChoiceFreshInstallAndUpdateReusingUnchangedChunks()
        {
            using (var rig = Rig.Start())
            {
                var v1 = new Dictionary<string, byte[]>
                {
                    ["bin/game.exe"] = Bytes(1000, 1), ["data/big.pak"] = Bytes(3 * MiB + 500000, 2),
                    ["data/textures.pak"] = Bytes(MiB / 2, 3), ["old.txt"] = Bytes(10, 4),
                };
                var hd = new Dictionary<string, byte[]> { ["data/textures.pak"] = Bytes(2 * MiB + 1, 5) };
                rig.Release("1.0.0", v1, hd);
                // hdOffered turns true only because this release has a packs/hd folder.
                Assert.True((bool)Settings(rig.Call("overview"))["hdOffered"]);

                var plan = rig.Call("installPlan");
                // light = 1000 + (3 MiB + 500000) + MiB/2 + 10, the sum of the base files. full
                // swaps the base textures.pak (MiB/2) for its HD variant (2 MiB + 1).
                long light = v1.Values.Sum(b => (long)b.Length), full = light - MiB / 2 + 2 * MiB + 1;
                Assert.Equal(light, Long(plan, "neededLight"));
                Assert.Equal(full, Long(plan, "neededFull"));
                Assert.Equal(light, Long(plan, "needed"));
                Assert.True((bool)plan["hdOffered"]);
                Assert.True(Long(plan, "free") > 0);
                Assert.True((bool)Settings(rig.Call("saveHdTextures", true))["hdTextures"]);
                Assert.Equal(full, Long(rig.Call("installPlan"), "needed"));

                var status = Status(rig.Call("install"));
                Assert.True((bool)status["installed"]);
                Assert.Equal("1.0.0", status["version"]);
                Assert.True((bool)status["hdInstalled"]);
                Assert.Contains(rig.Events("progress"), e => (string)e["kind"] == "install" && (string)e["phase"] == "done");
                rig.AssertInstalled(v1, hd);
                // At one-MiB chunks the expected count is: game.exe 1, big.pak 4 (3 MiB + 500000),
                // the HD textures.pak 3 (2 MiB + 1) and old.txt 1. The base textures.pak adds
                // nothing because the HD variant replaced it.
                Assert.Equal(1 + 4 + 3 + 1, rig.ChunkGets());

                // 1.1.0 changes the last chunk of big.pak, drops old.txt and adds new.txt.
                var v2 = new Dictionary<string, byte[]>(v1);
                v2.Remove("old.txt");
                v2["new.txt"] = Bytes(20, 6);
                v2["data/big.pak"] = (byte[])v1["data/big.pak"].Clone();
                // Offset 3 MiB + 10 falls in big.pak's fourth and last chunk, so only that chunk
                // changes.
                v2["data/big.pak"][3 * MiB + 10] ^= 0xff;
                rig.Release("1.1.0", v2, hd);
                status = Status(rig.Call("overview"));
                Assert.Equal("1.1.0", status["latest"]);
                Assert.True((bool)status["updateAvailable"]);

                status = Status(rig.Call("install"));
                Assert.Equal("1.1.0", status["version"]);
                Assert.False((bool)status["updateAvailable"]);
                rig.AssertInstalled(v2, hd);
                Assert.False(File.Exists(rig.Game("old.txt")));
                // The count is cumulative. The 9 chunks from the first install plus 2 new ones:
                // the changed big.pak chunk and new.txt. All unchanged chunks are reused rather
                // than downloaded again.
                Assert.Equal(9 + 2, rig.ChunkGets());
            }
        }

        [Fact]
        public void CancelledInstallIsPendingAndResumesWithoutRefetchingFinishedFiles()
        {
            using (var rig = Rig.Start())
            {
                // There are 200 tiny files plus game.exe, 201 in all. Each file is roughly one
                // chunk, so the chunk count tracks how many files have been fetched.
                var files = Enumerable.Range(0, 200).ToDictionary(i => "data/f" + i + ".txt", i => Bytes(64, i));
                files["bin/game.exe"] = Bytes(100, -1);
                rig.Release("1.0.0", files);
                rig.Call("overview");

                rig.CancelInstallPartWay();
                int first = rig.ChunkGets();
                // CancelInstallPartWay waits for at least 20 chunks. The upper bound of 151 makes
                // sure the cancel landed well before the install finished.
                Assert.InRange(first, 20, files.Count - 50);

                var overview = rig.Call("overview");
                Assert.Equal("1.0.0", Status(overview)["pending"]);
                Assert.False((bool)Status(overview)["installed"]);
                // After a cancel, no job is reported busy, while the status records the release as
                // pending.
                Assert.Null(overview["busy"]);

                // Closing the window during the resumed install asks first; the install ends while
                // the question is open, and Yes then closes the launcher cleanly.
                var resume = Task.Run(() => rig.Call("install"));
                // ChunkGets(0) skips the settle delay so the poll stays fast. Waiting for 10 more
                // chunks makes sure the resumed install is running before the window is closed.
                Assert.True(SpinWait.SpinUntil(() => rig.ChunkGets(0) >= first + 10, 30000));
                var main = LauncherWindows.Find(false);
                LauncherWindows.Close(main.Single());
                // A second launcher window appearing is taken as the close-confirmation question
                // being open.
                Assert.True(SpinWait.SpinUntil(() => LauncherWindows.Find(false).Length > 1, 30000));
                // resume.Result blocks until the install returns, so the install finishes while
                // the question is still open.
                Assert.True((bool)Status(resume.Result)["installed"]);
                LauncherWindows.Answer("y", main);
                Assert.True(rig.Host.Process.WaitForExit(30000));
                rig.Host.Process.WaitForExit();
                // The launcher's output must show no exception from closing during or after the
                // install.
                Assert.DoesNotContain("Exception", rig.Host.Output);
                rig.AssertInstalled(files);
                int resumed = rig.ChunkGets() - first;
                // If finished files are not fetched again, the resume needs exactly files.Count -
                // first chunks. Up to 16 more are allowed for files that were still in flight when
                // the cancel came.
                Assert.InRange(resumed, files.Count - first, files.Count - first + 16);
            }
        }

        [Fact]
        public void FilesAnInterruptedUpdateReplacedAreWrittenAgainAfterARepairOrForAnotherVersion()
        {
            using (var rig = Rig.Start())
            {
                // seed * 1000 + i makes every data file differ between seeds, while reusing a seed
                // rebuilds a release byte for byte. Every release keeps the same game.exe.
                Func<int, Dictionary<string, byte[]>> release = seed =>
                {
                    var files = Enumerable.Range(0, 200).ToDictionary(i => "data/f" + i + ".txt", i => Bytes(64, seed * 1000 + i));
                    files["bin/game.exe"] = Bytes(100, -1);
                    return files;
                };
                rig.Release("1.0.0", release(1));
                Assert.True((bool)Status(rig.Call("install"))["installed"]);

                // A repair during the interrupted update puts 1.0.0 back into the files it had replaced.
                rig.Release("1.1.0", release(2));
                rig.CancelInstallPartWay();
                // The repair runs while 1.1.0 is pending. The following install must still write
                // 1.1.0 into the files that the repair reset.
                rig.Call("repair");
                Assert.Equal("1.1.0", Status(rig.Call("install"))["version"]);
                rig.AssertInstalled(release(2));

                // 1.3.0 brings back 1.1.0's files after an interrupted 1.2.0 had replaced some.
                rig.Release("1.2.0", release(3));
                rig.CancelInstallPartWay();
                // 1.3.0 has the same bytes as 1.1.0. Files that the cancelled 1.2.0 overwrote must
                // be written again, even though their expected content matches what was installed
                // earlier.
                rig.Release("1.3.0", release(2));
                Assert.Equal("1.3.0", Status(rig.Call("install"))["version"]);
                rig.AssertInstalled(release(2));
            }
        }

        [Fact]
        public void InstallAndUninstallAreRefusedWhilePlayIsStillStarting()
        {
            // Accepts no request, so play waits in its update check.
            var downloads = new TcpListener(IPAddress.Loopback, 0);
            // The listener is started but never accepts. A connection from play therefore stays
            // queued, and Pending reports it.
            downloads.Start();
            try
            {
                using (var rig = Rig.Start())
                {
                    var profile = Path.Combine(rig.Root, "profile-held");
                    Directory.CreateDirectory(profile);
                    // The second profile points downloads at the silent listener but keeps the
                    // real server for everything else.
                    File.WriteAllText(Path.Combine(profile, "launcher.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                        { ["server"] = rig.Server.Origin, ["downloads"] = "http://127.0.0.1:" + ((IPEndPoint)downloads.LocalEndpoint).Port, ["installDir"] = rig.InstallDir }));
                    // The first host is disposed before the new one is stored in rig.Host, so that
                    // Rig.Dispose shuts down the host that is running at the end.
                    rig.Host.Dispose();
                    rig.Host = LauncherHost.Start(profile, rig.LocalAppData);
                    Task.Run(() => rig.Call("play"));
                    // Pending turning true shows that play has reached its update check and is
                    // stuck there.
                    Assert.True(SpinWait.SpinUntil(downloads.Pending, 30000));
                    foreach (var call in new[] { Task.Run(() => rig.Call("install")), Task.Run(() => rig.Call("uninstall", new Dictionary<string, object> { ["removeUserData"] = false })) })
                    {
                        Assert.True(call.Wait(30000));
                        // Both jobs must refuse with game_running while play has not finished
                        // starting.
                        Assert.Equal("game_running", call.Result["error"]);
                    }
                }
            }
            finally { downloads.Stop(); }
        }

        [Fact]
        public void RepairRefetchesDamagedAndMissingFiles()
        {
            using (var rig = Rig.Start())
            {
                var files = new Dictionary<string, byte[]>
                {
                    ["bin/game.exe"] = Bytes(1000, 1), ["data/big.pak"] = Bytes(3 * MiB + 1000, 2), ["data/small.txt"] = Bytes(100, 3),
                };
                rig.Release("1.0.0", files);
                rig.Call("overview");
                rig.Call("install");
                int before = rig.ChunkGets();

                // Flipping one byte at MiB + 5 damages only big.pak's second chunk.
                using (var f = File.OpenWrite(rig.Game("data/big.pak"))) { f.Position = MiB + 5; f.WriteByte((byte)~files["data/big.pak"][MiB + 5]); }
                File.Delete(rig.Game("data/small.txt"));
                var result = rig.Call("repair");
                // Two files are repaired: the damaged big.pak and the deleted small.txt.
                Assert.Equal(2L, Long(result, "repaired"));
                Assert.Contains(rig.Events("progress"), e => (string)e["kind"] == "repair" && (string)e["phase"] == "done");
                rig.AssertInstalled(files);
                // Two more chunk downloads are expected: the damaged chunk and small.txt's single
                // chunk. The intact chunks of big.pak are not fetched again.
                Assert.Equal(before + 2, rig.ChunkGets());
            }
        }

        [Fact]
        public void UninstallKeepsUserDataUnlessAskedToRemoveIt()
        {
            var env = new Dictionary<string, string> { ["WELLATIA_SMOKE_CONFIRM"] = "1" };
            using (var rig = Rig.Start(env))
            {
                var files = new Dictionary<string, byte[]> { ["bin/game.exe"] = Bytes(1000, 1), ["data/a.pak"] = Bytes(2000, 2) };
                rig.Release("1.0.0", files);
                rig.Call("overview");
                rig.Call("install");
                var saved = Path.Combine(rig.LocalAppData, "ApexExplorer", "Saved");
                // File.WriteAllText does not create folders, so this relies on the Saved folder
                // already existing after install.
                File.WriteAllText(Path.Combine(saved, "settings.cfg"), "fov 90");

                var overview = rig.Call("uninstall", new Dictionary<string, object> { ["removeUserData"] = false });
                Assert.False((bool)Status(overview)["installed"]);
                Assert.False(Directory.Exists(rig.InstallDir));
                Assert.NotNull(overview["account"]);
                // With removeUserData false, the account stays signed in and the file under Saved
                // survives.
                Assert.True(File.Exists(Path.Combine(saved, "settings.cfg")));

                rig.Call("install");
                overview = rig.Call("uninstall", new Dictionary<string, object> { ["removeUserData"] = true });
                Assert.False((bool)Status(overview)["installed"]);
                Assert.False(Directory.Exists(rig.InstallDir));
                Assert.Null(overview["account"]);
                Assert.False(Directory.Exists(saved));
                // Removing user data also ends the registration, so a fresh overview reports
                // not_registered.
                Assert.Equal("not_registered", rig.Call("overview")["sessionError"]);
            }
        }

        [Fact]
        public void PlayStartsAPlainClientWithUserDirAndLaunchArgsAndTracksItUntilItExits()
        {
            using (var rig = Rig.Start())
            {
                // The client records its arguments and the account server it was given, then runs
                // until a "quit" file appears beside it (or its folder is gone).
                var exe = Path.Combine(rig.Root, "game.exe");
                // The compiled client writes its arguments and then the APEXFLOW_ACCOUNT_SERVER
                // value to args.tmp, then renames it. The test therefore only ever sees a complete
                // args.txt. It keeps running until quit exists or args.txt is gone.
                var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                    new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                    "using System; using System.IO; class Game { static void Main(string[] a) {" +
                    " File.WriteAllText(\"args.tmp\", string.Join(\"\\n\", a) + \"\\n\" + Environment.GetEnvironmentVariable(\"APEXFLOW_ACCOUNT_SERVER\"));" +
                    " File.Move(\"args.tmp\", \"args.txt\"); while (!File.Exists(\"quit\") && File.Exists(\"args.txt\")) System.Threading.Thread.Sleep(50); } }");
                Assert.False(compiled.Errors.HasErrors);
                // launch.json names bin/game.exe and the two extra arguments that the launcher
                // must pass on.
                rig.Release("1.0.0", new Dictionary<string, byte[]> { ["bin/game.exe"] = File.ReadAllBytes(exe) }, null, "bin/game.exe", "-windowed", "-lang=en");
                rig.Call("overview");
                rig.Call("install");

                Assert.True((bool)rig.Call("play")["gameRunning"]);
                // The client writes to a relative path, so finding args.txt under bin shows the
                // launcher started it with bin as the working folder.
                var recorded = rig.Game("bin/args.txt");
                Assert.True(SpinWait.SpinUntil(() => File.Exists(recorded), 30000));
                // The expected lines are -UserDir with a forward-slash ending, then the
                // launch.json arguments in order. The last line is the environment value, which
                // must equal the server origin.
                Assert.Equal(new[] { "-UserDir=" + Path.Combine(rig.LocalAppData, "ApexExplorer") + "/", "-windowed", "-lang=en", rig.Server.Origin },
                    File.ReadAllLines(recorded));
                Assert.True((bool)rig.Call("overview")["gameRunning"]);

                // Events seen so far are skipped, so only a change raised after the quit file
                // counts.
                int seen = rig.Host.Events.Count;
                File.WriteAllText(rig.Game("bin/quit"), "");
                // The launcher must notice the client's exit by itself and raise a changed event
                // with gameRunning false.
                Assert.True(SpinWait.SpinUntil(() => rig.Host.Events.Skip(seen).Any(e =>
                    (string)e["event"] == "changed" && !(bool)((Dictionary<string, object>)e["data"])["gameRunning"]), 30000));
                Assert.False((bool)rig.Call("overview")["gameRunning"]);
            }
        }

        static byte[] Bytes(int size, int seed)
        {
            var b = new byte[size];
            // A seeded Random gives the same bytes for the same seed and size.
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// Convert.ToInt64 accepts whatever numeric type the result carries for this key.
        /// </summary>
        static long Long(Dictionary<string, object> o, string key) { return Convert.ToInt64(o[key]); }
        static Dictionary<string, object> Status(Dictionary<string, object> overview) { return (Dictionary<string, object>)overview["status"]; }
        static Dictionary<string, object> Settings(Dictionary<string, object> overview) { return (Dictionary<string, object>)overview["settings"]; }

        /// <summary>A server stand-in, a registered launcher and their temp folders.</summary>
        sealed class Rig : IDisposable
        {
            public string Root, LocalAppData, InstallDir;
            public ServerHost Server;
            public LauncherHost Host;

            /// <summary>
            /// Builds the temp folders and starts the server. It writes launcher.json with both
            /// server and downloads pointing at that server, then starts the launcher and registers
            /// an account. If any step throws, whatever has already started is disposed before the
            /// exception propagates.
            /// </summary>
            public static Rig Start(IDictionary<string, string> env = null)
            {
                var rig = new Rig { Root = TestPaths.Temp("install-jobs") };
                try
                {
                    rig.LocalAppData = Path.Combine(rig.Root, "local");
                    rig.InstallDir = Path.Combine(rig.Root, "game");
                    var profile = Path.Combine(rig.Root, "profile");
                    Directory.CreateDirectory(profile);
                    rig.Server = ServerHost.Start(Path.Combine(rig.Root, "server"));
                    File.WriteAllText(Path.Combine(profile, "launcher.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                        { ["server"] = rig.Server.Origin, ["downloads"] = rig.Server.Origin, ["installDir"] = rig.InstallDir }));
                    rig.Host = LauncherHost.Start(profile, rig.LocalAppData, env);
                    // Every test begins with a registered account, so registration must return
                    // one.
                    Assert.NotNull(rig.Call("register", new Dictionary<string, object> { ["code"] = "first-invite", ["name"] = "Tester" })["account"]);
                    return rig;
                }
                catch { rig.Dispose(); throw; }
            }

            public Dictionary<string, object> Call(string method, params object[] args)
            {
                var result = Host.Call(method, args);
                // Results that are not objects are wrapped under "value", so callers can always
                // index the result by key.
                return result as Dictionary<string, object> ?? new Dictionary<string, object> { ["value"] = result };
            }

            public IEnumerable<Dictionary<string, object>> Events(string name)
            {
                // Events are filtered by name and only their data payloads are returned.
                return Host.Events.Where(e => (string)e["event"] == name).Select(e => (Dictionary<string, object>)e["data"]);
            }

            public string Game(string rel) { return Path.Combine(InstallDir, rel); }

            /// <summary>Chunk downloads the stand-in has answered, once its output has settled.</summary>
            public int ChunkGets(int settle = 300)
            {
                // The pause lets the server finish writing its log lines before they are counted.
                Thread.Sleep(settle);
                // Multiline makes ^ match at each log line, and only 200 responses to /chunks/ are
                // counted. The count covers the server's whole lifetime, so callers compare it
                // against an earlier reading.
                return Regex.Matches(Server.Output, "^GET /chunks/\\S+ 200", RegexOptions.Multiline).Count;
            }

            /// <summary>Starts an install and cancels it once it has fetched 20 more chunks.</summary>
            public void CancelInstallPartWay()
            {
                int before = ChunkGets();
                // The install runs in the background so the test can watch the chunk count and
                // cancel mid-way.
                var install = Task.Run(() => Call("install"));
                Assert.True(SpinWait.SpinUntil(() => ChunkGets(0) >= before + 20, 30000));
                Assert.Equal(true, Host.Call("cancel"));
                // install.Result waits for the install to return, and it must report the
                // cancellation as its error.
                Assert.Equal("cancelled", install.Result["error"]);
            }

            /// <summary>
            /// Writes a release (files, HD pack variants, launch.json) beside the data folder and
            /// moves it in whole, so the running stand-in never sees half of it.
            /// </summary>
            public void Release(string version, Dictionary<string, byte[]> files, Dictionary<string, byte[]> hd = null, string exe = "bin/game.exe", params string[] args)
            {
                var staging = Path.Combine(Root, "staging-" + version);
                foreach (var f in files) Put(Path.Combine(staging, "files", f.Key), f.Value);
                // HD variants go under packs/hd using the same relative paths as the files they
                // replace.
                foreach (var f in hd ?? new Dictionary<string, byte[]>()) Put(Path.Combine(staging, "packs", "hd", f.Key), f.Value);
                File.WriteAllText(Path.Combine(staging, "launch.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object> { ["executable"] = exe, ["args"] = args }));
                Directory.CreateDirectory(Path.Combine(Server.DataDir, "releases"));
                // Directory.Move throws if the version folder already exists, so each version can
                // be published only once per rig.
                Directory.Move(staging, Path.Combine(Server.DataDir, "releases", version));
            }

            static void Put(string path, byte[] bytes)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, bytes);
            }

            /// <summary>Every release file is in the install folder with its bytes; HD variants win.</summary>
            public void AssertInstalled(Dictionary<string, byte[]> files, Dictionary<string, byte[]> hd = null)
            {
                foreach (var f in files)
                {
                    byte[] want;
                    // If an HD variant exists for a path, its bytes are expected instead of the
                    // base file's.
                    if (hd == null || !hd.TryGetValue(f.Key, out want)) want = f.Value;
                    // The file path is passed as the assertion message. A missing file makes
                    // ReadAllBytes throw instead.
                    Assert.True(want.SequenceEqual(File.ReadAllBytes(Game(f.Key))), f.Key);
                }
            }

            public void Dispose()
            {
                // The launcher is stopped before the server it talks to.
                Host?.Dispose();
                Server?.Dispose();
                // Cleanup failures from files that are still held open are ignored, so they do not
                // fail the test.
                try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
