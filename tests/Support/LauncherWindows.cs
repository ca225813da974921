using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace WellaTia.Tests
{
    /// <summary>
    /// The launcher's windows and dialogs on the test display (all titled "ApexFlow Launcher"),
    /// found and answered with xdotool as a user would.
    /// </summary>
    internal static class LauncherWindows
    {
        public static string[] Find(bool wait)
        {
            var search = Process.Start(new ProcessStartInfo("xdotool", "search " + (wait ? "--sync " : "") + "--name \"^ApexFlow Launcher\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string found = search.StandardOutput.ReadToEnd();
            Assert.True(search.WaitForExit(30000), "no dialog appeared");
            return found.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).ToArray();
        }

        /// <summary>
        /// Waits for a launcher window that is not one of <paramref name="known"/>, presses a key in
        /// it and waits until it closes.
        /// </summary>
        public static void Answer(string key, params string[] known)
        {
            string window = null;
            for (int i = 0; i < 300 && window == null; i++)
                if ((window = Find(true).FirstOrDefault(w => !known.Contains(w))) == null) Thread.Sleep(100);
            Assert.True(window != null, "no dialog appeared");
            Thread.Sleep(500);
            Process.Start(new ProcessStartInfo("xdotool", "key --window " + window + " " + key) { UseShellExecute = false }).WaitForExit();
            for (int i = 0; i < 100 && Find(false).Contains(window); i++) Thread.Sleep(100);
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, IntPtr[] ev);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// The window manager's close button: a WM_DELETE_WINDOW client message (this xdotool has
        /// no command that sends one), laid out as a 64-bit XClientMessageEvent.
        /// </summary>
        public static void Close(string window)
        {
            IntPtr display = XOpenDisplay(null);
            Assert.True(display != IntPtr.Zero, "no X display");
            var ev = new IntPtr[24];
            ev[0] = (IntPtr)33; // ClientMessage
            ev[4] = (IntPtr)long.Parse(window);
            ev[5] = XInternAtom(display, "WM_PROTOCOLS", false);
            ev[6] = (IntPtr)32; // format
            ev[7] = XInternAtom(display, "WM_DELETE_WINDOW", false);
            Assert.NotEqual(0, XSendEvent(display, ev[4], false, IntPtr.Zero, ev));
            XCloseDisplay(display);
        }
    }
}
