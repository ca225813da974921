using System.Diagnostics;
using System.IO;
using Xunit;

namespace WellaTia.Tests
{
    public class LegacyStartTests
    {
        [Fact]
        public void RefusesALinkThatIsNotTheLaunchersOwn()
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(TestPaths.Out, "LegacyStart.exe") + "\" tortafen://login/" + new string('a', 64))
            { UseShellExecute = false };
            using (var p = Process.Start(start))
            {
                Assert.True(p.WaitForExit(30000));
                // If the process does not exit in time, the WaitForExit assertion fails first, so
                // the exit code is only read from a finished process.
                Assert.Equal(1, p.ExitCode);
            }
        }
    }
}
