/*
 * Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core / .WinForms), which does not
 * exist off Windows. It renders nothing itself: Navigate serves the navigated origin over loopback
 * HTTP on http://127.0.0.1:<port> (WEBVIEW2_STAND_IN_PORT, default 8710) and prints the address to
 * open in a browser. Each request is answered by raising WebResourceRequested on the UI thread for
 * the same path on the navigated origin (NavigationStarting first for a page load). HTML responses
 * get a small script that defines window.chrome.webview:
 *   postMessage(obj)    POST /.webview2/message with the JSON; raises WebMessageReceived.
 *   addEventListener('message', fn) / removeEventListener
 *                       fn gets every PostWebMessageAsJson as event.data, read by long polling
 *                       GET /.webview2/messages?after=<n>, which answers {"next":n,"messages":[...]}.
 * A script can use the same two endpoints with plain HTTP.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2WebResourceContext { All = 0 }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
    }

    /// <summary>
    /// Carries only the URI; WebView2's request also exposes the method, headers and body.
    /// </summary>
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Returns a fixed string whatever is installed, where WebView2 reports the version of the
        /// installed runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString() { return "stand-in"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // Ignores both folders and completes at once, whereas WebView2 locates the runtime in
            // the browser folder and keeps its profile in the user data folder.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2
    {
        private const string Bridge = "/.webview2/";
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; internal set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        // Never raised: the browser opens its own windows.
#pragma warning disable 67
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>The control whose UI thread raises the events.</summary>
        internal Control Owner;
        private readonly List<string> filters = new List<string>();
        private HttpListener listener;
        private string page;
        /// <summary>Every PostWebMessageAsJson, oldest first; messages[0] has number first.</summary>
        private readonly List<string> messages = new List<string>();
        private int first;
        private TaskCompletionSource<bool> posted = NewSignal();

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            // The context argument is ignored, so every request whose URI matches is raised,
            // whereas WebView2 also filters by resource kind.
            lock (filters) filters.Add(uri);
        }

        /// <summary>Starts the loopback server on the first call and prints the address to open.</summary>
        public void Navigate(string uri)
        {
            // Later calls only change the origin that requests are answered for and do not move
            // the browser, unlike WebView2, which loads the new address.
            page = uri;
            if (listener != null) return;
            string port = System.Environment.GetEnvironmentVariable("WEBVIEW2_STAND_IN_PORT");
            string address = "http://127.0.0.1:" + (string.IsNullOrEmpty(port) ? "8710" : port);
            listener = new HttpListener();
            listener.Prefixes.Add(address + "/");
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "WebView2 stand-in" }.Start();
            Console.WriteLine("WebView2 stand-in: open " + address + new Uri(uri).PathAndQuery + " in a browser");
        }

        public void PostWebMessageAsJson(string json)
        {
            lock (messages)
            {
                messages.Add(json);
                if (messages.Count > 2000) { messages.RemoveRange(0, 1000); first += 1000; }
                var signal = posted;
                posted = NewSignal();
                signal.SetResult(true);
            }
        }

        private static TaskCompletionSource<bool> NewSignal()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private void Accept()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath;
                if (path == Bridge + "message" && request.HttpMethod == "POST")
                {
                    string json;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) json = reader.ReadToEnd();
                    var e = new CoreWebView2WebMessageReceivedEventArgs { Source = page, WebMessageAsJson = json };
                    Owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, e)));
                    response.StatusCode = 204;
                }
                else if (path == Bridge + "messages")
                {
                    int after;
                    string text = await Messages(int.TryParse(request.QueryString["after"], out after) ? after : (int?)null);
                    Send(response, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(text));
                }
                else Resource(request, response);
            }
            catch (Exception x)
            {
                Console.Error.WriteLine("WebView2 stand-in: " + request.Url + ": " + x.Message);
                try { response.StatusCode = 500; } catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The messages numbered from after on (without after: from now on), waiting up to 25 s for
        /// one when there is none yet.
        /// </summary>
        private async Task<string> Messages(int? from)
        {
            int after;
            lock (messages) after = from ?? first + messages.Count;
            for (int round = 0; ; round++)
            {
                Task wait;
                lock (messages)
                {
                    int end = first + messages.Count;
                    if (end > after || round == 1)
                    {
                        var text = new StringBuilder("{\"next\":" + end + ",\"messages\":[");
                        for (int i = Math.Max(after, first); i < end; i++)
                            text.Append(i > Math.Max(after, first) ? "," : "").Append(messages[i - first]);
                        return text.Append("]}").ToString();
                    }
                    wait = posted.Task;
                }
                await Task.WhenAny(wait, Task.Delay(25000));
            }
        }

        /// <summary>A file of the navigated origin, answered by the WebResourceRequested handler.</summary>
        private void Resource(HttpListenerRequest request, HttpListenerResponse response)
        {
            string uri = new Uri(page).GetLeftPart(UriPartial.Authority) + request.Url.PathAndQuery;
            if (request.Url.AbsolutePath == new Uri(page).AbsolutePath || request.Headers["Sec-Fetch-Mode"] == "navigate")
            {
                var n = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
                Owner.Invoke(new Action(() => NavigationStarting?.Invoke(this, n)));
                // 204 leaves the browser on the page it shows.
                if (n.Cancel) { response.StatusCode = 204; return; }
            }
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            if (Filtered(uri)) Owner.Invoke(new Action(() => WebResourceRequested?.Invoke(this, e)));
            var r = e.Response;
            // There is no network behind the stand-in.
            if (r == null) { response.StatusCode = 404; return; }
            response.StatusCode = r.StatusCode;
            if (!string.IsNullOrEmpty(r.ReasonPhrase)) response.StatusDescription = r.ReasonPhrase;
            string type = null;
            foreach (var line in (r.Headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon < 1) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) type = value;
                else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) response.AddHeader(name, value);
            }
            byte[] body = new byte[0];
            if (r.Content != null)
                using (var content = r.Content)
                using (var copy = new MemoryStream()) { content.CopyTo(copy); body = copy.ToArray(); }
            if (type != null && type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                body = Encoding.UTF8.GetBytes(Inject(Encoding.UTF8.GetString(body)));
            Send(response, type, body);
        }

        private bool Filtered(string uri)
        {
            lock (filters)
                foreach (var f in filters)
                    if (f.EndsWith("*") ? uri.StartsWith(f.Substring(0, f.Length - 1), StringComparison.OrdinalIgnoreCase)
                                        : uri.Equals(f, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Puts the window.chrome.webview script first in the head (or the document).</summary>
        private string Inject(string html)
        {
            int next;
            lock (messages) next = first + messages.Count;
            string script = "<script>(function () {\n" +
                "  var next = " + next + ", target = new EventTarget(), sent = Promise.resolve();\n" +
                "  function poll() {\n" +
                "    fetch('" + Bridge + "messages?after=' + next, { cache: 'no-store' })\n" +
                "      .then(function (r) { if (!r.ok) throw new Error(r.status); return r.json(); })\n" +
                "      .then(function (m) {\n" +
                "        next = m.next;\n" +
                "        m.messages.forEach(function (d) { target.dispatchEvent(new MessageEvent('message', { data: d })); });\n" +
                "        poll();\n" +
                "      }, function () { setTimeout(poll, 1000); });\n" +
                "  }\n" +
                "  window.chrome = window.chrome || {};\n" +
                "  window.chrome.webview = {\n" +
                "    postMessage: function (o) {\n" +
                "      var body = JSON.stringify(o);\n" +
                "      sent = sent.then(function () { return fetch('" + Bridge + "message', { method: 'POST', body: body }); }).catch(function () { });\n" +
                "    },\n" +
                "    addEventListener: target.addEventListener.bind(target),\n" +
                "    removeEventListener: target.removeEventListener.bind(target)\n" +
                "  };\n" +
                "  poll();\n" +
                "})();</script>";
            var head = Regex.Match(html, "<head[^>]*>", RegexOptions.IgnoreCase);
            return head.Success ? html.Insert(head.Index + head.Length, script) : script + html;
        }

        private static void Send(HttpListenerResponse response, string type, byte[] body)
        {
            if (type != null) response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment is kept as given, so null stays null, whereas WebView2 creates a
            // default environment; the returned task is already complete.
            CoreWebView2 = new CoreWebView2 { Environment = environment, Owner = this };
            return Task.CompletedTask;
        }
    }
}
