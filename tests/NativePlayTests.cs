using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace WellaTia.Tests
{
    /// <summary>
    /// The server stand-in with a release whose executable is the game stand-in, and the launcher,
    /// registered as "Alpha", that has installed it.
    /// </summary>
    public sealed class NativePlayFixture : IDisposable
    {
        internal readonly string Dir = TestPaths.Temp("native-play");
        internal readonly ServerHost Server;
        internal readonly LauncherHost Launcher;
        internal string Platform => Path.Combine(Dir, "appdata", "ApexFlow", "Game", "platform");

        public NativePlayFixture()
        {
            string release = Path.Combine(Dir, "server", "releases", "1.0.0");
            Directory.CreateDirectory(Path.Combine(release, "files"));
            File.Copy(Path.Combine(TestPaths.Out, "s30_launcher.exe"), Path.Combine(release, "files", "s30_launcher.exe"));
            File.WriteAllText(Path.Combine(release, "launch.json"), "{\"executable\":\"s30_launcher.exe\",\"args\":[]}");
            Server = ServerHost.Start(Path.Combine(Dir, "server"));
            string profile = Path.Combine(Dir, "profile");
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(profile, "launcher.json"), "{\"server\":\"" + Server.Origin + "\",\"downloads\":\"" + Server.Origin + "\"}");
            Launcher = LauncherHost.Start(profile, Path.Combine(Dir, "appdata"), new Dictionary<string, string> { { "USERPROFILE", Path.Combine(Dir, "home") } });
            NativePlayTests.Ok(Launcher.Call("register", new Dictionary<string, object> { { "code", "first-invite" }, { "name", "Alpha" } }));
            NativePlayTests.Ok(Launcher.Call("install"));
        }

        public void Dispose()
        {
            Launcher.Dispose();
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Native play through the launcher as it runs: the page's play starts the game stand-in, a
    /// player's input is appended to its event file, and what reaches the server is read from the
    /// server stand-in's request lines.
    /// </summary>
    public class NativePlayTests : IClassFixture<NativePlayFixture>, IDisposable
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false });
        readonly NativePlayFixture f;
        readonly GameFolder game;

        public NativePlayTests(NativePlayFixture fixture)
        {
            f = fixture;
            game = new GameFolder(f.Platform);
        }

        internal static Dictionary<string, object> Ok(object result)
        {
            var reply = Assert.IsType<Dictionary<string, object>>(result);
            Assert.False(reply.ContainsKey("error"), "error " + new JavaScriptSerializer().Serialize(reply));
            return reply;
        }

        /// <summary>Waits until the server has answered a request line ("POST /route 200") count times.</summary>
        void Served(string line, int count = 1) =>
            GameFolder.Until(() => Regex.Matches(f.Server.Output, "^" + Regex.Escape(line) + "\\r?$", RegexOptions.Multiline).Count >= count ? "" : null, count + " × " + line + " in\n" + f.Server.Output);

        int CountServed(string line) => Regex.Matches(f.Server.Output, "^" + Regex.Escape(line) + "\\r?$", RegexOptions.Multiline).Count;

        /// <summary>Another player's client: a server call with that player's token.</summary>
        Dictionary<string, object> Other(string token, string route, object body = null)
        {
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, f.Server.Origin + route);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null) request.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
            using (var response = Http.SendAsync(request).Result)
            {
                string text = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.IsSuccessStatusCode, route + ": " + text);
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
            }
        }

        /// <summary>Registers another player with an invite Alpha issues; returns its session reply.</summary>
        Dictionary<string, object> Player(string name)
        {
            var invites = Ok(f.Launcher.Call("issueInvites", new Dictionary<string, object> { { "count", 1 }, { "days", 1 }, { "label", name } }));
            string code = (string)((Dictionary<string, object>)((object[])invites["invites"])[0])["code"];
            return Other(null, "/api/launcher/register", new Dictionary<string, object> { { "code", code }, { "name", name } });
        }

        /// <summary>Plays and waits for the lobby's arrival scripts; returns the first (playlists and panel).</summary>
        string Play()
        {
            Ok(f.Launcher.Call("play"));
            string init = game.Script("apexflowLobbyWatcher");
            game.Script("apexflowFriendsEntryWatcher");
            return init;
        }

        Dictionary<string, object> PrivateState() => Ok(f.Launcher.Call("privateState"));

        [Fact]
        public void DiagnosticsStillSuppressARepeatOnceMoreThan512MessagesWereSeen()
        {
            string queue = TestPaths.Temp("diagnostics");
            try
            {
                var diagnostics = new NativeDiagnostics(f.Server.Origin, "1.0.0", body => Task.FromResult(new Dictionary<string, object>()), queue);
                for (int i = 0; i <= 512; i++) diagnostics.Record("game.script_error", "error", "message " + i, null, true);
                // In the next 60-second window the window's count no longer drops the event.
                Thread.Sleep(60000);
                diagnostics.Record("game.exception", "fatal", "new");
                diagnostics.Record("game.exception", "fatal", "new");
                Assert.Equal(514, Directory.GetFiles(queue, "*.json").Length);
            }
            finally { try { Directory.Delete(queue, true); } catch (IOException) { } }
        }

        [Fact]
        public void PlayConnectsTheGameUploadsDiagnosticsAndQuitReleasesTheReservation()
        {
            int leaves = CountServed("POST /api/launcher/play/leave 200");
            string init = Play();
            string log = game.Log;
            Assert.Matches("\\] nucleus_id \\d+\\n\\] name \"Alpha\"\\n\\] apexflow_ui_run\\n\\[script-run\\] apexflow_ui_run\\n\\] connect 127\\.0\\.0\\.1:37015\\n\\[signon\\] result=1 state=8\\n", log);
            // The lobby's playlists and private panel, with the server's modes.
            Assert.Contains("-af_explore_olympus-0", init);
            Assert.Contains("apexflowPrivatePanel", init);
            Assert.Equal(true, Ok(f.Launcher.Call("overview"))["gameRunning"]);

            game.Command("quit");
            Served("POST /api/launcher/play/leave 200", leaves + 1);
            GameFolder.Until(() => Ok(f.Launcher.Call("overview"))["gameRunning"] as bool? == false ? "" : null, "game end");
            // The sign-on line of the bootstrap log was uploaded as a diagnostic event.
            Served("POST /api/launcher/diagnostics 200");
            Assert.Contains("game.connection_state info [signon] result=1 state=8", f.Server.Output);
        }

        [Fact]
        public void InGameSocialJobsReachTheServer()
        {
            var bravo = Player("Bravo");
            string token = (string)bravo["token"];
            Player("Charlie");
            Play();
            // A friend request to Alpha is prompted in the lobby and accepted.
            Other(token, "/api/launcher/friends/request", new Dictionary<string, object> { { "name", "Alpha" } });
            game.Event("dialog_yes", game.Dialog("Bravo sent you a friend request. Accept it?"));
            Served("POST /api/launcher/friends/accept 200");

            // Invite an online friend from the party slot, then from the friend grid by its uid.
            game.Event("invite_open", "0");
            game.Event("dialog_yes", game.Dialog("Bravo をパーティに招待しますか"));
            Served("POST /api/launcher/party/invite 200");
            string uid = GameFolder.Until(() => Regex.Match(game.Read("apexflow_friends.txt") ?? "", "^friend (\\d+) 1 0 Bravo$", RegexOptions.Multiline).Groups[1].Value is var u && u != "" ? u : null, "Bravo in the friends cache");
            game.Event("invite_friend", uid);
            Served("POST /api/launcher/party/invite 200", 2);

            // Bravo's party invite is answered in the game.
            string alpha = (string)((Dictionary<string, object>)((object[])Other(token, "/api/launcher/social")["friends"])[0])["id"];
            Other(token, "/api/launcher/party/invite", new Dictionary<string, object> { { "id", alpha } });
            game.Event("dialog_yes", game.Dialog("Bravo からパーティに招待されました"));
            Served("POST /api/launcher/party/join 200");

            // Add a friend by name.
            game.Event("invite_open", "friend_add");
            game.Event("dialog_text", game.Dialog("Add a friend", "dialog_text (\\d+)_") + "_" + GameFolder.Hex("char"));
            Served("POST /api/launcher/users/search 200");
            game.Event("dialog_yes", game.Dialog("Charlie: send a friend request?"));
            Served("POST /api/launcher/friends/request 200", 2);
            game.Script("Charlie: friend request sent.");
            Assert.Contains("Alpha", ((object[])Other(token, "/api/launcher/social")["friends"]).Cast<Dictionary<string, object>>().Select(x => (string)x["name"]));
        }

        [Fact]
        public void PrivateRoomFromTheGameAndThePageTravelsToItsMatchAndBack()
        {
            var bravo = Player("Delta");
            string token = (string)bravo["token"];
            Play();
            Assert.Equal(true, PrivateState()["inLobby"]);
            int events = CountServed("POST /api/launcher/play/event 200");
            game.Event("cm_create");
            Served("POST /api/launcher/play/event 200", ++events);
            string code = (string)GameFolder.Until(() => PrivateState()["room"] as Dictionary<string, object>, "room")["code"];
            game.Script("customMatch_playerToken\", \"" + code + "\"");

            // Another player joins with the code and gets ready on team 2; the page seats Alpha on team 1.
            var other = Other(token, "/api/launcher/play", new Dictionary<string, object> { { "gameVersion", "1.0.0" }, { "lobbyProtocol", 1 } });
            Func<string, object, Dictionary<string, object>> act = (kind, value) => Other(token, "/api/launcher/play/event", new Dictionary<string, object> { { "session", other["session"] }, { "kind", kind }, { "value", value } });
            act("private_join", new Dictionary<string, object> { { "code", code }, { "roomProtocol", 2 } });
            act("private_team", "2");
            act("private_ready", true);
            var seated = (Dictionary<string, object>)Ok(f.Launcher.Call("privateAction", new Dictionary<string, object> { { "kind", "private_team" }, { "value", "1" } }))["room"];
            Assert.Equal(2, ((object[])seated["members"]).Length);
            events += 4;
            Assert.Contains("weaponChoices", Ok(f.Launcher.Call("privateCatalog")).Keys);

            // Rules: the host's footer leads through the dialogs to an aim rule.
            game.Event("cm_rules", "0");
            game.Event("dialog_yes", game.Dialog("Choose what to edit."));
            game.Event("dialog_yes", game.Dialog("Changes apply to the next match."));
            game.Event("dialog_yes", game.Dialog("Keyboard and mouse"));
            game.Event("dialog_yes", game.Dialog("Mouse aim assist Off"));
            Served("POST /api/launcher/play/event 200", ++events);
            GameFolder.Until(() => ((Dictionary<string, object>)((Dictionary<string, object>)PrivateState()["room"])["rules"])["mouseAim"] as bool? == true ? "" : null, "the room's mouse rule");

            // Weapon picker: the mode-default card for the primary slot.
            game.Event("firing_range_settings", "0");
            string cards = game.Script("root.afPickDialog <-");
            int count = int.Parse(Regex.Match(cards, "entry==(\\d+)-1").Groups[1].Value);
            game.Event("dialog_text", Regex.Match(cards, "root.afPickDialog <- (\\d+)").Groups[1].Value + "_" + GameFolder.Hex((count - 1).ToString()));
            Served("GET /api/launcher/private/catalog 200", 2);
            Served("POST /api/launcher/play/event 200", ++events);

            // Ready and start: the match's place gets its keys, then the host ends it and all return.
            game.Event("cm_ready", "1");
            Served("POST /api/launcher/play/event 200", ++events);
            game.Event("cm_start", "1");
            game.Script("apexflowMatchKeys");
            Assert.Equal("private_tdm_thunderdome", PrivateState()["place"]);
            Ok(f.Launcher.Call("privateAction", new Dictionary<string, object> { { "kind", "private_cancel" } }));
            game.Script("apexflowLobbyWatcher");
            GameFolder.Until(() => PrivateState()["inLobby"] as bool? == true ? "" : null, "return to the lobby");
            game.Event("cm_leave");
            game.Script("CustomMatch_CloseLobbyMenu()");
            Assert.Null(PrivateState()["room"]);
        }

        [Fact]
        public void DuelQueueAndFiringRangeSettingsAndTravel()
        {
            Play();
            int events = CountServed("POST /api/launcher/play/event 200");
            // The duel tile queues; its waiting notice offers to leave the queue.
            game.Event("selected", "-af_duel_thunderdome-0");
            game.Event("dialog_no", game.Dialog("Waiting for a 1v1 opponent"));
            Served("POST /api/launcher/play/event 200", events += 2);

            // Firing-range aim settings from the lobby.
            game.Event("firing_range_settings", "0");
            game.Event("dialog_yes", game.Dialog("Aim assist settings."));
            game.Event("dialog_yes", game.Dialog("Mouse aim assist Off"));
            game.Script("Saved. Applied immediately.");
            Served("POST /api/launcher/play/event 200", ++events);

            // The range's tile travels there; the arrival installs the range's scripts with the saved rule.
            game.Event("selected", "-af_firing_range-0");
            game.Script("apexflowFRMenuGuard");
            game.Script("Account settings for this connection only");
            Assert.Equal("firing_range", PrivateState()["place"]);
        }

        public void Dispose()
        {
            // Each test ends its game, so the next one can play.
            try
            {
                if (Ok(f.Launcher.Call("overview"))["gameRunning"] as bool? == true)
                {
                    game.Command("quit");
                    GameFolder.Until(() => Ok(f.Launcher.Call("overview"))["gameRunning"] as bool? == false ? "" : null, "game end");
                }
            }
            finally { game.Dispose(); }
        }
    }
}
