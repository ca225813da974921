/*
 * Runs the sign-in approval that a browser link starts: Challenge pulls a 64-character hex
 * challenge from the command line, and Run takes it through every later step. Run first holds a
 * per-session named mutex so only one approval runs at a time. It checks that the configured
 * account server matches the expected one, reports the challenge to the site and loads the stored
 * session. It then exchanges the session for a name and token and asks the user to approve, and
 * only then trades the challenge for a one-time code. All HTTP goes through Post, which blocks,
 * and any failure ends in one generic warning dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WellaTia {
    internal static class WebLogin {
        private const string Site = "https://bugs.flowgames.example";
        private const string Title = "ApexFlow Launcher • Webログイン";
        /// <summary>
        /// One shared client with no redirect following and no cookies, and a 12-second timeout; a
        /// response body over 16 KiB fails to buffer and surfaces as an exception.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false
        }) {
            Timeout = TimeSpan.FromSeconds(12),
            MaxResponseContentBufferSize = 16 * 1024
        };

        /// <summary>
        /// Returns the challenge only when there is exactly one argument and the whole of it is the
        /// fixed link prefix plus 64 lowercase hex digits; the \A and \z anchors reject any
        /// trailing text, and uppercase hex or a second argument gives null.
        /// </summary>
        internal static string Challenge(string[] args) {
            if (args.Length != 1) {
                return null;
            }

            Match match = Regex.Match(
                args[0],
                "\\Aapexflow://login/([0-9a-f]{64})\\z",
                RegexOptions.CultureInvariant);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Serializes body to JSON, adds a Bearer header only when a token is given, and parses the
        /// reply as a JSON object; a non-success status throws, so callers never see error bodies.
        /// </summary>
        private static Dictionary<string, object> Post(
            string url,
            object body,
            string bearer = null) {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url)) {
                request.Content = new StringContent(
                    Json.Write(body),
                    Encoding.UTF8,
                    "application/json");
                if (bearer != null) {
                    request.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer",
                            bearer);
                }
                // Blocks the calling thread until the reply arrives; any exception propagates to
                // Run's catch.
                using (var response = Client.SendAsync(request).GetAwaiter().GetResult()) {
                    response.EnsureSuccessStatusCode();
                    return Json.Object(
                        response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
        }

        public static void Run(string[] args) {
            string challenge = Challenge(args);
            if (challenge == null) {
                return;
            }

            bool created;
            // A second instance fails to create the mutex and returns silently, so only the first
            // approval shows dialogs.
            using (var mutex = new Mutex(true, @"Local\ApexFlowWebLogin", out created)) {
                if (!created) {
                    return;
                }

                try {
                    string configured = Path.Combine(
                        Credentials.LocalAppData,
                        "ApexExplorerLauncher",
                        "launcher.json");
                    // A missing settings file skips the check, but a file naming any other account
                    // server aborts before any request is sent.
                    if (File.Exists(configured)) {
                        var settings = Json.Object(File.ReadAllText(configured));
                        if (Credentials.AccountServer(Json.Str(settings, "server"))
                            != Credentials.AccountOrigin) {
                            throw new InvalidOperationException();
                        }
                    }

                    // The site is told the challenge was seen before the stored session is
                    // checked, and a failure here aborts the whole flow.
                    Post(Site + "/api/login/seen", new { challenge = challenge });
                    var session = Credentials.Load(Credentials.AccountOrigin);
                    if (session == null) {
                        MessageBox.Show(
                            "先にランチャーでアカウントの登録またはログインを完了してください。",
                            Title);
                        return;
                    }

                    // Trades the stored account id and credential for the display name and bearer
                    // token used below.
                    var account = Post(
                        Credentials.AccountOrigin + "/api/launcher/session",
                        new {
                            protocol = 1,
                            launcherVersion = Program.Version,
                            accountId = session.Value.Item1,
                            credential = session.Value.Item2
                        });
                    string name = Json.Str(account, "name");
                    string token = Json.Str(account, "token");
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(token)) {
                        throw new InvalidOperationException();
                    }

                    // The second button is the default, so pressing Enter declines.
                    DialogResult confirm = MessageBox.Show(
                        "「" + name + "」でApex FlowのWebサイトにログインしますか？\n\n"
                            + "ご自身で apexflow.flowgames.example または bugs.flowgames.example を開いて"
                            + "操作した場合だけ許可してください。",
                        Title,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);
                    if (confirm != DialogResult.Yes) {
                        return;
                    }

                    var ticket = Post(
                        Credentials.AccountOrigin + "/api/launcher/web-ticket",
                        new { challenge = challenge },
                        Json.Str(account, "token"));
                    string code = Json.Str(ticket, "code");
                    // A missing code becomes empty and fails; only exactly eight digits pass, so
                    // both Substring calls are in range.
                    if (!Regex.IsMatch(code ?? "", "\\A[0-9]{8}\\z")) {
                        throw new InvalidOperationException();
                    }

                    MessageBox.Show(
                        "ブラウザのログイン画面にこの8桁を入力してください。\n\n"
                            + "        " + code.Substring(0, 4) + "  " + code.Substring(4)
                            + "\n\n"
                            + "ログインを始めてから3分間有効です。\n"
                            + "コードを他人に伝えないでください。",
                        Title);
                } catch (Exception) {
                    // Every failure, including network errors, bad JSON and the server mismatch,
                    // gives this same warning.
                    MessageBox.Show(
                        "ログインを確認できませんでした。"
                            + "ランチャーの接続先とログイン状態を確認して、"
                            + "サイトからもう一度お試しください。",
                        Title,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }
    }
}
