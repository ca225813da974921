/*
 * Stand-in for the servers the launcher talks to: the account/game server, the download server
 * and the web sign-in site. They are not rebuilt; this one plain program answers the routes and
 * fields the launcher calls, from its requests and its data folder. It listens on 127.0.0.1 at
 * the port given on the command line and prints one line per request.
 *
 *   StubServer.exe <port> <data folder> <first invite code>
 *
 * Routes are registered by the partial files beside this one (Accounts.cs, Downloads.cs, Play.cs).
 * Every handler runs under one lock, so handlers share state without further locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace StubServer
{
    /// <summary>One request as the handlers see it.</summary>
    internal sealed class Request
    {
        public string Method, Path, Query;
        /// <summary>The bearer token, or null.</summary>
        public string Token;
        /// <summary>The JSON body as an object, or an empty one.</summary>
        public Dictionary<string, object> Body;
        /// <summary>Path segments after a route's prefix, for routes registered with a trailing '*'.</summary>
        public string Rest;
    }

    /// <summary>A reply: a status with a JSON object, or raw bytes.</summary>
    internal sealed class Reply
    {
        public int Status = 200;
        public object Json;
        public byte[] Bytes;
        public string ContentType = "application/json";
        public static Reply Ok(object json) { return new Reply { Json = json }; }
        public static Reply Error(int status, string code) { return new Reply { Status = status, Json = new Dictionary<string, object> { { "error", code } } }; }
        public static Reply Data(byte[] bytes) { return new Reply { Bytes = bytes, ContentType = "application/octet-stream" }; }
    }

    internal static partial class Server
    {
        public static string DataDir;
        public static readonly object Gate = new object();
        /// <summary>"METHOD /path" or "METHOD /prefix/*" to handler.</summary>
        static readonly Dictionary<string, Func<Request, Reply>> Routes = new Dictionary<string, Func<Request, Reply>>();

        public static void Route(string key, Func<Request, Reply> handler) { Routes[key] = handler; }

        public static string Write(object value) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value); }
        public static object Parse(string text) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text); }

        static int Main(string[] args)
        {
            if (args.Length != 3) { Console.Error.WriteLine("usage: StubServer.exe <port> <data folder> <first invite code>"); return 2; }
            DataDir = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(DataDir);
            Start(args[2]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            // The launcher's own https names arrive through the TLS proxy of stubs/tls with their
            // own Host header, where the hosts file points them at this machine.
            foreach (var name in new[] { "account.evlanix.example", "bugs.flowgames.example" })
                try { if (Array.IndexOf(Dns.GetHostAddresses(name), IPAddress.Loopback) >= 0) listener.Prefixes.Add("http://" + name + ":" + int.Parse(args[0]) + "/"); }
                catch (System.Net.Sockets.SocketException) { }
            listener.Start();
            Console.WriteLine("listening http://127.0.0.1:" + args[0] + "/ data " + DataDir);
            while (true)
            {
                var context = listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        /// <summary>Each partial file registers its routes and loads its state here.</summary>
        static void Start(string firstInvite)
        {
            StartAccounts(firstInvite);
            StartDownloads();
            StartPlay();
        }

        static void Serve(HttpListenerContext context)
        {
            var r = context.Request;
            var request = new Request { Method = r.HttpMethod, Path = r.Url.AbsolutePath, Query = r.Url.Query };
            var auth = r.Headers["Authorization"];
            if (auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal)) request.Token = auth.Substring(7);
            Reply reply;
            try
            {
                string text;
                using (var reader = new StreamReader(r.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                request.Body = (text.Length > 0 ? Parse(text) as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
                reply = Dispatch(request);
            }
            catch (ArgumentException) { reply = Reply.Error(400, "invalid_request"); }
            catch (Exception e) { Console.WriteLine("error " + e); reply = Reply.Error(500, "server_error"); }
            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(Write(reply.Json ?? new Dictionary<string, object>()));
            response.ContentLength64 = bytes.Length;
            try { response.OutputStream.Write(bytes, 0, bytes.Length); response.Close(); } catch (Exception) { }
            lock (Console.Out) Console.WriteLine(request.Method + " " + request.Path + " " + reply.Status);
        }

        static Reply Dispatch(Request request)
        {
            Func<Request, Reply> handler;
            lock (Gate)
            {
                if (Routes.TryGetValue(request.Method + " " + request.Path, out handler)) return handler(request);
                // The longest registered prefix wins.
                string best = null;
                foreach (var key in Routes.Keys)
                    if (key.EndsWith("*") && (request.Method + " " + request.Path).StartsWith(key.Substring(0, key.Length - 1), StringComparison.Ordinal) &&
                        (best == null || key.Length > best.Length)) best = key;
                if (best == null) return Reply.Error(404, "not_found");
                request.Rest = (request.Method + " " + request.Path).Substring(best.Length - 1);
                return Routes[best](request);
            }
        }
    }
}
