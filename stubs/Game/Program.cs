/*
 * Stand-in for the game client (s30_launcher.exe): it plays the client's side of the file protocol
 * in platform/ beside the executable and nothing more. At start it empties the event file and logs
 * "local inbox ready". It then consumes platform/s30_command.txt (reads it, then deletes it), echoes
 * each command line to the log as the console does ("] <command>") and, per command line:
 * "connect <endpoint>" logs "[signon] result=1 state=8"; "apexflow_ui_run" and
 * "apexflow_client_run" read apexflow_ui_script.txt and log "[script-run]", and a custom-room
 * script's "apexflow_event cm_sync_ok <rev>" is answered in the event file; "quit" exits with 0.
 * Other input (a player's clicks, dialog answers) is what a person or a test appends to
 * platform/apexflow_lobby_event.txt as "<seq> <kind> [<value>]".
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace S30Stand
{
    internal static class Program
    {
        static readonly Encoding Utf8 = new UTF8Encoding(false);
        static string platform;
        static long seq;

        static void Log(string line) { File.AppendAllText(Path.Combine(platform, "logs", "s30_bootstrap.log"), line + "\n", Utf8); }

        static void Event(string kind, string value) { File.AppendAllText(Path.Combine(platform, "apexflow_lobby_event.txt"), ++seq + " " + kind + " " + value + "\n", Utf8); }

        static int Main()
        {
            platform = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location)), "platform");
            Directory.CreateDirectory(Path.Combine(platform, "logs"));
            // Events of an earlier run must not replay.
            File.WriteAllText(Path.Combine(platform, "apexflow_lobby_event.txt"), "", Utf8);
            Log("local inbox ready");
            string inbox = Path.Combine(platform, "s30_command.txt");
            while (true)
            {
                Thread.Sleep(50);
                if (!File.Exists(inbox)) continue;
                string commands = File.ReadAllText(inbox, Utf8);
                // Deleting the file tells the launcher the command was consumed.
                File.Delete(inbox);
                foreach (string raw in commands.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length > 0) Log("] " + line);
                    if (line == "quit") return 0;
                    if (line.StartsWith("connect ", StringComparison.Ordinal)) Log("[signon] result=1 state=8");
                    else if (line == "apexflow_ui_run" || line == "apexflow_client_run")
                    {
                        string path = Path.Combine(platform, "apexflow_ui_script.txt");
                        string script = File.Exists(path) ? File.ReadAllText(path, Utf8) : "";
                        Log("[script-run] " + line);
                        Match sync = Regex.Match(script, @"apexflow_event cm_sync_ok (\d+)");
                        if (sync.Success) Event("cm_sync_ok", sync.Groups[1].Value);
                    }
                }
            }
        }
    }
}
