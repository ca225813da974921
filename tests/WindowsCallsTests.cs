using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WellaTia.Tests
{
    /// <summary>The jobs that end in a Windows call, run against the stand-ins in stubs/native.</summary>
    public class WindowsCallsTests : IDisposable
    {
        /// <summary>
        /// Every folder handed out by Folder; Dispose deletes each one with its contents.
        /// </summary>
        private readonly List<string> folders = new List<string>();
        /// <summary>
        /// Created on the first Launcher call and reused by later launchers in the same test, so
        /// the ChooseDir tests can read the file the launcher rewrote. xUnit builds a new instance
        /// for each test, so it is not shared across tests.
        /// </summary>
        private string Profile;

        [Fact]
        public void AttentionFlashesTheWindowWhileItDoesNotHoldTheFocus()
        {
            using (var launcher = Launcher(Folder(), null))
            {
                Assert.Equal(true, launcher.Call("attention"));
                // While the launcher itself holds the focus, attention succeeds without flashing
                // anything.
                Assert.DoesNotContain("FlashWindowEx", launcher.Output);
                // The uninstall question stays open (nobody answers it) and takes the focus.
                Task.Run(() => launcher.Call("uninstall", new Dictionary<string, object>()));
                // The dialog appears asynchronously, so attention is retried up to 50 times at 200
                // ms intervals, about 10 seconds.
                for (int i = 0; i < 50 && !launcher.Output.Contains("FlashWindowEx"); i++)
                {
                    Assert.Equal(true, launcher.Call("attention"));
                    Thread.Sleep(200);
                }
                Assert.Contains("FlashWindowEx window", launcher.Output);
            }
        }

        [Fact]
        public void OpenFolderShowsTheInstallFolder()
        {
            var install = Folder();
            // An empty file gives the listing exactly one entry to show.
            File.WriteAllText(Path.Combine(install, "r5apex.exe"), "");
            using (var launcher = Launcher(install, null))
            {
                Assert.Equal(true, launcher.Call("openFolder"));
                // Expected trace: the folder path, then a newline and the file name indented by
                // two spaces.
                Assert.Contains("Explorer: " + install + "\n  r5apex.exe", Wait(launcher, "r5apex.exe"));
            }
        }

        [Fact]
        public void ChooseDirMovesTheInstallFolderToTheChosenEmptyFolder()
        {
            var chosen = Folder();
            using (var launcher = Launcher(Folder(), chosen))
                Assert.Equal(chosen, InstallDir(launcher.Call("chooseDir")));
            // Json yields the quoted form of the path exactly as it would appear inside the saved
            // file.
            Assert.Contains(Json(chosen), File.ReadAllText(Path.Combine(Profile, "launcher.json")));
        }

        [Fact]
        public void ChooseDirUsesASubfolderOfANonEmptyFolderRefusesAnUnwritableOneAndKeepsTheFolderOnCancel()
        {
            var install = Folder();
            var chosen = Folder();
            // Making the chosen folder non-empty makes the launcher use a named subfolder inside
            // it.
            File.WriteAllText(Path.Combine(chosen, "notes.txt"), "");
            using (var launcher = Launcher(install, chosen))
                Assert.Equal(Path.Combine(chosen, "ApexFlowGame"), InstallDir(launcher.Call("chooseDir")));
            // Root may write almost anywhere, but not into /proc.
            using (var launcher = Launcher(install, "/proc"))
            {
                // On failure the reply is an error dictionary: an "error" code, and a "detail"
                // holding the subfolder it tried to use.
                var error = (Dictionary<string, object>)launcher.Call("chooseDir");
                Assert.Equal("folder_not_writable", error["error"]);
                Assert.Equal("/proc/ApexFlowGame", error["detail"]);
            }
            // A null choice means the dialog was cancelled, so the install folder stays as it was.
            using (var launcher = Launcher(install, null))
                Assert.Equal(install, InstallDir(launcher.Call("chooseDir")));
        }

        [Fact]
        public void PlayKeepsTheVideoconfigUnderSavedGames()
        {
            var home = Folder();
            var old = Environment.GetEnvironmentVariable("USERPROFILE");
            // USERPROFILE is process-wide and VideoConfigPath builds on it, so the old value is
            // put back in finally.
            Environment.SetEnvironmentVariable("USERPROFILE", home);
            try
            {
                var path = Path.Combine(home, "Saved Games", "Respawn", "Apex_fnf", "local", "videoconfig.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The user's own values: mat_picmip 1, a 1920×1080 resolution, fullscreen.
                File.WriteAllText(path, "\"VideoConfig\"\n{\n\t\"setting.mat_picmip\"\t\t\"1\"\n\t\"setting.defaultres\"\t\t\"1920\"\n" +
                    "\t\"setting.defaultresheight\"\t\t\"1080\"\n\t\"setting.fullscreen\"\t\t\"1\"\n\t\"setting.nowindowborder\"\t\t\"0\"\n}\n");
                Assert.Equal(path, NativeGame.VideoConfigPath());
                // A light play: MainForm restores the remembered display, applies the preset, and
                // remembers the display after a clean exit.
                Assert.Equal("skipped: nothing remembered", NativeGame.RestoreDisplay(NativeGame.VideoConfigPath()));
                Assert.Equal("light", NativeGame.ApplyVideoConfig(NativeGame.VideoConfigPath(), "light"));
                // The light preset raises mat_picmip from 1 to 4.
                Assert.Equal("4", NativeGame.ReadSetting(File.ReadAllText(path), "mat_picmip"));
                Assert.Equal("remembered", NativeGame.RememberDisplay(NativeGame.VideoConfigPath()));
                // The game crashed after changing the resolution; a standard play puts the
                // display and the user's own values back.
                File.WriteAllText(path, NativeGame.SetSetting(File.ReadAllText(path), "defaultres", "800"));
                Assert.Equal("restored", NativeGame.RestoreDisplay(NativeGame.VideoConfigPath()));
                Assert.Equal("restored", NativeGame.ApplyVideoConfig(NativeGame.VideoConfigPath(), "standard"));
                var text = File.ReadAllText(path);
                Assert.Equal("1920", NativeGame.ReadSetting(text, "defaultres"));
                Assert.Equal("1", NativeGame.ReadSetting(text, "mat_picmip"));
                // ReadSetting returns null for a key that is absent, so the standard preset must
                // not have added csm_enabled.
                Assert.Null(NativeGame.ReadSetting(text, "csm_enabled"));
            }
            finally { Environment.SetEnvironmentVariable("USERPROFILE", old); }
        }

        [Fact]
        public void DiagnosticsClockCountsFromSystemStart()
        {
            // The first field of /proc/uptime is the number of seconds since boot, written with a
            // dot, hence the invariant culture.
            var uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
            var tick = NativeDiagnostics.Tick();
            // Tick is in milliseconds; for example, 1234567 becomes 1234.567 s, which must fall
            // within ±5 s of the uptime.
            Assert.InRange(tick / 1000.0, uptime - 5, uptime + 5);
            // A second reading must never go backwards.
            Assert.True(NativeDiagnostics.Tick() >= tick);
        }

        private string Folder()
        {
            var dir = TestPaths.Temp("windows-calls");
            Directory.CreateDirectory(dir);
            folders.Add(dir);
            return dir;
        }

        public void Dispose()
        {
            foreach (var dir in folders) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Produces a JSON string literal with quotes and escapes; it is used both to build
        /// launcher.json and to match its contents.
        /// </summary>
        private static string Json(string text) => new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(text);

        /// <summary>
        /// The launcher with its install folder set, servers where nothing listens, and the start
        /// command's additions: out/ for the native stand-ins and explorer.exe, and the folder
        /// the dialog's user chooses (null: the user cancels).
        /// </summary>
        private LauncherHost Launcher(string installDir, string choice)
        {
            Profile = Profile ?? Folder();
            // A fresh port on each call, so nothing answers the server or downloads requests.
            var closed = Json("http://127.0.0.1:" + LauncherHost.FreePort());
            // Overwritten on every call, so each launcher in a test starts again from the given
            // installDir.
            File.WriteAllText(Path.Combine(Profile, "launcher.json"), "{\"server\":" + closed + ",\"downloads\":" + closed + ",\"installDir\":" + Json(installDir) + "}");
            var env = new Dictionary<string, string>
            {
                { "LD_LIBRARY_PATH", TestPaths.Out },
                { "PATH", TestPaths.Out + ":" + Environment.GetEnvironmentVariable("PATH") },
            };
            if (choice != null) env["FOLDER_DIALOG_CHOICE"] = choice;
            // Profile serves both as the launcher's folder and as the local folder here.
            return LauncherHost.Start(Profile, Profile, env);
        }

        private static string InstallDir(object overview)
        {
            // Throws if the reply is an error dictionary with no "settings" key.
            return (string)((Dictionary<string, object>)((Dictionary<string, object>)overview)["settings"])["installDir"];
        }

        /// <summary>The launcher's output once it holds the text (the stand-ins print from its process).</summary>
        private static string Wait(LauncherHost launcher, string text)
        {
            // Polls up to 100 × 100 ms and returns the output either way, so the caller's
            // assertion shows what was actually printed.
            for (int i = 0; i < 100 && !launcher.Output.Contains(text); i++) Thread.Sleep(100);
            return launcher.Output;
        }
    }
}
