/*
 * Entry point. A sign-in link argument goes straight to WebLogin without any instance check.
 * Otherwise a named mutex keeps one launcher per profile, and a second start only brings the
 * running window forward. The main form opens only once the WebView2 runtime is found.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace WellaTia
{
    internal static class Program
    {
        public const string Version = "0.6.48";
        /// <summary>
        /// FindWindow searches for this exact title, then two other titles, when a second start
        /// looks for the running window.
        /// </summary>
        public const string Title = "ApexFlow Launcher";
        private const string WebView2Download = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);

        [STAThread]
        private static void Main(string[] args)
        {
            // Checked before the mutex, so sign-in links are handled even while a launcher is
            // open. The prefix test ignores case.
            if (args.Length > 0 && args[0].StartsWith("apexflow:", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                WebLogin.Run(args);
                return;
            }
            // LAUNCHER_PROFILE lets a second, isolated instance run.
            // An unset or empty value keeps the shipping single-instance boundary.
            string profile = Environment.GetEnvironmentVariable("LAUNCHER_PROFILE");
            // The Local\ prefix scopes the mutex to the current Windows session. A profile adds an
            // eight-digit hex hash of its name, the same in every process.
            string instanceName = @"Local\ApexExplorerLauncher" +
                (string.IsNullOrEmpty(profile) ? "" : "." + Installer.Sha256(System.Text.Encoding.UTF8.GetBytes(profile), System.Text.Encoding.UTF8.GetByteCount(profile)).Substring(0, 8));
            bool first;
            using (Mutex single = new Mutex(true, instanceName, out first))
            {
                // first is false when another process already holds the name. That process's
                // window is passed to ShowWindow and SetForegroundWindow, and this process exits.
                if (!first)
                {
                    IntPtr w = FindWindow(null, Title);
                    if (w == IntPtr.Zero) w = FindWindow(null, "Apex Flow");
                    if (w == IntPtr.Zero) w = FindWindow(null, "Apex Explorer Launcher"); // the pre-rename title
                    if (w != IntPtr.Zero) { ShowWindow(w, 9); SetForegroundWindow(w); }
                    return;
                }
                // Raises the per-host limit on concurrent HTTP connections for
                // ServicePointManager-based requests.
                ServicePointManager.DefaultConnectionLimit = 16;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Only probes for the runtime. When it is missing, the user is asked in Japanese
                // whether to open the download page in the default browser, and the launcher exits
                // either way.
                try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                catch (WebView2RuntimeNotFoundException)
                {
                    if (MessageBox.Show("このランチャーの表示には Microsoft Edge WebView2 ランタイムが必要です。\nダウンロードページを開きますか？",
                            Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        Process.Start(new ProcessStartInfo(WebView2Download) { UseShellExecute = true });
                    return;
                }
                // The mutex stays owned until the main form closes and the using block disposes
                // it.
                Application.Run(new MainForm());
            }
        }
    }
}
