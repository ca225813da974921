/*
 * Copies the game executable from the build output, prepares and connects it through NativeGame,
 * and then runs a NativeLobby whose api callback is this class's Api method. Each test drives the
 * game through GameFolder events and waits for the server calls those events cause. Api records
 * every call in the calls list and answers through Answer. Answer changes a single state
 * dictionary, which both heartbeat and event replies return. Call scans the recorded calls forward
 * from a cursor, so each expected call is matched once and in order. Dispose cancels the lobby
 * loop, kills the game, waits briefly for the loop and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WellaTia.Tests
{
    /// <summary>
    /// Drives NativeLobby as MainForm joins it: the game stand-in runs from a game folder,
    /// NativeGame prepares and connects it, and the lobby's api callback records each call and
    /// answers as the server would. Game input is appended to the event file.
    /// </summary>
    public class NativeLobbyTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own root; the game executable is copied here and the
        /// platform folder that GameFolder watches lies beneath it.
        /// </summary>
        readonly string root = TestPaths.Temp("lobby");
        /// <summary>
        /// Each entry is the route, a space and the request body as JSON. The lock on this list
        /// also guards state: Answer and the test's own edit of state both run under it.
        /// </summary>
        readonly List<string> calls = new List<string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Index of the first call that Call has not yet matched. It only moves forward, so the
        /// same route expected twice, as in the repeated party invite, needs two recorded calls.
        /// </summary>
        int callCursor;
        /// <summary>A route the server refuses.</summary>
        string refused;
        /// <summary>
        /// Started in Start and killed in Dispose if it is still running.
        /// </summary>
        Process process;
        /// <summary>
        /// The lobby loop; Dispose waits up to 5 seconds for it after cancelling.
        /// </summary>
        Task run;
        GameFolder game;
        /// <summary>The session state the server returns from heartbeat and event.</summary>
        Dictionary<string, object> state = Json.Object("{\"destination\":\"lobby\",\"gatewayReady\":true,\"gatewayInstance\":\"lobby-1\",\"partyState\":{\"me\":\"1\",\"members\":[{\"uid\":\"1\",\"ready\":false,\"name\":\"Me\"}]}}");
        /// <summary>
        /// The room object inside state, which is present only after a private_create event has put
        /// it there.
        /// </summary>
        Dictionary<string, object> Room => Json.Obj(state, "privateMatch");
        /// <summary>
        /// The folder under root that GameFolder reads and writes, including
        /// apexflow_lobby_event.txt.
        /// </summary>
        string Platform => Path.Combine(root, "platform");

        /// <summary>
        /// reservationExtra is spliced in just before the reservation's closing brace, so it must
        /// begin with a comma, as in ",\"privateModes\":[\"tdm_thunderdome\"]".
        /// </summary>
        async Task Start(string reservationExtra = "")
        {
            Directory.CreateDirectory(root);
            string exe = Path.Combine(root, "s30_launcher.exe");
            File.Copy(Path.Combine(TestPaths.Out, "s30_launcher.exe"), exe);
            var reservation = Json.Object("{\"session\":\"s-1\",\"endpoint\":\"127.0.0.1:37015\",\"name\":\"Me\",\"nucleusId\":\"42\",\"lobby\":true" + reservationExtra + "}");
            process = Process.Start(NativeGame.Prepare(exe, reservation));
            // The GameFolder and the lobby are created only after the connect has completed.
            await NativeGame.Connect(process, reservation);
            game = new GameFolder(Platform);
            var lobby = new NativeLobby(process, reservation, Api);
            // Runs on the thread pool so the test thread can write events while the loop runs
            // until cancel is signalled.
            run = Task.Run(() => lobby.Run(cancel.Token));
        }

        Task<Dictionary<string, object>> Api(string route, Dictionary<string, object> body)
        {
            // The call is recorded before the refusal check, so a refused call can still be
            // matched by Call.
            lock (calls) calls.Add(route + " " + (body == null ? "" : Json.Write(body)));
            // The refused route fails with a LauncherException carrying "party_full" instead of
            // returning a reply.
            if (route == refused) return Task.FromException<Dictionary<string, object>>(new LauncherException("party_full"));
            Dictionary<string, object> reply;
            // Answer runs under the same lock, so its changes to state cannot interleave with the
            // test changing state or with Call reading the list.
            lock (calls) reply = Answer(route, body);
            // A fresh copy, as parsed from a reply.
            return Task.FromResult(Json.Object(Json.Write(reply)));
        }

        /// <summary>
        /// The social, search, friend-request and catalog routes get fixed replies, heartbeat gets
        /// state as it stands, and any other route except event gets an empty object. Event replies
        /// apply the body's kind to state and then return state; an unknown kind leaves state
        /// unchanged.
        /// </summary>
        Dictionary<string, object> Answer(string route, Dictionary<string, object> body)
        {
            switch (route)
            {
                case "/api/launcher/play/heartbeat": return state;
                case "/api/launcher/social":
                    return Json.Object("{\"friends\":[{\"id\":\"acc-ann\",\"uid\":\"1001\",\"name\":\"Ann\",\"online\":true,\"party\":false}],\"invites\":[],\"incoming\":[]}");
                case "/api/launcher/users/search":
                    return Json.Object("{\"users\":[{\"id\":\"acc-bo\",\"name\":\"" + Json.Str(body, "query") + "\",\"status\":\"none\"}]}");
                case "/api/launcher/friends/request": return Json.Object("{\"accepted\":false}");
                case "/api/launcher/private/catalog": return Catalog();
                case "/api/launcher/play/event": break;
                default: return new Dictionary<string, object>();
            }
            // value is null when the body has no "value" key.
            object value = body.TryGetValue("value", out object v) ? v : null;
            switch (Json.Str(body, "kind"))
            {
                case "selected":
                    // For "-af_firing_range-0", Substring(4) gives "firing_range-0" and Replace
                    // gives "firing_range", so destination becomes "firing_range" and the gateway
                    // instance becomes "firing_range-1"; note that Replace removes every "-0", not
                    // just a trailing one.
                    string place = Json.Str(body, "playlist").Substring(4).Replace("-0", "");
                    state["destination"] = place;
                    state["gatewayInstance"] = place + "-1";
                    break;
                // The new instance "lobby-2" differs from the initial "lobby-1", so the return to
                // the lobby shows up as a change.
                case "cancel": state["destination"] = "lobby"; state["gatewayInstance"] = "lobby-2"; break;
                case "private_create":
                    // The room holds only this player, as host on team 1, with code ROOM0001 and a
                    // primary and a secondary weapon in its loadout.
                    state["privateMatch"] = Json.Object("{\"code\":\"ROOM0001\",\"mode\":\"tdm_thunderdome\",\"roomProtocol\":1,\"running\":false,\"host\":true,\"members\":[{\"uid\":\"1\",\"name\":\"Me\",\"me\":true,\"host\":true,\"team\":1,\"ready\":false}],\"loadout\":{\"primary\":\"mp_weapon_r97\",\"secondary\":\"mp_weapon_semipistol\"}}");
                    break;
                // The room has one member, so ready is set on that member to the raw value from
                // the body.
                case "private_ready": ((Dictionary<string, object>)Json.Arr(Room, "members")[0])["ready"] = value; break;
                case "private_start": Room["running"] = true; break;
                case "private_leave": state.Remove("privateMatch"); break;
                // value is an object with slot and weapon; for example, slot "primary" with weapon
                // "mp_weapon_rspn101" sets loadout.primary to that weapon.
                case "private_loadout": Json.Obj(Room, "loadout")[Json.Str((Dictionary<string, object>)value, "slot")] = Json.Str((Dictionary<string, object>)value, "weapon"); break;
                case "firing_range_rule":
                    var rule = (Dictionary<string, object>)value;
                    // The event's field names are mapped to those in state: mouse becomes
                    // mouseAim, value becomes controllerSteps, and mouseSteps keeps its name.
                    state["firingRangeRules"] = new Dictionary<string, object> { ["mouseAim"] = rule["mouse"], ["mouseSteps"] = rule["mouseSteps"], ["controllerSteps"] = rule["value"] };
                    break;
            }
            return state;
        }

        /// <summary>Two weapons with known icons in each group the picker shows, the first without sights.</summary>
        static Dictionary<string, object> Catalog()
        {
            // "mp_weapon_" is 10 characters long, so the display name of mp_weapon_r97 is "r97".
            // Every weapon has empty optics and an empty blueIcons map.
            string W(string weapon) => "{\"ref\":\"" + weapon + "\",\"name\":\"" + weapon.Substring(10) + "\",\"optics\":[],\"blueIcons\":{}}";
            string G(string id, params string[] weapons) => "{\"id\":\"" + id + "\",\"weapons\":[" + string.Join(",", weapons.Select(W)) + "]}";
            // Assault is the first group, so picker entry 0 is mp_weapon_rspn101, the weapon the
            // firing-range test expects in the primary slot.
            return Json.Object("{\"opticChoices\":[],\"weaponChoices\":[" + string.Join(",",
                G("assault", "mp_weapon_rspn101", "mp_weapon_vinson"), G("smg", "mp_weapon_r97", "mp_weapon_car"),
                G("lmg", "mp_weapon_lmg", "mp_weapon_esaw"), G("shotgun", "mp_weapon_shotgun", "mp_weapon_mastiff"),
                G("range", "mp_weapon_g2", "mp_weapon_3030", "mp_weapon_dmr", "mp_weapon_sentinel"),
                G("pistol", "mp_weapon_semipistol", "mp_weapon_shotgun_pistol")) + "]}");
        }

        /// <summary>The next server call, after those already matched, that contains every part.</summary>
        string Call(params string[] parts) => GameFolder.Until(() =>
        {
            // The failure message is built once, when Call starts, so it lists only the calls
            // recorded up to then.
            lock (calls)
                for (int i = callCursor; i < calls.Count; i++)
                    if (parts.All(calls[i].Contains)) { callCursor = i + 1; return calls[i]; }
            // Null tells Until to keep polling.
            return null;
        }, string.Join(" ", parts) + " among " + string.Join("\n", calls));

        [Fact]
        public async Task InviteAndFriendEventsAnswerTheirDialogsAndMalformedOnesAreDropped()
        {
            await Start();
            // Waits for the friends-entry script, so events are sent only after the lobby has
            // installed it.
            game.Script("apexflowFriendsEntryWatcher");
            game.Event("invite_open", "0");
            Call("/api/launcher/social");
            game.Event("dialog_yes", game.Dialog("Ann をパーティに招待しますか"));
            Call("/api/launcher/party/invite", "\"id\":\"acc-ann\"");

            game.Event("invite_open", "friend_add");
            // The text reply is the dialog number, an underscore and the hex form of the typed
            // text; Answer echoes "Bo" back as the name of the user it finds.
            game.Event("dialog_text", game.Dialog("Add a friend", "dialog_text (\\d+)_") + "_" + GameFolder.Hex("Bo"));
            Call("/api/launcher/users/search", "\"query\":\"Bo\"");
            game.Event("dialog_yes", game.Dialog("Bo: send a friend request?"));
            // The id "acc-bo" comes from the search reply above, which shows that the request uses
            // the user the search returned.
            Call("/api/launcher/friends/request", "\"id\":\"acc-bo\"");

            // Malformed events are dropped, so the event after them is still reached.
            game.Event("dialog_yes", "x");
            // An invite_open with no value, and a kind the lobby does not know, come between the
            // other events.
            game.Event("invite_open");
            game.Event("no_such_kind", "1");
            // Written straight into the event file as a line with a kind and a value, without
            // going through game.Event.
            File.AppendAllText(Path.Combine(Platform, "apexflow_lobby_event.txt"), "invite_open 0\n");
            // The friend grid's invite names the uid written to the friends cache.
            GameFolder.Until(() => (game.Read("apexflow_friends.txt") ?? "").Contains("friend 1001 1 0 Ann") ? "" : null, "friends cache");
            // 1001 is the uid of the friend Ann in the social reply, and it must appear in the
            // friends cache before the grid invite is sent.
            game.Event("invite_friend", "1001");
            Call("/api/launcher/party/invite", "\"id\":\"acc-ann\"");

            // An event the server refuses is dropped too, so the next one is still answered.
            refused = "/api/launcher/party/invite";
            // This invite is recorded and then refused, and the Call below still matches it
            // because recording happens before the refusal.
            game.Event("invite_friend", "1001");
            Call("/api/launcher/party/invite", "\"id\":\"acc-ann\"");
            game.Event("invite_open", "friend_add");
            // The friend_add dialog script appears again, which shows the lobby went on handling
            // events after the refusal.
            game.Script("Add a friend");
        }

        [Fact]
        public async Task CustomLobbyEventsBecomePrivateActions()
        {
            // Passing privateModes is what lets the private panel script, waited for next, appear.
            await Start(",\"privateModes\":[\"tdm_thunderdome\"]");
            game.Script("apexflowPrivatePanel");
            game.Event("cm_create");
            Call("/api/launcher/play/event", "\"kind\":\"private_create\"", "\"customLobby\":true");
            // The room is shown in the game's custom lobby, which confirms it.
            game.Script("customMatch_playerToken\", \"ROOM0001\"");
            GameFolder.Until(() => game.Read("apexflow_lobby_event.txt").Contains("cm_sync_ok") ? "" : null, "room confirmation");
            game.Event("cm_ready", "1");
            // The "1" sent with cm_ready reaches the server as the boolean true.
            Call("/api/launcher/play/event", "\"kind\":\"private_ready\"", "\"value\":true");
            game.Event("cm_start", "1");
            Call("/api/launcher/play/event", "\"kind\":\"private_start\"");
            game.Event("cm_leave");
            Call("/api/launcher/play/event", "\"kind\":\"private_leave\"");
            // private_leave removed the room from state, and the game then receives the script
            // that closes the custom lobby menu.
            game.Script("CustomMatch_CloseLobbyMenu()");
        }

        [Fact]
        public async Task FiringRangeSettingsOpenTheAimRulesOrTheWeaponPicker()
        {
            // Set before Start so the first heartbeat already carries the rules, with
            // controllerSteps null.
            state["firingRangeRules"] = Json.Object("{\"mouseAim\":false,\"mouseSteps\":0,\"controllerSteps\":null}");
            await Start(",\"privateModes\":[\"tdm_thunderdome\"]");
            // Events appended after a heartbeat come after its rules are applied.
            Call("/api/launcher/play/heartbeat");
            game.Event("firing_range_settings", "0");
            game.Event("dialog_yes", game.Dialog("Aim assist settings."));
            // Dismissing the mouse dialog goes back to the rules.
            game.Event("dialog_dismiss", game.Dialog("Mouse aim assist Off"));
            game.Event("dialog_yes", game.Dialog("Aim assist settings."));
            game.Event("dialog_yes", game.Dialog("Mouse aim assist Off"));
            // The rule's own value object also has a "kind" key ("aim"), so the body contains
            // "kind" twice, and mouse is now on.
            Call("/api/launcher/play/event", "\"kind\":\"firing_range_rule\"", "\"kind\":\"aim\",\"mouse\":true,\"mouseSteps\":0,\"value\":null");
            game.Script("Saved. Applied immediately.");

            // In a weapon room the same footer opens the picker; a pick becomes the loadout.
            game.Event("cm_create");
            Call("/api/launcher/play/event", "\"kind\":\"private_create\"");
            game.Event("firing_range_settings", "0");
            Call("/api/launcher/private/catalog");
            // Picks entry hex("0"), the first weapon of the first catalog group.
            game.Event("dialog_text", game.Dialog("root.afPickDialog <-", "root.afPickDialog <- (\\d+)") + "_" + GameFolder.Hex("0"));
            Call("/api/launcher/play/event", "\"kind\":\"private_loadout\"", "\"slot\":\"primary\",\"weapon\":\"mp_weapon_rspn101\"");
        }

        [Fact]
        public async Task APlaylistChoiceTravelsAndTheArrivalInstallsThePlacesScripts()
        {
            await Start();
            game.Script("apexflowLobbyWatcher");
            game.Script("apexflowFriendsEntryWatcher");
            // Answer turns this playlist into the destination "firing_range" with gateway instance
            // "firing_range-1".
            game.Event("selected", "-af_firing_range-0");
            Call("/api/launcher/play/event", "\"kind\":\"selected\",\"playlist\":\"-af_firing_range-0\"");
            // The game reports the finished connect in its log; then the range's scripts follow.
            game.Script("lobby-legend-applied");
            game.Script("apexflowPhaseDoorPoseGeneration");
            game.Script("apexflowShieldHudGeneration");
            game.Script("apexflowFRMenuGuard");
            game.Script("Account settings for this connection only");
            // The game echoes the commands it consumed: the travel's connect followed the first one.
            string log = game.Log;
            Assert.Contains("] apexflow_custom_refresh\n] connect 127.0.0.1:37015\n[signon] result=1 state=8\n", log);
            // There are exactly two sign-ons: one from the initial connect and one from the travel
            // to the range.
            Assert.Equal(2, Regex.Matches(log, Regex.Escape("[signon] result=1 state=8")).Count);

            // The server sends the player back; the lobby's scripts are installed again.
            lock (calls) { state["destination"] = "lobby"; state["gatewayInstance"] = "lobby-2"; }
            game.Script("apexflowLobbyWatcher");
            game.Script("apexflowFriendsEntryWatcher");
            // ToArray takes a snapshot of the calls. The return to the lobby must not have come
            // from a cancel event sent by the lobby itself.
            Assert.DoesNotContain(calls.ToArray(), c => c.Contains("\"kind\":\"cancel\""));
        }

        public void Dispose()
        {
            // Cancelling comes first so the loop stops asking for heartbeats; the game is killed
            // next, so nothing keeps the loop waiting.
            cancel.Cancel();
            // InvalidOperationException covers a process whose state can no longer be queried.
            try { if (process != null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            try { run?.Wait(5000); } catch (AggregateException) { }
            game?.Dispose();
            // An IOException while deleting the root is ignored, so cleanup cannot fail the test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
