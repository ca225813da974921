/*
 * Checks the arguments, starts the launcher beside this executable, and exits with 0 once it
 * starts or 1 otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class LegacyStart
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The \A and \z anchors cover the whole argument, so a trailing newline or uppercase hex
        // fails.
        if (args.Length > 1 || (args.Length == 1 && !Regex.IsMatch(args[0], "\\Aapexflow://login/[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)))
            return 1;

        try
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            Process.Start(new ProcessStartInfo(Path.Combine(root, "ApexFlowLauncher.exe"), args.Length == 0 ? string.Empty : args[0])
            {
                UseShellExecute = false,
                WorkingDirectory = root
            });
            // Returns without waiting for the launcher to exit.
            return 0;
        }
        catch (Exception)
        {
            MessageBox.Show("ランチャーを起動できませんでした。最新版を再インストールしてください。", "TortaFen Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}
