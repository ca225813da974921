using System;
using System.IO;

namespace WellaTia.Tests
{
    /// <summary>Where the build puts every program: the folder this test assembly runs from.</summary>
    internal static class TestPaths
    {
        public static string Out => AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>A new, not yet created folder path under the temp folder, e.g. "lobby-&lt;guid&gt;".</summary>
        public static string Temp(string prefix) => Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
    }
}
