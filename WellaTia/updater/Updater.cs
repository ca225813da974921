/*
 * The launcher's update helper, ApexFlowUpdater.exe. LauncherUpdate.Handoff copies it with its
 * .config into the update's cache folder, writes update-request.json there and starts it with that
 * file's path, then the launcher closes. The helper waits until that launcher has exited, checks
 * the downloaded setup's size and SHA-256 again, runs the setup and waits for it, and then starts
 * the installed launcher named in the request. Any failure ends the run with one message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WellaTia {
internal static class Updater {
    private const string Title = "ApexFlow Launcher • アップデート";

    [STAThread]
    private static int Main(string[] args) {
        string installer, sha256, launcher;
        long started, size;
        int pid;
        try {
            var request = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(args[0]));
            pid = Convert.ToInt32(request["parentPid"]);
            started = Convert.ToInt64(request["parentStarted"]);
            installer = (string)request["installer"];
            sha256 = (string)request["sha256"];
            size = Convert.ToInt64(request["size"]);
            launcher = (string)request["launcher"];
        } catch (Exception e) {
            return Fail("アップデートの情報を読み込めませんでした。", e);
        }
        WaitForLauncher(pid, started);
        // The setup is checked again now that it is about to run; it has sat in the cache folder
        // since the launcher verified it.
        if (!Matches(installer, sha256, size))
            return Fail("ダウンロードしたセットアップが壊れています。\nランチャーを起動して、もう一度アップデートしてください。", null);
        try {
            // No switches are passed: the setup runs as it would when opened by the user.
            using (Process setup = Process.Start(new ProcessStartInfo(installer) {
                       UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installer)
                   })) {
                setup.WaitForExit();
                if (setup.ExitCode != 0)
                    return Fail("アップデートを完了できませんでした（セットアップの終了コード " + setup.ExitCode + "）。", null);
            }
        } catch (Exception e) {
            return Fail("セットアップを起動できませんでした。", e);
        }
        try {
            Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launcher) }).Dispose();
        } catch (Exception e) {
            return Fail("アップデートは完了しましたが、ランチャーを起動できませんでした。\nもう一度インストールしてください。", e);
        }
        return 0;
    }

    /// <summary>
    /// Returns once the launcher that wrote the request has exited. A process with that id but
    /// another start time is a later one that reused the id, so the launcher is already gone.
    /// </summary>
    private static void WaitForLauncher(int pid, long started) {
        try {
            using (Process parent = Process.GetProcessById(pid)) {
                // Mono reads another process's start time a millisecond or so apart from the
                // launcher's own reading, so a second's difference still counts as the same start.
                if (Math.Abs(parent.StartTime.ToUniversalTime().Ticks - started) > TimeSpan.TicksPerSecond) return;
                // Waited in steps: under Mono, WaitForExit() without a timeout returns at once for a
                // process that is not the caller's child.
                while (!parent.WaitForExit(500)) { }
            }
        } catch (ArgumentException) {
            // No process has that id any more.
        } catch (InvalidOperationException) {
            // It exited between the lookup and the start-time read.
        } catch (System.ComponentModel.Win32Exception) {
            // Its start time cannot be read, so it belongs to another user and is not the launcher.
        }
    }

    /// <summary>
    /// The same check as LauncherUpdate.Matches: the length first, then the lowercase hex SHA-256.
    /// </summary>
    private static bool Matches(string path, string expectedHash, long expectedSize) {
        if (!File.Exists(path) || new FileInfo(path).Length != expectedSize) return false;
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == expectedHash;
        }
    }

    /// <summary>
    /// Tells the user in the launcher's language and returns the exit code 1. The message also goes
    /// to standard error, with the exception when there is one.
    /// </summary>
    private static int Fail(string message, Exception error) {
        Console.Error.WriteLine(message + (error == null ? "" : " " + error.Message));
        MessageBox.Show(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return 1;
    }
}
}
