/*
 * Runs the launcher under mono as a child process and talks to its page bridge over HTTP on
 * loopback. Start picks a free port for the bridge, collects the process output and blocks until
 * the launcher prints a page address. Call posts a message with a fresh id and waits on the
 * replies monitor. A background Poll loop fetches posted messages, files replies by id and wakes
 * waiting callers, and collects messages without an id as events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace WellaTia.Tests
{
    /// <summary>
    /// The real launcher (out/ApexFlowLauncher.exe under mono) with its WebView2 stand-in on a free
    /// loopback port. Call posts a page message through the stand-in's bridge, as the page script
    /// does, and waits for the reply with the same id; every {event, data} message goes to Events.
    /// </summary>
    internal sealed class LauncherHost : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Replies are keyed by call id, and the dictionary doubles as the monitor that Call and
        /// Poll share; the events list below is guarded by the same lock.
        /// </summary>
        private readonly Dictionary<long, object> replies = new Dictionary<long, object>();
        private readonly List<Dictionary<string, object>> events = new List<Dictionary<string, object>>();
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Holds only scheme, host and port; bridge paths are appended to it.
        /// </summary>
        private string origin;
        private long lastId;
        private volatile bool disposed;

        public Process Process { get; private set; }
        /// <summary>The address the launcher printed, e.g. http://127.0.0.1:port/index.html.</summary>
        public string PageUrl { get; private set; }
        public IReadOnlyList<Dictionary<string, object>> Events { get { lock (replies) return events.ToArray(); } }
        /// <summary>All the launcher printed so far (stdout and stderr).</summary>
        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>
        /// The environment entries passed in are applied last, so they can override the profile,
        /// local data and port values set here.
        /// </summary>
        public static LauncherHost Start(string profileDir, string localAppData, IDictionary<string, string> env = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(TestPaths.Out, "ApexFlowLauncher.exe") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["LAUNCHER_PROFILE"] = profileDir;
            start.EnvironmentVariables["LOCALAPPDATA"] = localAppData;
            start.EnvironmentVariables["WEBVIEW2_STAND_IN_PORT"] = FreePort().ToString();
            if (env != null) foreach (var kv in env) start.EnvironmentVariables[kv.Key] = kv.Value;
            var host = new LauncherHost();
            string address = null;
            // Stdout and stderr share one handler; the first loopback URL seen on either becomes
            // the page address, and later ones are ignored.
            DataReceivedEventHandler read = (s, e) =>
            {
                if (e.Data == null) return;
                lock (host.output) host.output.AppendLine(e.Data);
                var m = Regex.Match(e.Data, @"http://127\.0\.0\.1:\d+/\S*");
                if (m.Success && address == null) address = m.Value;
            };
            host.Process = new Process { StartInfo = start };
            host.Process.OutputDataReceived += read;
            host.Process.ErrorDataReceived += read;
            host.Process.Start();
            host.Process.BeginOutputReadLine();
            host.Process.BeginErrorReadLine();
            var until = DateTime.UtcNow.AddSeconds(60);
            while (address == null)
            {
                if (host.Process.HasExited || DateTime.UtcNow > until)
                {
                    // The short pause lets remaining output lines arrive so the exception message
                    // includes them.
                    Thread.Sleep(200);
                    host.Dispose();
                    throw new InvalidOperationException("The launcher printed no address:\n" + host.Output);
                }
                Thread.Sleep(100);
            }
            host.PageUrl = address;
            host.origin = new Uri(address).GetLeftPart(UriPartial.Authority);
            // Poll starts only after origin is set, because it builds its URLs from it.
            new Thread(host.Poll) { IsBackground = true }.Start();
            return host;
        }

        /// <summary>
        /// Posts {id, method, args} and returns the reply's result (an error result is the
        /// {error, detail} dictionary).
        /// </summary>
        public object Call(string method, params object[] args)
        {
            // Interlocked gives each concurrent call its own id, so replies can't be mixed up.
            long id = Interlocked.Increment(ref lastId);
            string body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "args", args } });
            // A successful post only means the message was accepted; the result arrives later
            // through Poll.
            using (var r = Http.PostAsync(origin + "/.webview2/message", new StringContent(body, Encoding.UTF8, "application/json")).Result)
                r.EnsureSuccessStatusCode();
            var until = DateTime.UtcNow.AddSeconds(120);
            lock (replies)
            {
                object result;
                // A reply stored before this lock is taken is still found, because replies wait in
                // the dictionary until read.
                while (!replies.TryGetValue(id, out result))
                {
                    if (DateTime.UtcNow > until || Process.HasExited)
                        throw new TimeoutException("No reply to " + method + ":\n" + Output);
                    // Waiting releases the lock so Poll can store replies; the one-second bound
                    // rechecks the deadline and process exit even if no pulse comes.
                    Monitor.Wait(replies, 1000);
                }
                // Removing the reply keeps the dictionary from growing with finished calls.
                replies.Remove(id);
                return result;
            }
        }

        /// <summary>Reads every message the launcher posts to the page, from its start on.</summary>
        private void Poll()
        {
            // Starting at 0 fetches every message since the launcher started; each response
            // supplies the next cursor.
            long next = 0;
            while (!disposed)
            {
                try
                {
                    string text = Http.GetStringAsync(origin + "/.webview2/messages?after=" + next).Result;
                    // The raised length limit keeps large message batches from being rejected
                    // while parsing.
                    var m = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text);
                    next = Convert.ToInt64(m["next"]);
                    lock (replies)
                    {
                        foreach (var d in ((object[])m["messages"]).OfType<Dictionary<string, object>>())
                        {
                            // A message with an id is a reply and its result may be null; messages
                            // without an id are events.
                            if (d.ContainsKey("id")) replies[Convert.ToInt64(d["id"])] = d["result"];
                            else events.Add(d);
                        }
                        // Every waiting Call wakes and checks for its own id.
                        Monitor.PulseAll(replies);
                    }
                }
                catch (Exception)
                {
                    // Failed requests are retried every 200 ms until the process exits.
                    if (Process.HasExited) return;
                    Thread.Sleep(200);
                }
            }
        }

        internal static int FreePort()
        {
            // Binding to port 0 lets the system choose an unused port, which is read back and
            // released for the launcher to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            // Setting disposed stops Poll, and the InvalidOperationException catch keeps Dispose
            // from throwing when there is no running process to query or kill.
            disposed = true;
            try { if (!Process.HasExited) Process.Kill(); Process.WaitForExit(10000); }
            catch (InvalidOperationException) { }
        }
    }
}
