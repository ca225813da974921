using System;
using System.IO;

namespace WellaTia.Tests
{
    /// <summary>Where the build puts every program: the folder this test assembly runs from.</summary>
    internal static class TestPaths
    {
        public static string Out => AppDomain.CurrentDomain.BaseDirectory;
    }
}
