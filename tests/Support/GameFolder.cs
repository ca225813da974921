using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WellaTia.Tests
{
    /// <summary>
    /// A game's platform folder as a player at the game sees it: appends game events, and keeps
    /// every script the launcher gives the game (each stays in apexflow_ui_script.txt for at least a
    /// second, so a 20 ms watch sees them all).
    /// </summary>
    internal sealed class GameFolder : IDisposable
    {
        readonly List<string> scripts = new List<string>();
        readonly Thread watch;
        volatile bool stopped;
        int cursor;
        long seq = 1000;
        public readonly string Platform;

        public GameFolder(string platform)
        {
            Platform = platform;
            string last = Read("apexflow_ui_script.txt");
            watch = new Thread(() =>
            {
                while (!stopped)
                {
                    string text = Read("apexflow_ui_script.txt");
                    if (text != null && text != last) lock (scripts) scripts.Add(last = text);
                    Thread.Sleep(20);
                }
            }) { IsBackground = true };
            watch.Start();
        }

        /// <summary>A file of the folder, read while the game may write it, or null.</summary>
        public string Read(string name)
        {
            try
            {
                using (var s = new FileStream(Path.Combine(Platform, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
            catch (IOException) { return null; }
        }

        public string Log => Read(Path.Combine("logs", "s30_bootstrap.log")) ?? "";

        /// <summary>Appends "&lt;seq&gt; &lt;kind&gt; [&lt;value&gt;]" as the game does for a player's input.</summary>
        public void Event(string kind, string value = "") =>
            File.AppendAllText(Path.Combine(Platform, "apexflow_lobby_event.txt"), ++seq + " " + kind + " " + value + "\n");

        /// <summary>Types a console command into the game: the command file, once the last one is consumed.</summary>
        public void Command(string command)
        {
            string inbox = Path.Combine(Platform, "s30_command.txt");
            Until(() => File.Exists(inbox) ? null : "", "a free command file");
            File.WriteAllText(inbox + ".tmp", command);
            File.Move(inbox + ".tmp", inbox);
        }

        /// <summary>The next script given to the game, after those already matched, that contains text.</summary>
        public string Script(string text)
        {
            try
            {
                return Until(() =>
                {
                    lock (scripts)
                        for (int i = cursor; i < scripts.Count; i++)
                            if (scripts[i].Contains(text)) { cursor = i + 1; return scripts[i]; }
                    return null;
                }, "script with " + text);
            }
            catch (TimeoutException e)
            {
                lock (scripts) throw new TimeoutException(e.Message + " after " + cursor + " of " + scripts.Count + " scripts:\n" +
                    string.Join("\n", scripts.Select(x => x.Length > 100 ? x.Substring(0, 100) : x)) + "\nlog:\n" + Log);
            }
        }

        /// <summary>The id of the next dialog whose script contains text: an AskInGame answer id by default.</summary>
        public string Dialog(string text, string pattern = "\\+ \" (\\d+)\" \\)") => Regex.Match(Script(text), pattern).Groups[1].Value;

        public static string Hex(string text) => string.Concat(Encoding.UTF8.GetBytes(text).Select(b => b.ToString("x2")));

        public static T Until<T>(Func<T> probe, string what) where T : class
        {
            var until = DateTime.UtcNow.AddSeconds(25);
            while (DateTime.UtcNow < until)
            {
                T found = probe();
                if (found != null) return found;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no " + what);
        }

        public void Dispose()
        {
            stopped = true;
            watch.Join(2000);
        }
    }
}
