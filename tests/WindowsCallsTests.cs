using System;
using System.IO;
using Xunit;

namespace WellaTia.Tests
{
    /// <summary>The jobs that end in a Windows call, run against the stand-ins in stubs/native.</summary>
    public class WindowsCallsTests
    {
        [Fact]
        public void PlayKeepsTheVideoconfigUnderSavedGames()
        {
            var home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var old = Environment.GetEnvironmentVariable("USERPROFILE");
            Environment.SetEnvironmentVariable("USERPROFILE", home);
            try
            {
                var path = Path.Combine(home, "Saved Games", "Respawn", "Apex_fnf", "local", "videoconfig.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "\"VideoConfig\"\n{\n\t\"setting.mat_picmip\"\t\t\"1\"\n\t\"setting.defaultres\"\t\t\"1920\"\n" +
                    "\t\"setting.defaultresheight\"\t\t\"1080\"\n\t\"setting.fullscreen\"\t\t\"1\"\n\t\"setting.nowindowborder\"\t\t\"0\"\n}\n");
                Assert.Equal(path, NativeGame.VideoConfigPath());
                // A light play: MainForm restores the remembered display, applies the preset, and
                // remembers the display after a clean exit.
                Assert.Equal("skipped: nothing remembered", NativeGame.RestoreDisplay(NativeGame.VideoConfigPath()));
                Assert.Equal("light", NativeGame.ApplyVideoConfig(NativeGame.VideoConfigPath(), "light"));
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
                Assert.Null(NativeGame.ReadSetting(text, "csm_enabled"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("USERPROFILE", old);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void DiagnosticsClockCountsFromSystemStart()
        {
            var uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
            var tick = NativeDiagnostics.Tick();
            Assert.InRange(tick / 1000.0, uptime - 5, uptime + 5);
            Assert.True(NativeDiagnostics.Tick() >= tick);
        }
    }
}
