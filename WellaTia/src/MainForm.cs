/*
 * Hosts the launcher's web interface in WebView2 and carries out what the page asks for. Pages are
 * served from embedded resources under a private origin. Each page message is routed by method
 * name to an async handler, and the reply is posted back with the same id; progress and state
 * changes go to the page as separate events. Handlers share mutable state: session, latest
 * version, busy task, running game and native reservation. They check that state at the start, so
 * install, uninstall, update, play and folder changes never overlap. Account and download servers
 * are reached over HTTP with a bearer token that is refreshed on demand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WellaTia
{
    /// <summary>ゲームの導入・更新・起動を管理するランチャー画面（WebView2）。</summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Private origin for the embedded pages; it is also the prefix checked before any
        /// navigation or page message is accepted.
        /// </summary>
        private const string Origin = "https://launcher.local";
        /// <summary>
        /// Shared client for every account-server call; it is built once in the static constructor.
        /// </summary>
        private static readonly HttpClient Api;
        /// <summary>
        /// Account server origin, normalized through Credentials both on load and when saved from
        /// the page.
        /// </summary>
        private string server;
        private string downloads;
        private string installDir;
        private string gameLanguage;
        private string graphicsPreset;
        private bool? hdTextures; // null = まだ選んでいない
        private const string HdPack = "hd";
        /// <summary>
        /// Whether the latest manifest offers the HD pack; it is only rechecked when the latest
        /// version differs from packsCheckedFor.
        /// </summary>
        private bool hdOffered;
        private string packsCheckedFor;
        /// <summary>
        /// Reply from the session endpoint: token, downloadToken, expires, name and admin flags;
        /// EnsureSession replaces it while holding sessionLock.
        /// </summary>
        private Dictionary<string, object> session;
        /// <summary>
        /// After RefreshLatest, exactly one of latest and latestError is set.
        /// </summary>
        private LatestInfo latest;
        private string latestError;
        /// <summary>
        /// Non-null means a long task is running; its value is reported to the page as busy, and
        /// every guarded handler refuses with busy while it is set.
        /// </summary>
        private string taskKind;
        private CancellationTokenSource taskCancel;
        /// <summary>
        /// Set from just before start until the Exited handler clears it on the UI thread; non-null
        /// means the game counts as running.
        /// </summary>
        private Process game;
        /// <summary>
        /// Server reply from the play endpoint; its session field is used for heartbeats and for
        /// the final leave call.
        /// </summary>
        private Dictionary<string, object> nativeReservation;
        private CancellationTokenSource nativeHeartbeat;
        /// <summary>
        /// Turns a native game's bootstrap log into uploaded diagnostic events while it runs.
        /// </summary>
        private NativeDiagnostics diagnostics;
        /// <summary>
        /// Covers the awaits in Play before game is assigned, so a second play or a name or server
        /// change cannot slip in.
        /// </summary>
        private bool startingGame;
        private LauncherUpdateInfo launcherUpdate;
        private string launcherUpdateError;
        /// <summary>
        /// Once set, the busy state is not reset and closing skips every prompt, because the
        /// updater takes over.
        /// </summary>
        private bool installingLauncher;
        private NativeLobby activeLobby;
        /// <summary>
        /// Linked to nativeHeartbeat; StartLobby cancels it, which stops only the heartbeat loop
        /// started for lobby clients.
        /// </summary>
        private CancellationTokenSource lobbyStarted;
        /// <summary>
        /// Sequential layout so the fields marshal in the order FlashWindowEx reads them; Size must
        /// hold the marshalled size of the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FlashInfo
        {
            public uint Size;
            public IntPtr Window;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }
        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);

        /// <summary>
        /// An explicit choice wins; with no choice yet, the answer follows whether the HD pack is
        /// already installed in installDir.
        /// </summary>
        private bool WantHd
        {
            get { return hdTextures.HasValue ? hdTextures.Value : Installer.HasPack(installDir, HdPack); }
        }

        /// <summary>
        /// Pack ids passed to the installer: just the HD pack when wanted, otherwise an empty list.
        /// </summary>
        private string[] SelectedPacks
        {
            get { return WantHd ? new[] { HdPack } : new string[0]; }
        }

        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(10, 11, 16) };
        /// <summary>
        /// The environment variable overrides the profile folder; it holds the settings file,
        /// WebView2 data and the launcher update cache.
        /// </summary>
        private readonly string profileDir =
            Environment.GetEnvironmentVariable("LAUNCHER_PROFILE") ??
            Path.Combine(Credentials.LocalAppData, "ApexExplorerLauncher");
        /// <summary>
        /// Single slot, so concurrent callers wait and then reuse the session the first caller
        /// refreshed instead of each calling the server.
        /// </summary>
        private readonly SemaphoreSlim sessionLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Allow-list of servable resource names and their content types; any other path gets a
        /// 404.
        /// </summary>
        private static readonly Dictionary<string, string> Pages = new Dictionary<string, string>
        {
            { "index.html", "text/html; charset=utf-8" },
            { "style.css", "text/css" },
            { "app.js", "text/javascript" },
            { "bridge.js", "text/javascript" },
            { "icon.png", "image/png" },
        };

        /// <summary>
        /// Settings load before the web view starts, so the first overview already sees the saved
        /// servers and folder.
        /// </summary>
        public MainForm()
        {
            Text = Program.Title;
            BackColor = Color.FromArgb(10, 11, 16);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Sizes are given in logical units and scaled to the screen DPI (read from a Graphics:
            // Mono's Windows Forms has no LogicalToDeviceUnits).
            float dpi; using (var g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX / 96f;
            Size = new Size((int)(1080 * dpi), (int)(700 * dpi));
            MinimumSize = new Size((int)(900 * dpi), (int)(600 * dpi));
            Controls.Add(web);
            LoadSettings();
            Load += async (s, e) => await InitWeb();
            FormClosing += OnClosing;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Applies the window attributes once the native handle exists; the DllImport failures are
        /// caught for systems without these exports.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // ダークなタイトルバーとタイトル色。古いWindowsでは黙って何もしない。
            try
            {
                int dark = 1;
                // Read as 0x00BBGGRR, the bytes give red 0x0A, green 0x0B and blue 0x10, which is
                // the 10, 11, 16 used for BackColor.
                int color = 0x00100B0A; // COLORREF: 背景色と同じ暗い色
                DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
                DwmSetWindowAttribute(Handle, 35, ref color, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        // ---------------------------------------------------------------- settings

        private string SettingsFile { get { return Path.Combine(profileDir, "launcher.json"); } }

        /// <summary>
        /// Any read or parse failure is swallowed and leaves s null; the fallbacks after ?? then
        /// supply the default install folder and language.
        /// </summary>
        private void LoadSettings()
        {
            Dictionary<string, object> s = null;
            try { s = Json.Object(File.ReadAllText(SettingsFile)); }
            catch { }
            server = Credentials.AccountServer(Json.Str(s, "server"));
            downloads = Credentials.DownloadServer(Json.Str(s, "downloads"));
            // File access failures while rewriting stored origins are ignored, so startup
            // continues with the values already read.
            try { Credentials.UpgradeOrigins(SettingsFile, s); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            installDir = Json.Str(s, "installDir") ??
                         Path.Combine(Credentials.LocalAppData, "ApexFlow", "Game");
            gameLanguage = Json.Str(s, "gameLanguage") ?? "auto";
            // An unknown or missing preset falls back to standard rather than being kept.
            graphicsPreset = NativeGame.IsGraphicsPreset(Json.Str(s, "graphicsPreset"))
                ? Json.Str(s, "graphicsPreset") : "standard";
            hdTextures = Json.Bool(s, "hdTextures");
        }

        /// <summary>
        /// hdTextures is written only when chosen, so a null choice stays null on the next load and
        /// WantHd keeps following the installed packs.
        /// </summary>
        private void SaveSettings()
        {
            Directory.CreateDirectory(profileDir);
            var s = new Dictionary<string, object>
            {
                { "server", server }, { "downloads", downloads }, { "installDir", installDir },
                { "gameLanguage", gameLanguage }, { "graphicsPreset", graphicsPreset },
            };
            if (hdTextures.HasValue) s["hdTextures"] = hdTextures.Value;
            File.WriteAllText(SettingsFile, Json.Write(s));
        }

        // ---------------------------------------------------------------- web host

        /// <summary>アカウントサーバーの接続先を検証する。http はloopbackの開発用に限る。</summary>
        private static string ApiOrigin(string value)
        {
            return ValidOrigin(value, u =>
                u.Scheme == "https" || (u.Scheme == "http" &&
                (u.Host == "127.0.0.1" || u.Host == "localhost" || u.Host == "[::1]")));
        }

        /// <summary>ダウンロードサーバーの接続先を検証する。</summary>
        private static string DownloadOrigin(string value)
        {
            // Unlike the account server, plain http is allowed for any host here.
            return ValidOrigin(value, u => u.Scheme == "https" || u.Scheme == "http");
        }

        /// <summary>
        /// Input is trimmed, must be absolute, and may carry no user info, query, fragment or path
        /// beyond a single slash. It returns scheme, host and port only, so a value ending in a
        /// slash comes back without it, and one ending in /api is rejected.
        /// </summary>
        private static string ValidOrigin(string value, Func<Uri, bool> allowed)
        {
            Uri u;
            if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out u) ||
                u.UserInfo != "" || u.Query != "" || u.Fragment != "" ||
                u.AbsolutePath != "/" || !allowed(u))
                throw new LauncherException("invalid_server");
            return u.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// The WebView2 data lives under the profile folder. Browser features such as context
        /// menus, dev tools, zoom and autofill are turned off, requests to the private origin are
        /// answered from resources, and navigation leaves the origin never.
        /// </summary>
        private async Task InitWeb()
        {
            var env = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(profileDir, "WebView2"));
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (s, e) =>
            {
                // The leading slash is removed, and only allow-listed names are looked up as
                // embedded resources with the renderer. prefix; a missing resource also yields
                // 404.
                var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
                Stream data = Pages.ContainsKey(path)
                    ? typeof(MainForm).Assembly.GetManifestResourceStream("renderer." + path) : null;
                e.Response = data == null
                    ? core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                    : core.Environment.CreateWebResourceResponse(
                        data, 200, "OK",
                        "Content-Type: " + Pages[path] + "\r\nCache-Control: no-store");
            };
            core.NavigationStarting += (s, e) =>
            {
                // Any navigation outside the private origin is cancelled, including redirects of
                // the main page.
                if (!e.Uri.StartsWith(Origin + "/")) e.Cancel = true;
            };
            // Marking the request handled without giving a window means new windows are never
            // opened.
            core.NewWindowRequested += (s, e) => { e.Handled = true; };
            core.WebMessageReceived += OnMessage;
            core.Navigate(Origin + "/index.html");
        }

        /// <summary>
        /// Drops the message when the form is gone or the web view has not finished starting.
        /// </summary>
        private void Post(object value)
        {
            if (!IsDisposed && web.CoreWebView2 != null)
                web.CoreWebView2.PostWebMessageAsJson(Json.Write(value));
        }

        /// <summary>
        /// Events carry an event key instead of an id, so the page can tell them apart from
        /// replies; calls from worker threads are marshalled to the UI thread first.
        /// </summary>
        private void Emit(string name, object data)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
                BeginInvoke(new Action(() => Post(new Dictionary<string, object>
                    { { "event", name }, { "data", data } })));
            else
                Post(new Dictionary<string, object> { { "event", name }, { "data", data } });
        }

        /// <summary>
        /// Expects an object with id, method and args. Every failure becomes an error/detail object
        /// in the reply, so the page always gets a result for its id. Unparsable messages and
        /// messages from other origins get no reply.
        /// </summary>
        private async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!e.Source.StartsWith(Origin + "/")) return;
            Dictionary<string, object> message;
            try { message = Json.Object(e.WebMessageAsJson); }
            catch { return; }
            object result;
            try { result = await Dispatch(Json.Str(message, "method"), Json.Arr(message, "args") ?? new object[0]); }
            catch (LauncherException x) { result = Failure(x.Code, x.Detail); }
            catch (Exception x) { result = Failure("unknown_error", x.Message); }
            Post(new Dictionary<string, object> { { "id", Json.Long(message, "id") }, { "result", result } });
        }

        /// <summary>
        /// Error shape used for replies: a code string plus an optional detail such as a minimum
        /// version or a folder.
        /// </summary>
        private static Dictionary<string, object> Failure(string code, object detail)
        {
            return new Dictionary<string, object> { { "error", code }, { "detail", detail } };
        }

        /// <summary>
        /// First argument when it is an object, else an empty dictionary, so later lookups never
        /// see null.
        /// </summary>
        private static Dictionary<string, object> Arg(object[] args)
        {
            if (args.Length == 0) return new Dictionary<string, object>();
            return args[0] as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// First argument as text, or empty when there is none.
        /// </summary>
        private static string TextArg(object[] args)
        {
            return args.Length == 0 ? "" : Convert.ToString(args[0]) ?? "";
        }

        /// <summary>
        /// Maps method names to handlers. Simple settings and UI actions complete at once; long
        /// ones are wrapped into Task&lt;object&gt;. Exceptions thrown here, before any task
        /// exists, reach OnMessage's catch in the same way as failed tasks.
        /// </summary>
        private Task<object> Dispatch(string method, object[] args)
        {
            switch (method)
            {
                case "overview": return Wrap(OverviewWithSession());
                case "register": return Wrap(Register(Arg(args)));
                case "setName": return Wrap(SetName(TextArg(args)));
                case "install": return Wrap(RunTask("install", Install));
                case "repair": return Wrap(RunTask("repair", Repair));
                // Signals whichever task owns taskCancel; with nothing running it still answers
                // true.
                case "cancel":
                    if (taskCancel != null) taskCancel.Cancel();
                    return Task.FromResult<object>(true);
                case "uninstall":
                    return Wrap(Uninstall(Json.Bool(Arg(args), "removeUserData") == true));
                case "play": return Wrap(Play());
                case "chooseDir": return Wrap(ChooseDir());
                case "installPlan": return Wrap(InstallPlan());
                case "saveHdTextures":
                    // Pack choice cannot change during a task; the argument must be a JSON
                    // boolean, so a string such as true is rejected.
                    if (taskKind != null) throw new LauncherException("busy");
                    if (args.Length < 1 || !(args[0] is bool)) throw new LauncherException("invalid_request");
                    hdTextures = (bool)args[0];
                    SaveSettings();
                    return Task.FromResult<object>(Overview());
                case "saveServers": return Wrap(SaveServers(Arg(args)));
                case "saveGameLanguage":
                {
                    var value = TextArg(args);
                    if (value != "auto" && value != "japanese" && value != "english")
                        throw new LauncherException("invalid_request");
                    gameLanguage = value;
                    SaveSettings();
                    return Task.FromResult<object>(Overview());
                }
                case "saveGraphicsPreset":
                {
                    var value = TextArg(args);
                    if (!NativeGame.IsGraphicsPreset(value)) throw new LauncherException("invalid_request");
                    graphicsPreset = value;
                    SaveSettings();
                    return Task.FromResult<object>(Overview());
                }
                case "openFolder":
                    // Before installing, the folder may not exist yet, so its parent is opened
                    // instead.
                    Process.Start("explorer.exe", "\"" +
                        (Directory.Exists(installDir) ? installDir : Path.GetDirectoryName(installDir)) + "\"");
                    return Task.FromResult<object>(true);
                case "updateLauncher":
                case "downloadLauncher":
                    return Wrap(UpdateLauncher());
                // A null body makes Call send GET; the issue case sends POST to the same route.
                case "invites": return Wrap(Authed(t => Call("/api/launcher/invites", null, t)));
                case "issueInvites":
                {
                    var a = Arg(args);
                    // ToInt turns missing or non-numeric count and days into -1, which is sent to
                    // the server unchanged.
                    return Wrap(Authed(t => Call("/api/launcher/invites",
                        new Dictionary<string, object>
                        {
                            { "count", ToInt(a, "count") }, { "days", ToInt(a, "days") },
                            { "label", Json.Str(a, "label") ?? "" },
                        }, t)));
                }
                case "revokeInvite":
                {
                    var id = TextArg(args);
                    // Exactly 12 lowercase hex characters, so the id cannot add path segments to
                    // the route.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9a-f]{12}$"))
                        throw new LauncherException("invalid_request");
                    return Wrap(Authed(t => Call("/api/launcher/invites/" + id + "/revoke",
                        new Dictionary<string, object>(), t)));
                }
                case "copy":
                    // 長すぎる文字列は切り詰めてクリップボードへ渡す。
                    Clipboard.SetText(TextArg(args).Length > 10000 ? TextArg(args).Substring(0, 10000) : TextArg(args));
                    return Task.FromResult<object>(true);
                case "social": return Wrap(Authed(t => Call("/api/launcher/social", null, t)));
                case "friendRequest":
                {
                    // Trimmed names of 1 to 24 characters are accepted; an empty or
                    // whitespace-only name fails as invalid_name.
                    var name = (TextArg(args) ?? "").Trim();
                    if (name.Length < 1 || name.Length > 24) throw new LauncherException("invalid_name");
                    return Wrap(Authed(t => Call("/api/launcher/friends/request",
                        new Dictionary<string, object> { { "name", name } }, t)));
                }
                case "friendAccept": return Wrap(Authed(t => Call("/api/launcher/friends/accept", AccountRef(args), t)));
                case "friendRemove": return Wrap(Authed(t => Call("/api/launcher/friends/remove", AccountRef(args), t)));
                case "partyInvite": return Wrap(Authed(t => Call("/api/launcher/party/invite", AccountRef(args), t)));
                case "partyKick": return Wrap(Authed(t => Call("/api/launcher/party/kick", AccountRef(args), t)));
                case "partyJoin": return Wrap(Authed(t => Call("/api/launcher/party/join", PartyRef(args), t)));
                case "partyDecline": return Wrap(Authed(t => Call("/api/launcher/party/decline", PartyRef(args), t)));
                case "partyLeave": return Wrap(Authed(t => Call("/api/launcher/party/leave", new Dictionary<string, object>(), t)));
                case "privateState":
                {
                    // Without a running game and lobby, the page gets available false; running
                    // reflects only whether a process exists.
                    if (game == null || activeLobby == null)
                        return Task.FromResult<object>(new Dictionary<string, object> { { "available", false }, { "running", game != null } });
                    var state = activeLobby.LauncherPrivateState();
                    state["running"] = true;
                    return Task.FromResult<object>(state);
                }
                case "privateAction":
                {
                    if (game == null || activeLobby == null) throw new LauncherException("private_not_running");
                    var a = Arg(args);
                    object value;
                    // value is passed through in whatever JSON type the page sent; it is null when
                    // the key is absent.
                    return Wrap(activeLobby.LauncherPrivateAction(Json.Str(a, "kind"), a.TryGetValue("value", out value) ? value : null));
                }
                case "privateCatalog":
                    if (game == null || activeLobby == null)
                        throw new LauncherException("private_not_running");
                    return Wrap(activeLobby.PrivateCatalog());
                case "attention":
                {
                    // フォアグラウンドは奪わず、フォーカスが無いときはタスクバーで点滅させて知らせる。
                    if (!ContainsFocus)
                    {
                        // Count and Timeout are zero; Size is set as FlashInfo requires.
                        var flash = new FlashInfo { Size = (uint)Marshal.SizeOf(typeof(FlashInfo)), Window = Handle, Flags = 0x0000000F, Count = 0, Timeout = 0 };
                        FlashWindowEx(ref flash);
                    }
                    return Task.FromResult<object>(true);
                }
                default: throw new LauncherException("invalid_request");
            }
        }

        /// <summary>
        /// Converts each typed handler task into Task&lt;object&gt;, so every case returns the same
        /// type.
        /// </summary>
        private static async Task<object> Wrap<T>(Task<T> task)
        {
            return await task;
        }

        /// <summary>
        /// Account ids must be exactly 24 lowercase hex characters before they are sent as id.
        /// </summary>
        private static Dictionary<string, object> AccountRef(object[] args)
        {
            var id = TextArg(args);
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9a-f]{24}$"))
                throw new LauncherException("invalid_request");
            return new Dictionary<string, object> { { "id", id } };
        }

        /// <summary>
        /// Party ids must be exactly 16 lowercase hex characters.
        /// </summary>
        private static Dictionary<string, object> PartyRef(object[] args)
        {
            var p = TextArg(args);
            if (!System.Text.RegularExpressions.Regex.IsMatch(p, "^[0-9a-f]{16}$"))
                throw new LauncherException("invalid_request");
            return new Dictionary<string, object> { { "party", p } };
        }

        /// <summary>
        /// Example: "5" gives 5, while a missing key, "abc" or 2.5, whose text is not an integer,
        /// gives -1.
        /// </summary>
        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object value;
            int n;
            return int.TryParse(Convert.ToString(d.TryGetValue(key, out value) ? value : null), out n) ? n : -1;
        }

        /// <summary>
        /// Adds the bearer header only when a token is given. Transport failures, including the
        /// client timeout, become network_error. A non-JSON body is treated as empty, so a failed
        /// status with no body reports server_error.
        /// </summary>
        private async Task<Dictionary<string, object>> Call(
            string route, Dictionary<string, object> body, string token = null)
        {
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post,
                server + route);
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
            {
                // The body is copied first, so the caller's dictionary is never changed by the
                // added version and protocol fields.
                var withMeta = new Dictionary<string, object>(body);
                withMeta["launcherVersion"] = Program.Version;
                withMeta["protocol"] = 1;
                request.Content = new StringContent(Json.Write(withMeta), Encoding.UTF8, "application/json");
            }
            HttpResponseMessage response;
            string text;
            try
            {
                response = await Api.SendAsync(request);
                text = await response.Content.ReadAsStringAsync();
            }
            catch (Exception) { throw new LauncherException("network_error"); }
            Dictionary<string, object> data;
            try { data = Json.Object(text); }
            catch { data = new Dictionary<string, object>(); }
            // The server's error code becomes the exception code, and minimumVersion becomes its
            // detail.
            if (!response.IsSuccessStatusCode)
                throw new LauncherException(
                    Json.Str(data, "error") ?? "server_error", Json.Str(data, "minimumVersion"));
            return data;
        }

        /// <summary>
        /// The cached session is reused while more than 120 seconds remain: with expires 1000 and a
        /// clock of 900, only 100 remain, so it is refreshed. force always refreshes. A missing
        /// credential or a needsName reply clears the cache before throwing.
        /// </summary>
        private async Task<Dictionary<string, object>> EnsureSession(bool force = false)
        {
            await sessionLock.WaitAsync();
            try
            {
                if (session != null && !force &&
                    Json.Num(session, "expires") - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > 120)
                    return session;
                var credential = Credentials.Load(server);
                if (credential == null)
                {
                    session = null;
                    throw new LauncherException("not_registered");
                }
                var refreshed = await Call("/api/launcher/session", new Dictionary<string, object>
                {
                    { "accountId", credential.Value.accountId }, { "credential", credential.Value.credential },
                });
                if (Json.Bool(refreshed, "needsName") == true)
                {
                    session = null;
                    throw new LauncherException("needs_name");
                }
                return session = refreshed;
            }
            finally { sessionLock.Release(); }
        }

        /// <summary>期限切れのトークンでは403になるので一度だけ作り直す。</summary>
        private async Task<Dictionary<string, object>> Authed(
            Func<string, Task<Dictionary<string, object>>> call)
        {
            // Only the unauthorized code triggers a second try, with a forced refresh; a second
            // failure and every other error go to the caller.
            try
            {
                var current = await EnsureSession();
                return await call(Json.Str(current, "token"));
            }
            catch (LauncherException e) when (e.Code == "unauthorized")
            {
                var current = await EnsureSession(true);
                return await call(Json.Str(current, "token"));
            }
        }

        /// <summary>
        /// The installer receives a token callback, and its force flag maps to a forced session
        /// refresh. ConfigureAwait(false) keeps the callback from needing the UI thread, because
        /// install work runs inside Task.Run.
        /// </summary>
        private Installer.Client DownloadClient(CancellationToken cancel = default(CancellationToken))
        {
            return new Installer.Client(
                downloads,
                async force => Json.Str(await EnsureSession(force).ConfigureAwait(false), "downloadToken"),
                cancel);
        }

        // ---------------------------------------------------------------- state

        private async Task RefreshLatest()
        {
            // Asks the download server which version follows the installed one; a failure clears
            // latest and records the code for the page.
            try
            {
                latest = await DownloadClient().Check(Installer.InstalledVersion(installDir));
                latestError = null;
            }
            catch (LauncherException e)
            {
                latest = null;
                latestError = e.Code;
                return;
            }
            // The manifest is only fetched for a version not yet checked; a failure leaves
            // packsCheckedFor unchanged, so the next refresh tries again.
            if (latest == null || latest.Version == packsCheckedFor) return;
            try
            {
                var manifest = await DownloadClient().GetManifest(latest);
                hdOffered = manifest.PackIds.Contains(HdPack);
                packsCheckedFor = latest.Version;
            }
            catch (LauncherException) { }
        }

        /// <summary>
        /// Builds the full state snapshot for the page from fields and disk; it makes no network
        /// call.
        /// </summary>
        private Dictionary<string, object> Overview()
        {
            var status = Installer.GetStatus(installDir, latest);
            return new Dictionary<string, object>
            {
                { "settings", new Dictionary<string, object>
                    {
                        { "server", server }, { "downloads", downloads }, { "installDir", installDir },
                        { "gameLanguage", gameLanguage }, { "graphicsPreset", graphicsPreset },
                        { "hdTextures", WantHd }, { "hdOffered", hdOffered },
                    } },
                { "account", session == null ? null : new
                    Dictionary<string, object> { { "name", Json.Str(session, "name") }, { "admin", Json.Bool(session, "admin") == true } } },
                { "status", new Dictionary<string, object>
                    {
                        { "installed", status.Installed }, { "version", status.Version },
                        { "pending", status.Pending }, { "latest", status.Latest },
                        { "updateAvailable", status.UpdateAvailable },
                        { "hdInstalled", status.Installed && Installer.HasPack(installDir, HdPack) },
                    } },
                { "latestError", latestError },
                { "launcher", new Dictionary<string, object>
                    {
                        { "version", Program.Version },
                        { "update", launcherUpdate != null && Installer.CompareVersions(Program.Version, launcherUpdate.Version) < 0 ? launcherUpdate.Version : null },
                        { "error", launcherUpdateError },
                    } },
                { "busy", taskKind },
                { "gameRunning", game != null },
            };
        }

        /// <summary>
        /// The launcher update check runs before the session, so it works unregistered. A session
        /// failure returns the overview with sessionError set and skips the version check.
        /// </summary>
        private async Task<Dictionary<string, object>> OverviewWithSession()
        {
            // 未登録でも更新確認は行う。
            try
            {
                launcherUpdate = await LauncherUpdate.Check(server, CancellationToken.None);
                launcherUpdateError = null;
            }
            catch
            {
                launcherUpdate = null;
                launcherUpdateError = "launcher_update_unavailable";
            }
            try { await EnsureSession(true); }
            catch (LauncherException e)
            {
                var overview = Overview();
                overview["sessionError"] = e.Code;
                return overview;
            }
            await RefreshLatest();
            return Overview();
        }

        private async Task<Dictionary<string, object>> UpdateLauncher()
        {
            if (taskKind != null) throw new LauncherException("busy");
            // Besides the tracked process, any running process with the game's executable name
            // blocks the update.
            if (game != null || startingGame || Process.GetProcessesByName("r5apex_dx12").Length > 0)
                throw new LauncherException("game_running");
            taskKind = "launcherUpdate";
            taskCancel = new CancellationTokenSource();
            Emit("changed", Overview());
            try
            {
                launcherUpdate = await LauncherUpdate.Check(server, taskCancel.Token);
                // When the server's version is not newer, nothing is downloaded.
                if (Installer.CompareVersions(launcherUpdate.Version, Program.Version) <= 0)
                {
                    var overview = Overview();
                    // The finally block resets busy only after this object is built, so the copy
                    // clears it here.
                    overview["busy"] = null;
                    return overview;
                }
                // The cache folder combines the version with the first 12 characters of the hash;
                // version 1.2.3 with a hash starting abcdef012345 gives 1.2.3-abcdef012345.
                var cache = Path.Combine(profileDir, "updates",
                    launcherUpdate.Version + "-" + launcherUpdate.Sha256.Substring(0, 12));
                var staged = await LauncherUpdate.Download(downloads, launcherUpdate, cache, p =>
                    Emit("progress", new Dictionary<string, object>
                    {
                        { "kind", "launcherUpdate" }, { "phase", p.Phase }, { "done", p.Done },
                        { "total", p.Total }, { "downloaded", p.Downloaded }, { "elapsed", p.Elapsed },
                    }), taskCancel.Token);
                LauncherUpdate.Handoff(staged, launcherUpdate,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApexFlowUpdater.exe"), cache);
                installingLauncher = true;
                // Close is queued rather than called, so this reply is posted before the form goes
                // away.
                BeginInvoke(new Action(Close));
                return new Dictionary<string, object> { { "restarting", true } };
            }
            catch (OperationCanceledException) { throw new LauncherException("cancelled"); }
            finally
            {
                if (!installingLauncher)
                {
                    taskKind = null;
                    if (taskCancel != null) taskCancel.Dispose();
                    taskCancel = null;
                    Emit("changed", Overview());
                }
            }
        }

        /// <summary>
        /// Refuses when a credential for this server already exists. The invite code is trimmed but
        /// the name is sent as typed. The credential is saved, then removed from the dictionary
        /// kept as session.
        /// </summary>
        private async Task<Dictionary<string, object>> Register(Dictionary<string, object> args)
        {
            if (Credentials.Load(server) != null) throw new LauncherException("already_registered");
            var result = await Call("/api/launcher/register", new Dictionary<string, object>
            {
                { "code", (Json.Str(args, "code") ?? "").Trim() },
                { "name", Json.Str(args, "name") ?? "" },
            });
            Credentials.Save(server, Json.Str(result, "accountId"), Json.Str(result, "credential"));
            result.Remove("credential");
            session = result;
            await RefreshLatest();
            return Overview();
        }

        /// <summary>
        /// Renaming uses the session endpoint with an extra name field and replaces the session
        /// with its reply.
        /// </summary>
        private async Task<Dictionary<string, object>> SetName(string name)
        {
            if (game != null || startingGame) throw new LauncherException("game_running");
            var credential = Credentials.Load(server);
            if (credential == null) throw new LauncherException("not_registered");
            var result = await Call("/api/launcher/session", new Dictionary<string, object>
            {
                { "accountId", credential.Value.accountId }, { "credential", credential.Value.credential },
                { "name", name },
            });
            // 不正な名前ならサーバーはneedsNameを返し、保存済みの名前は変わらない
            if (Json.Bool(result, "needsName") == true) throw new LauncherException("invalid_name");
            session = result;
            await RefreshLatest();
            return Overview();
        }

        /// <summary>進捗の送出を約200msに間引く。</summary>
        private async Task<Dictionary<string, object>> RunTask(
            string kind, Func<CancellationToken, Action<Progress>, Task<Dictionary<string, object>>> work)
        {
            // Checks run before any state changes, so a refused request leaves taskKind and
            // taskCancel untouched.
            if (taskKind != null) throw new LauncherException("busy");
            if (game != null || startingGame) throw new LauncherException("game_running");
            taskKind = kind;
            taskCancel = new CancellationTokenSource();
            var cancel = taskCancel.Token;
            long last = Environment.TickCount - 200;
            Action<Progress> progress = p =>
            {
                long now = Environment.TickCount;
                // With the last event at tick 1000, a report at 1150 is dropped (150 < 200) and
                // one at 1210 is sent; done and the first report always pass. The difference is
                // taken as an int, unchecked, so it stays correct when TickCount is negative or
                // wraps around.
                if (p.Phase != "done" && unchecked((int)(now - Interlocked.Read(ref last))) < 200) return;
                Interlocked.Exchange(ref last, now);
                Emit("progress", new Dictionary<string, object>
                {
                    { "kind", kind }, { "phase", p.Phase }, { "file", p.File },
                    { "done", p.Done }, { "total", p.Total }, { "downloaded", p.Downloaded },
                    { "elapsed", p.Elapsed },
                });
            };
            Dictionary<string, object> data;
            // The work runs on the thread pool; progress callbacks reach the page through Emit's
            // UI-thread marshalling.
            try { data = await Task.Run(() => work(cancel, progress)); }
            finally
            {
                taskKind = null;
                taskCancel = null;
                Emit("changed", Overview()); // 成功・失敗どちらでも作業中表示を戻す
            }
            var overview = Overview();
            // Extra result keys are merged over the overview; Repair's repaired count appears this
            // way, while Install's null adds nothing.
            foreach (var entry in data ?? new Dictionary<string, object>())
                overview[entry.Key] = entry.Value;
            return overview;
        }

        private async Task<Dictionary<string, object>> Install(CancellationToken cancel, Action<Progress> progress)
        {
            // The target version and manifest are fetched again inside the task rather than reused
            // from latest.
            var client = DownloadClient(cancel);
            var target = await client.Check(Installer.InstalledVersion(installDir)).ConfigureAwait(false);
            var manifest = await client.GetManifest(target).ConfigureAwait(false);
            // The chosen packs are read here, at install time, so the saved HD choice decides what
            // is downloaded.
            await Installer.Install(installDir, client, manifest, progress, cancel, 4, SelectedPacks)
                .ConfigureAwait(false);
            // 完了表示を直前に取得した情報にしない（公開中に作られた版なら古いまま）。
            latest = await client.Check(target.Version).ConfigureAwait(false);
            latestError = null;
            return null;
        }

        /// <summary>
        /// Returns the count from Installer.Repair under repaired.
        /// </summary>
        private async Task<Dictionary<string, object>> Repair(CancellationToken cancel, Action<Progress> progress)
        {
            var count = await Installer.Repair(
                installDir, DownloadClient(cancel), progress, cancel).ConfigureAwait(false);
            return new Dictionary<string, object> { { "repaired", count } };
        }

        private async Task<Dictionary<string, object>> Uninstall(bool removeUserData)
        {
            // The dialog defaults to No, and the extra warning text appears only when user data is
            // to be removed.
            if (taskKind != null) throw new LauncherException("busy");
            if (game != null || startingGame) throw new LauncherException("game_running");
            string detail = "インストール先: " + installDir + (removeUserData
                ? "\n\nゲーム設定とこのPCのアカウント情報も削除します。接続コードは再利用できないため、Google/Discord連携をしていない場合はアカウントに戻れなくなります。"
                : "");
            // 自動テストでは環境変数で確認ダイアログを省く。
            bool proceed = Environment.GetEnvironmentVariable("WELLATIA_SMOKE_CONFIRM") == "1";
            if (!proceed)
                proceed = MessageBox.Show(this,
                    "Apex Flow をアンインストールしますか？\n\n" + detail,
                    "アンインストール", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            if (!proceed)
            {
                var cancelled = Overview();
                cancelled["cancelled"] = true;
                return cancelled;
            }
            // Busy is set only after confirmation, so a declined dialog never marks the launcher
            // busy.
            taskKind = "uninstall";
            try
            {
                await Task.Run(() =>
                {
                    Installer.Uninstall(installDir);
                    // With removeUserData, the Saved folder under the user folder is deleted
                    // recursively after the game files, and the cached session is dropped.
                    var saved = Path.Combine(Credentials.UserDir, "Saved");
                    if (removeUserData && Directory.Exists(saved))
                        Directory.Delete(saved, true);
                });
            }
            finally { taskKind = null; }
            if (removeUserData) session = null;
            return Overview();
        }

        /// <summary>
        /// Checks run in a fixed order: busy or running, installed and not pending, a successful
        /// update check, no game update, no launcher update, then the executable exists. Only then
        /// is anything started.
        /// </summary>
        private async Task<Dictionary<string, object>> Play()
        {
            if (taskKind != null) throw new LauncherException("busy");
            if (game != null || startingGame) throw new LauncherException("game_running");
            startingGame = true;
            try
            {
            await RefreshLatest();
            var status = Installer.GetStatus(installDir, latest);
            if (!status.Installed || status.Pending != null) throw new LauncherException("not_installed");
            if (latestError != null) throw new LauncherException("update_check_failed");
            if (status.UpdateAvailable) throw new LauncherException("update_required");
            // A failed launcher check is ignored here, and any earlier launcherUpdate result still
            // applies to the next test.
            try
            {
                launcherUpdate = await LauncherUpdate.Check(server, CancellationToken.None);
                launcherUpdateError = null;
            }
            catch { }
            if (launcherUpdate != null &&
                Installer.CompareVersions(Program.Version, launcherUpdate.Version) < 0)
                throw new LauncherException("launcher_update_required");
            if (!File.Exists(status.Executable)) throw new LauncherException("repair_needed");
            ProcessStartInfo startInfo;
            // Native builds first reserve a server session; the reply feeds the start info, and
            // its presence later starts heartbeats.
            if (NativeGame.IsNative(status.Executable))
            {
                nativeReservation = await Timed(() => Authed(t => Call("/api/launcher/play", new Dictionary<string, object>
                {
                    { "gameVersion", status.Version }, { "lobbyProtocol", 1 },
                }, t)));
                startInfo = NativeGame.Prepare(status.Executable, nativeReservation, gameLanguage, graphicsPreset);
                // Bound after Prepare has emptied the log and before the game writes to it.
                diagnostics = new NativeDiagnostics(server, status.Version,
                    body => Timed(() => Authed(t => Call("/api/launcher/diagnostics", body, t))));
                diagnostics.Account(Credentials.Load(server).Value.accountId);
                diagnostics.Bind(nativeReservation, Path.GetDirectoryName(status.Executable));
                // クラッシュで残った保存値を戻してから、今回の画質を適用する。
                NativeGame.RestoreDisplay(NativeGame.VideoConfigPath());
                NativeGame.ApplyVideoConfig(NativeGame.VideoConfigPath(), graphicsPreset);
            }
            else
            {
                // The user folder is passed quoted with a trailing slash, followed by the
                // install's launch arguments joined with spaces.
                startInfo = new ProcessStartInfo(status.Executable, string.Join(" ",
                    new[] { "\"-UserDir=" + Credentials.UserDir + "/\"" }.Concat(status.LaunchArgs)))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(status.Executable),
                };
            }
            // Both launch paths receive the account server origin through the environment.
            startInfo.EnvironmentVariables["APEXFLOW_ACCOUNT_SERVER"] = server;
            game = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            // Captured once, so the Exited handler does not inspect the status again.
            bool nativeGame = NativeGame.IsNative(status.Executable);
            game.Exited += (s, e) =>
            {
                // 正常終了したときだけ画面設定を記録する。
                if (nativeGame)
                {
                    try { if (((Process)s).ExitCode == 0) NativeGame.RememberDisplay(NativeGame.VideoConfigPath()); }
                    catch { }
                }
                if (IsDisposed) return;
                BeginInvoke(new Action(async () =>
                {
                    // 終了通知は別スレッドで届くため、UIの復帰はUIスレッドで行う。
                    if (nativeHeartbeat != null) nativeHeartbeat.Cancel();
                    game = null;
                    activeLobby = null;
                    var stopping = diagnostics;
                    diagnostics = null;
                    await ReleaseNative();
                    if (stopping != null) await stopping.StopAsync();
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Emit("changed", Overview());
                }));
            };
            // A start failure disposes the process and clears game, so the outer catch also
            // releases the reservation.
            try { game.Start(); }
            catch (Exception)
            {
                if (game != null) game.Dispose();
                game = null;
                throw new LauncherException("repair_needed");
            }
            if (nativeGame)
            {
                diagnostics.Start();
                _ = NativeGame.RaiseGamePriority(Path.GetDirectoryName(status.Executable), game);
            }
            // Lobby clients heartbeat only until StartLobby cancels lobbyStarted; other clients
            // heartbeat until exit.
            if (nativeReservation != null)
            {
                nativeHeartbeat = new CancellationTokenSource();
                bool lobbyClient = Json.Bool(nativeReservation, "lobby") == true;
                // The heartbeat task is not awaited and runs in the background until cancelled or
                // the reservation is cleared.
                if (!lobbyClient) KeepNativeAlive(nativeHeartbeat.Token);
                else KeepNativeAliveUntilConnected(nativeHeartbeat.Token);
                Emit("changed", Overview());
                // The lobby starts only after Connect completes.
                await NativeGame.Connect(game, nativeReservation);
                if (lobbyClient) StartLobby(game, nativeReservation, nativeHeartbeat.Token);
            }
            WindowState = FormWindowState.Minimized;
            return Overview();
            }
            catch
            {
                // 起動に失敗したらランチャー側で予約を解除する。
                // プロセスが動いているなら予約を保持し、Exitedで解除する。
                if (game == null) await ReleaseNative();
                throw;
            }
            finally { startingGame = false; }
        }

        /// <summary>
        /// Adds the local tick a reply arrived at and its round trip, which
        /// NativeDiagnostics.Synchronize reads to pair the clock with the reply's serverTimeMs.
        /// </summary>
        private static async Task<Dictionary<string, object>> Timed(Func<Task<Dictionary<string, object>>> call)
        {
            long sent = NativeDiagnostics.Tick();
            var reply = await call();
            long received = NativeDiagnostics.Tick();
            reply["_receivedTick"] = received;
            reply["_roundTripMs"] = received - sent;
            return reply;
        }

        /// <summary>
        /// Takes the reservation and clears the field first, so a second call finds null and sends
        /// no leave; failures of the leave call are ignored.
        /// </summary>
        private async Task ReleaseNative()
        {
            var reservation = nativeReservation;
            nativeReservation = null;
            if (reservation == null) return;
            try
            {
                await Authed(t => Call("/api/launcher/play/leave", new Dictionary<string, object>
                {
                    { "session", Json.Str(reservation, "session") },
                }, t));
            }
            catch { }
        }

        /// <summary>
        /// Cancelling lobbyStarted ends the pre-connect heartbeat loop. The lobby sends its own
        /// calls through Authed, so they share the token refresh and retry.
        /// </summary>
        private void StartLobby(Process process, Dictionary<string, object> reservation, CancellationToken cancel)
        {
            if (lobbyStarted != null) lobbyStarted.Cancel();
            var lobby = new NativeLobby(process, reservation,
                (route, body) => Authed(t => Call(route, body, t)));
            activeLobby = lobby;
            lobby.Run(cancel);
        }

        private async Task KeepNativeAliveUntilConnected(CancellationToken cancel)
        {
            // Linked, so cancelling nativeHeartbeat on exit also stops this loop.
            lobbyStarted = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            await KeepNativeAlive(lobbyStarted.Token);
        }

        /// <summary>予約がタイムアウトしないよう、定期的にサーバーへ通知する。</summary>
        private async Task KeepNativeAlive(CancellationToken cancel)
        {
            // Every 45 seconds it sends a heartbeat for the current reservation. Cancellation ends
            // the loop; other errors are ignored and retried on the next round.
            while (!cancel.IsCancellationRequested && nativeReservation != null)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(45), cancel);
                    // Re-read after the delay, because ReleaseNative may have cleared the
                    // reservation meanwhile.
                    var reservation = nativeReservation;
                    if (reservation == null) break;
                    await Authed(t => Call("/api/launcher/play/heartbeat", new Dictionary<string, object>
                    {
                        { "session", Json.Str(reservation, "session") },
                    }, t));
                }
                catch (OperationCanceledException) { break; }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The folder cannot change while a game or pending install exists at the current location.
        /// The picker starts in the current folder, else its parent, else nowhere.
        /// </summary>
        private async Task<Dictionary<string, object>> ChooseDir()
        {
            if (taskKind != null) throw new LauncherException("busy");
            if (Installer.GetStatus(installDir, null).Installed || Installer.GetStatus(installDir, null).Pending != null)
                throw new LauncherException("installed_elsewhere");
            var current = Path.GetDirectoryName(installDir);
            var picked = FolderPicker.Pick(Handle, "ゲームのインストール先を選択",
                Directory.Exists(installDir) ? installDir : Directory.Exists(current) ? current : null);
            // A cancelled picker changes nothing.
            if (picked == null) return Overview();
            // 既存フォルダを選んでも中身を巻き込まないように専用の子フォルダを使う。
            var dir = Directory.EnumerateFileSystemEntries(picked).Any()
                ? Path.Combine(picked, "ApexFlowGame") : picked;
            try
            {
                Directory.CreateDirectory(dir);
                // A real write and delete decide writability; any failure reports
                // folder_not_writable with the target folder as detail.
                var probe = Path.Combine(dir, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                // 書込み確認のために作っただけの空フォルダは残さない。
                if (!Directory.EnumerateFileSystemEntries(dir).Any() && dir != picked)
                    Directory.Delete(dir);
            }
            catch (Exception) { throw new LauncherException("folder_not_writable", dir); }
            installDir = dir;
            SaveSettings();
            await RefreshLatest();
            return Overview();
        }

        /// <summary>
        /// free is -1 when the drive query fails. Sizes start from latest and are replaced by the
        /// manifest's full size and by its size resolved with no packs. The local hdOffered value
        /// does not touch the field.
        /// </summary>
        private async Task<Dictionary<string, object>> InstallPlan()
        {
            long free;
            try { free = Installer.FreeBytes(installDir); }
            catch (Exception) { free = -1; }
            // サイズが取れない場合は0のままにして、確認画面を止めない。
            long full = latest != null ? latest.TotalBytes : 0;
            long light = full;
            bool hdOffered = false;
            if (latest != null)
            {
                try
                {
                    var manifest = await DownloadClient().GetManifest(latest);
                    hdOffered = manifest.PackIds.Contains(HdPack);
                    full = manifest.TotalBytes;
                    light = manifest.Resolve(new string[0]).TotalBytes;
                }
                catch (LauncherException) { }
            }
            return new Dictionary<string, object>
            {
                { "dir", installDir }, { "needed", WantHd ? full : light },
                { "neededFull", full }, { "neededLight", light },
                { "hdOffered", hdOffered }, { "hdTextures", WantHd }, { "free", free },
            };
        }

        /// <summary>
        /// Both origins are validated before anything changes, so an invalid value leaves the
        /// settings unchanged. The session is dropped only when the account server differs, then
        /// state is refreshed as on startup.
        /// </summary>
        private async Task<Dictionary<string, object>> SaveServers(Dictionary<string, object> args)
        {
            if (taskKind != null) throw new LauncherException("busy");
            if (game != null || startingGame) throw new LauncherException("game_running");
            var account = Credentials.AccountServer(ApiOrigin(Json.Str(args, "server")));
            var download = Credentials.DownloadServer(DownloadOrigin(Json.Str(args, "downloads")));
            // 接続先が変わったらセッションを破棄する。
            if (account != server) session = null;
            server = account;
            downloads = download;
            SaveSettings();
            return await OverviewWithSession();
        }

        /// <summary>
        /// An active game with a reservation keeps the launcher open but minimized on a user close.
        /// Other close reasons, such as shutdown, fall through.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (installingLauncher) return; // 更新の適用中は確認せずに閉じる。
            // ゲーム実行中は閉じずに最小化し、予約を保持する。
            if (nativeReservation != null && game != null && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                WindowState = FormWindowState.Minimized;
                return;
            }
            // Only cancellable tasks prompt; uninstall sets taskKind without taskCancel, so
            // closing during it does not ask.
            if (taskKind == null || taskCancel == null) return;
            if (MessageBox.Show(this,
                    "ダウンロード中です。中断して終了しますか？\n次回起動時に続きから再開できます。",
                    "ApexFlow Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                e.Cancel = true;
            // The task may have ended, and RunTask cleared taskCancel, while the question was open.
            else if (taskCancel != null) taskCancel.Cancel();
        }

        /// <summary>
        /// The 15 second timeout applies to each Call; a timeout surfaces there as network_error.
        /// </summary>
        static MainForm()
        {
            // リダイレクト先にAuthorizationを送らないよう自動リダイレクトを無効にする。
            Api = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                { Timeout = TimeSpan.FromSeconds(15) };
        }
    }
}
