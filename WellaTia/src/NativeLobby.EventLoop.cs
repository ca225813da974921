/*
 * Runs a polling loop that tails a game-written event file, dispatches each complete line, sends a
 * heartbeat every 1.5 seconds and pushes feed scripts back into the game. Custom-match events from
 * the game become private-room API actions, and the room state the server returns is rendered as a
 * UI script that rebuilds the game's custom lobby menu. Each room script carries a revision
 * number, and the game answers with cm_sync_ok or cm_sync_error for that revision, which decides
 * whether the sent state counts as shown or must be retried. Firing-range dialogs show and change
 * aim-assist settings, with typed text returned as hex-encoded events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace WellaTia {
    internal sealed partial class NativeLobby {
        /// <summary>
        /// Returns only complete newline-terminated lines appended since the last call; eventOffset
        /// records how much has been consumed, and a trailing partial line stays unread until its
        /// newline arrives.
        /// </summary>
        private IEnumerable<string> ReadEvents() {
            string path = Path.Combine(platform, "apexflow_lobby_event.txt");
            if (!File.Exists(path)) return Array.Empty<string>();
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                // A file shorter than the saved offset has been truncated or replaced, so reading
                // restarts from its beginning.
                if (stream.Length < eventOffset) eventOffset = 0;
                stream.Position = eventOffset;
                byte[] bytes = new byte[(int)(stream.Length - eventOffset)];
                int read = stream.Read(bytes, 0, bytes.Length);
                if (read == 0) return Array.Empty<string>();
                // Searches backwards from the last byte read; for example, reading "ab\ncd" (5
                // bytes) finds the newline at 2, advances the offset by 3, returns "ab" and leaves
                // "cd" for a later call.
                int newline = Array.LastIndexOf(bytes, (byte)'\n', read - 1);
                if (newline < 0) return Array.Empty<string>();
                eventOffset += newline + 1;
                // Cutting at a newline byte means no line is split, and RemoveEmptyEntries drops
                // blank lines.
                return Utf8.GetString(bytes, 0, newline + 1)
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
        /// <summary>
        /// First heartbeat fires at once because nextBeat starts at MinValue, while the first
        /// social poll waits five seconds.
        /// </summary>
        public async Task Run(CancellationToken cancel) {
            DateTime nextBeat = DateTime.MinValue;
            DateTime socialDeadline = DateTime.UtcNow.AddSeconds(SocialSeconds);
            // The queue outlives each iteration, so events left behind while a return is pending
            // are handled on a later pass.
            Queue<string> events = new Queue<string>();
            // The game has just signed on (MainForm waited for it), so the starting place's
            // scripts go in first, as at the end of a travel.
            try { await Arrive(); } catch (Exception) {}
            while (!cancel.IsCancellationRequested && !game.HasExited) {
                try {
                    foreach (string line in ReadEvents()) events.Enqueue(line);
                    // Draining pauses as soon as a handler sets returnPending, so the return to
                    // lobby runs before any further event.
                    while (events.Count > 0 && !returnPending) {
                        try {
                            // The event is only dequeued after Handle finishes; a network error
                            // or any other non-launcher exception leaves it at the head to be
                            // retried next iteration, session_expired ends the run, and any other
                            // refusal (invalid_request or the server's own) drops it.
                            if (ParseEvent(events.Peek(), out string kind, out string value)) await Handle(kind, value);
                        } catch (LauncherException exception) when (exception.Code != "network_error" && exception.Code != "session_expired") {}
                        events.Dequeue();
                    }
                    // Checked before the deadlines, so a travel that has just ended is not cancelled.
                    if (traveling && SignedOn()) await Arrive();
                    // && binds tighter than ||, so this triggers when travel has outlasted
                    // travelDeadline or a gateway deadline is set and has passed.
                    if (traveling && DateTime.UtcNow > travelDeadline ||
                        gatewayDeadline != default(DateTime) && DateTime.UtcNow > gatewayDeadline) returnPending = true;
                    if (returnPending) {
                        duelTab = null;
                        traveling = false;
                        reconnect = true;
                        gatewayDeadline = default(DateTime);
                        returnPending = false;
                        // State is reset before the cancel call; if Post fails, returnPending is
                        // restored so the next iteration retries, and the rethrown exception lands
                        // in the general catch below.
                        try { await Post("cancel", null); } catch { returnPending = true; throw; }
                    }
                    if (DateTime.UtcNow >= nextBeat) {
                        nextBeat = DateTime.UtcNow.AddSeconds(1.5);
                        // The feed is captured before the awaited heartbeat so a feed swapped
                        // during the call can be detected.
                        DuelTabFeed feed = duelTab;
                        Dictionary<string, object> response = await api.Invoke("/api/launcher/play/heartbeat", new Dictionary<string, object> { {"session", session} });
                        // A replaced feed discards the response unapplied and skips the rest of
                        // the iteration, including the 250 ms delay.
                        if (feed != null && feed != duelTab) continue;
                        await Apply(response);
                        // Only the still-current feed receives the response, and only when no
                        // travel, reconnect or return is under way.
                        if (feed != null && feed == duelTab && !traveling && !reconnect && !returnPending) feed.Receive(response, DateTime.UtcNow);
                    }
                    if (place == "lobby" && !traveling && DateTime.UtcNow >= socialDeadline) {
                        socialDeadline = DateTime.UtcNow.AddSeconds(SocialSeconds);
                        await PollSocial();
                    }
                    // Outside the lobby, friend-request hints run on every iteration instead of
                    // the five-second social schedule.
                    if (place != "lobby" && !traveling) await HintFriendRequests();
                    // Feed scripts are pushed only once the event backlog is empty.
                    if (events.Count == 0 && !cancel.IsCancellationRequested) await PushDuelTab();
                } catch (OperationCanceledException) {
                    break;
                } catch (LauncherException exception) when (exception.Code == "session_expired") {
                    break;
                } catch (Exception) {}
                try { await Task.Delay(250, cancel); } catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Hands one game event to the code that answers it. A malformed value throws
        /// invalid_request, so Run drops the event instead of retrying it.
        /// </summary>
        private async Task Handle(string kind, string value) {
            if (kind.StartsWith("cm_", StringComparison.Ordinal)) { await HandleCustom(kind, value); return; }
            switch (kind) {
                case "dialog_yes":
                case "dialog_no":
                case "dialog_dismiss":
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int id)) throw new LauncherException("invalid_request");
                    if (kind == "dialog_dismiss" && privateTextDialogs.ContainsKey(id)) { await CompletePrivateText(value, true); return; }
                    // The callback is removed before it runs, so a repeated answer is ignored.
                    if (!dialogs.TryGetValue(id, out Func<bool?, Task> answer)) return;
                    dialogs.Remove(id);
                    await answer(kind == "dialog_yes" ? true : kind == "dialog_no" ? false : (bool?)null);
                    return;
                case "dialog_text": await CompletePrivateText(value, false); return;
                case "invite_open":
                    if (value == "friend_add") { await FriendSearch(); return; }
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int index)) throw new LauncherException("invalid_request");
                    await OfferInvite(index);
                    return;
                case "invite_friend": await InviteNativeFriend(value); return;
                case "firing_range_settings":
                    if (CanChooseTdmWeapons) await ShowTdmWeapons(); else await ShowFiringRangeRules();
                    return;
                case "selected":
                    // The lobby's playlist choice; travel follows from the state the server returns.
                    if (place == "lobby" && !traveling && value.Length > 0) await Post(kind, value);
                    return;
                default: throw new LauncherException("invalid_request");
            }
        }

        /// <summary>
        /// The bootstrap-log length before the travel's connect was sent; SignedOn reads from it.
        /// </summary>
        long arrivalOffset;
        /// <summary>
        /// True once the log holds the sign-on line the game writes when a connect has finished.
        /// The offset follows the bytes read but stays one marker length short of their end, so a
        /// line split between two reads is still found. A shorter log is read from the start.
        /// </summary>
        private bool SignedOn() {
            const string marker = "[signon] result=1 state=8";
            try {
                using (FileStream stream = new FileStream(Path.Combine(platform, "logs", "s30_bootstrap.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    if (stream.Length < arrivalOffset) arrivalOffset = 0;
                    stream.Position = arrivalOffset;
                    byte[] bytes = new byte[(int)(stream.Length - arrivalOffset)];
                    int read = stream.Read(bytes, 0, bytes.Length);
                    if (Utf8.GetString(bytes, 0, read).Contains(marker)) return true;
                    arrivalOffset += Math.Max(0, read - marker.Length + 1);
                    return false;
                }
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }
        /// <summary>
        /// Ends a travel and installs the scripts of the place arrived at. The lobby gets its
        /// playlists (with the private panel where private modes exist), the friends entry and,
        /// after a private match, the room view again. Elsewhere the lobby legend is applied and
        /// the phase-door and shield helpers run, then the firing range, exploration, match-key,
        /// private-aim and duel-tab helpers of that place.
        /// </summary>
        private async Task Arrive() {
            traveling = false;
            if (place == "lobby") {
                // PrivatePanelScript uses the root variable InitScript declares, so both go in one script.
                await RunUiScript(LobbyInitScript(explorationModes, duelQueueEnabled, rangeModes) + (privateModes.Length > 0 ? PrivatePanelScript : ""));
                await RunFriendsMenuEntry();
                if (reopenPrivateRoom) { reopenPrivateRoom = false; await ShowPrivateRoom(); }
                return;
            }
            await RunUiScript(LegendApplyScript);
            await RunPhaseDoorPose();
            await RunCapacityShieldBar();
            if (NativeGame.IsFiringRangePlace(place)) { await RunFiringRangeSettingsEntry(); await RunFiringRangeMouseAim(); }
            if (place.StartsWith("explore_", StringComparison.Ordinal)) await RunExploreLegendKey();
            if (MatchKeyPlaces.Contains(place) || place == DuelTabDestination) {
                bool weapons = CanChooseTdmWeapons;
                await RunMatchKeys(weapons);
                if (weapons) await RunTdmWeaponEntry();
            }
            if (place.StartsWith("private_", StringComparison.Ordinal) && privateRoom != null) await RunPrivateMouseAim();
            if (place == DuelTabDestination) duelTab = new DuelTabFeed(gatewayInstance);
        }

        /// <summary>
        /// The same prefix is used to emit playlist names and to map cm_mode values back to a mode.
        /// </summary>
        private static string CustomPlaylist(string mode) => "af_cm_" + mode;
        /// <summary>
        /// private_create always carries customLobby, plus roomProtocol 2 only when extended, since
        /// null entries are filtered out; an extended private_join wraps the code, and any other
        /// case returns value unchanged, e.g. ("private_join", "ABC", false) gives "ABC".
        /// </summary>
        internal static object RoomRequest(string kind, object value, bool extended) =>
            kind == "private_create"
                ? (object)new Dictionary<string, object> { { "customLobby", true }, { "roomProtocol", extended ? (object)2 : null } }
                    .Where(item => item.Value != null).ToDictionary(item => item.Key, item => item.Value)
                : kind == "private_join" && extended
                    ? new Dictionary<string, object> { { "code", value }, { "roomProtocol", 2 } } : value;

        private Task CustomRoomSettings() {
            RoomLayout layout = new RoomLayout(privateRoom);
            // Rooms not on protocol 2, or already running, go straight to the rules dialog.
            if (Json.Long(privateRoom, "roomProtocol") != 2 || Json.Bool(privateRoom, "running") == true) return ShowPrivateRules();
            if (!layout.CanChangeSquadSize) return CustomTeamOptions();
            // layoutMode is the target format, the opposite of the current one: squad size 3 gives
            // "2", anything else "3".
            string roomCode = Json.Str(privateRoom, "code"), mode = Json.Str(privateRoom, "mode"), layoutMode = layout.SquadSize == 3 ? "2" : "3";
            string message = Text("現在の編成　", "Current format  ") + (layout.SquadSize == 3 ? Text("3人 × 20部隊", "20 squads of 3") : Text("2人 × 30部隊", "30 squads of 2")) +
                Text("\n変更すると部隊が再編成されます。未所属の人は開始時に自動で配属されます。", "\nChanging the format reorganizes squads. Unassigned players join a squad at match start.");
            // Code and mode are snapshotted and compared when the answer arrives, so an answer to
            // a room that has since changed only reopens the room view; host status is checked
            // again at that moment.
            return PrivateDialog(message, layoutMode == "2" ? Text("デュオに変更", "Switch to duos") : Text("トリオに変更", "Switch to trios"),
                Text("チーム名・ルール", "Names and rules"), change => Json.Str(privateRoom, "code") != roomCode || Json.Str(privateRoom, "mode") != mode
                    ? ShowPrivateRoom() : Json.Bool(privateRoom, "host") == true
                    ? change ? PrivateAction("private_squad_size", layoutMode) : CustomTeamOptions() : ShowPrivateRoom(), ShowPrivateRoom);
        }
        /// <summary>
        /// Solo-duel layouts call the second choice slot names instead of team names.
        /// </summary>
        private Task CustomTeamOptions() {
            return PrivateDialog(Text("変更する項目を選んでください。", "Choose what to edit."),
                Text("詳細ルール", "Match rules"), new RoomLayout(privateRoom).SoloDuel ? Text("枠の名前", "Slot names") : Text("チーム名", "Team names"),
                rules => rules ? ShowPrivateRules() : PickCustomTeamName(), ShowPrivateRoom);
        }
        private Task PickCustomTeamName() {
            if (!CanEditPrivateRules) return ShowPrivateRoom();
            RoomLayout layout = new RoomLayout(privateRoom);
            int teams = layout.Teams;
            string code = Json.Str(privateRoom, "code"), mode = Json.Str(privateRoom, "mode");
            // The accepted range is 1 to Teams, e.g. "(1–20)" for twenty teams.
            string prompt = (layout.SoloDuel ? Text("名前を変更する枠の番号を入力してください。", "Enter the slot number.") : Text("名前を変更するチーム番号を入力してください。", "Enter the team number.")) + "  (1–" + teams + ")";
            return PrivateText(prompt, value => {
                // A changed room returns to the room view, and an unparsable or out-of-range
                // number returns to the edit options.
                return Json.Str(privateRoom, "code") != code || Json.Str(privateRoom, "mode") != mode
                    ? ShowPrivateRoom()
                    : int.TryParse(value, out int picked) && picked >= 1 && picked <= teams
                    ? CustomTeamName(picked, picked) : CustomTeamOptions();
            }, CustomTeamOptions, null);
        }
        /// <summary>
        /// Escapes with ScriptText and wraps the result in double quotes; null becomes an empty
        /// script string.
        /// </summary>
        private static string Sq(string value) { return "\"" + ScriptText(value ?? "") + "\""; }
        private async Task HandleCustom(string kind, string value) {
            // Only acknowledgments for the latest revision are matched here; older ones fall
            // through and match no case below.
            if ((kind == "cm_sync_ok" || kind == "cm_sync_error") && value == customRevision.ToString()) {
                // Success records the sent state as shown and clears the failure count; an error
                // counts a failure and allows a retry after one second.
                if (kind == "cm_sync_ok") { customRoomState = customPendingState; customSyncFailures = 0; customRetryAt = default(DateTime); }
                else { customSyncFailures++; customRetryAt = DateTime.UtcNow.AddSeconds(1); }
                customPendingState = null; return;
            }
            // All other events act only in the lobby, while not traveling, and when private modes
            // exist.
            if (place != "lobby" || traveling || privateModes.Length == 0) return;
            RoomLayout layout = new RoomLayout(privateRoom);
            switch (kind) {
                case "cm_create": await PrivateAction("private_create", new Dictionary<string, object> { { "customLobby", true } }); break;
                case "cm_join": await PrivateAction("private_join", value); break;
                case "cm_leave": await PrivateAction("private_leave", null); break;
                // Forces an immediate heartbeat and applies it outside the loop's 1.5-second
                // schedule.
                case "cm_refresh": await Apply(await api.Invoke("/api/launcher/play/heartbeat", new Dictionary<string, object> { { "session", session } })); break;
                case "cm_ready": await PrivateAction("private_ready", value == "1"); break;
                case "cm_start": await PrivateAction(value == "1" ? "private_start" : "private_cancel", null); break;
                case "cm_kick": await PrivateAction("private_kick", value); break;
                case "cm_team":
                    // Value is "team_uid", split at the first underscore only so the uid may
                    // contain more; "3_abc" gives team 3 and uid abc.
                    string[] target = value.Split(new[] { '_' }, 2);
                    if (target.Length != 2 || !int.TryParse(target[0], out int team)) return;
                    // A negative ApiTeam means the UI team has no server team, so the event is
                    // ignored.
                    int apiTeam = layout.ApiTeam(team); if (apiTeam < 0) return;
                    var members = (privateRoom == null ? null : Json.Arr(privateRoom, "members")) ?? Array.Empty<object>();
                    Dictionary<string, object> self = members.OfType<Dictionary<string, object>>()
                        .FirstOrDefault(member => Json.Bool(member, "me") == true);
                    // Without the player's own member entry there is no uid to compare, so nothing
                    // is sent.
                    if (self == null) return;
                    // A uid of "0" or the player's own uid moves the player; any other uid asks
                    // the server to move that member.
                    if (target[1] == "0" || target[1] == Json.Str(self, "uid"))
                        await PrivateAction("private_team", apiTeam.ToString());
                    else await PrivateAction("private_move", new Dictionary<string, object> { { "uid", target[1] }, { "team", apiTeam } });
                    break;
                // The game sends the full playlist name, which is mapped back to a mode through
                // CustomPlaylist; unknown names are ignored.
                case "cm_mode": string picked = privateModes.FirstOrDefault(m => CustomPlaylist(m) == value); if (picked != null) await PrivateAction("private_mode", picked); break;
                case "cm_rules": if (privateRoom != null && Json.Bool(privateRoom, "host") == true) await CustomRoomSettings(); break;
                case "cm_team_name":
                    // Value is "index_hex", where hex is two digits per byte as produced by the
                    // text dialog script; "2_414243" names ApiTeam(2) "ABC".
                    string[] nameParts = value.Split(new[] { '_' }, 2);
                    if (nameParts.Length != 2 || !int.TryParse(nameParts[0], out int index) || Json.Bool(privateRoom, "host") != true) return;
                    int namedTeam = layout.ApiTeam(index);
                    // Accepts only server teams 1 to Teams and an even number of hex digits.
                    if (namedTeam < 1 || namedTeam > layout.Teams || nameParts[1].Length % 2 != 0) return;
                    try {
                        byte[] bytes = Enumerable.Range(0, nameParts[1].Length / 2)
                            .Select(i => Convert.ToByte(nameParts[1].Substring(i * 2, 2), 16)).ToArray();
                        await PrivateAction("private_team_name", new Dictionary<string, object> {
                            { "team", namedTeam }, { "name", new UTF8Encoding(false, true).GetString(bytes) }
                        });
                    } catch (FormatException) {
                    } catch (DecoderFallbackException) {
                        await RuleNotice(Text("ゲーム内のチーム名はUTF-8で32バイトまでです。短くするかランチャーで編集してください。", "In-game team names are limited to 32 UTF-8 bytes. Use a shorter name or edit it in the launcher."), ShowPrivateRoom);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends the room to the game only when its serialized form differs from the last confirmed
        /// state, unless forced.
        /// </summary>
        private async Task SyncCustomRoom(bool force) {
            string serialized = privateRoom == null ? "" : Json.Write(privateRoom);
            if (!force && serialized == customRoomState) return;
            // A resend of the state already awaiting acknowledgment waits for the retry time.
            if (customPendingState == serialized && DateTime.UtcNow < customRetryAt) return;
            // Three reported failures block any further send here; only a cm_sync_ok resets the
            // count.
            if (DateTime.UtcNow < customRetryAt || customSyncFailures >= 3) return;
            // A nonempty confirmed state means the custom lobby menu is currently shown in the
            // game.
            bool opened = !string.IsNullOrEmpty(customRoomState);
            File.WriteAllText(Path.Combine(platform, "apexflow_custom.txt"), privateRoom == null ? "0" : "1", Utf8);
            if (privateRoom == null) {
                // The close script is sent only if the menu was opened; otherwise the empty state
                // is recorded directly with no game round-trip.
                if (opened) await QueueCustomUpdate("CustomMatch_CloseLobbyMenu()\nSetConVarString( \"customMatch_playerToken\", \"\" )\n", serialized);
                else customRoomState = serialized;
                return;
            }
            // The join sequence is included when forced or when the menu has not been opened yet.
            await QueueCustomUpdate(CustomRoomScript(privateRoom, japanese, force || !opened), serialized);
        }
        /// <summary>
        /// Builds a script that fills afRoom with limits, playlist, match state, roster, own index,
        /// team names and room token, then notifies the menu; over 64500 UTF-8 bytes it throws
        /// private_full.
        /// </summary>
        internal static string CustomRoomScript(Dictionary<string, object> room, bool japanese, bool join) {
            Dictionary<string, object>[] members = (Json.Arr(room, "members") ?? Array.Empty<object>())
                .OfType<Dictionary<string, object>>().ToArray();
            RoomLayout layout = new RoomLayout(room);
            StringBuilder script = new StringBuilder(CustomControlsScript);
            script.Append("getroottable().apexflowTdmWeaponAvailable <- ").Append(TdmWeaponModes.Contains(Json.Str(room, "mode")) ? "true" : "false").Append("\n");
            script.Append("CustomMatch_RefreshPlaylists()\nCustomMatch_LobbyState afRoom\nafRoom.maxTeams = ").Append(layout.Teams);
            script.Append("\nafRoom.maxPlayers = ").Append(layout.Players).Append("\nafRoom.maxSpectators = ").Append(layout.Spectators).Append("\n");
            script.Append("afRoom.playlist = ").Append(Sq(CustomPlaylist(Json.Str(room, "mode")))).Append("\n");
            script.Append("afRoom.matchState = ").Append(Json.Bool(room, "running") == true ? "1" : "0").Append("\n");
            script.Append("afRoom.teamRename = false\nafRoom.adminChat = true\n");
            script.Append("array<CustomMatch_LobbyPlayer> afRoster = afRoom.players\n");
            for (int i = 0; i < members.Length; i++) {
                // Members go into closures of ten, each defined and called right away; 23 members
                // give afBatch0 (0–9), afBatch1 (10–19) and afBatch2 (20–22), the last closed
                // because i + 1 equals the length.
                if (i % 10 == 0) script.Append("void functionref() afBatch").Append(i / 10).Append(" = void function() : ( afRoster ) {\n");
                Dictionary<string, object> member = members[i];
                string variable = "afPlayer" + i;
                script.Append("CustomMatch_LobbyPlayer ").Append(variable).Append("\n");
                // The player's own entry takes the game's GetPlayerUID, others the server uid;
                // uidHashed is always the server uid.
                script.Append(variable).Append(".uid = ").Append(Json.Bool(member, "me") == true ? "GetPlayerUID()" : Sq(Json.Str(member, "uid"))).Append("\n");
                script.Append(variable).Append(".uidHashed = ").Append(Sq(Json.Str(member, "uid"))).Append("\n");
                script.Append(variable).Append(".hardware = GetPlayerHardware()\n");
                script.Append(variable).Append(".name = ").Append(Sq(Json.Str(member, "name"))).Append("\n");
                script.Append(variable).Append(".isAdmin = ").Append(Json.Bool(member, "host") == true ? "true" : "false").Append("\n");
                // Server teams are converted with UiTeam, and a missing team is treated as 0.
                script.Append(variable).Append(".team = ").Append(layout.UiTeam((int)(Json.Long(member, "team") ?? 0))).Append("\n");
                script.Append(variable).Append(".flags = ").Append(Json.Bool(member, "ready") == true ? "1" : "0").Append("\n");
                script.Append("afRoster.append( ").Append(variable).Append(" )\n");
                if ((i + 1) % 10 == 0 || i + 1 == members.Length) script.Append("}\nafBatch").Append(i / 10).Append("()\n");
            }
            int self = Array.FindIndex(members, member => Json.Bool(member, "me") == true);
            if (self >= 0) script.Append("afRoom.selfIdx = ").Append(self).Append("\n");
            Dictionary<string, object> names = Json.Obj(room, "teamNames");
            // Room team names are keyed "1" to Teams and written at their UI index; empty names
            // are skipped.
            for (int index = 1; index <= layout.Teams; index++) {
                string name = Json.Str(names, index.ToString());
                if (!string.IsNullOrEmpty(name)) script.Append("afRoom.teamNames[").Append(layout.UiTeam(index)).Append("] <- ").Append(Sq(name)).Append("\n");
            }
            script.Append("SetConVarString( \"customMatch_playerToken\", ").Append(Sq(Json.Str(room, "code"))).Append(" )\n");
            script.Append("UICodeCallback_CustomMatchDataChanged( afRoom )\n");
            // Joining opens the lobby, waits a frame, then sends the data again.
            if (join) script.Append("UICodeCallback_CustomMatchLobbyJoin( true, \"\" )\nWaitFrame()\nUICodeCallback_CustomMatchDataChanged( afRoom )\n");
            // Relabels scoreboard column headers; with alliances, columns map to seats by (column
            // % perAlliance) * alliances + column / perAlliance, so 20 teams in 2 alliances put
            // column 3 at seat 6 and column 12 at seat 5.
            if (layout.SquadSize > 0) script.Append("    int afAllianceCount = GetPlaylistVarInt( afRoom.playlist, \"max_alliances\", 0 )\n    var afGrid = Hud_GetChild( Hud_GetChild( GetMenu( \"CustomMatchLobbyMenu\" ), \"LobbyPanel\" ), \"PrivateMatchScoreboardPanel\" )\n    array<var> afHeaders = GetPanelElementsByClassname( afGrid, \"TinyHeader\" )\n    for ( int afColumn = 0; afColumn < afRoom.maxTeams && afColumn < afHeaders.len(); afColumn++ )\n    {\n        int afSeat = afColumn\n        if ( afAllianceCount > 1 && afAllianceCount <= afRoom.maxTeams )\n        {\n            int afPerAlliance = afRoom.maxTeams / afAllianceCount\n            afSeat = ( afColumn % afPerAlliance ) * afAllianceCount + ( afColumn / afPerAlliance )\n        }\n        int afKey = afSeat + 2\n        string afTitle = " + (layout.SoloDuel ? "( GetLanguage() == \"japanese\" ? \"枠 \" : \"SLOT \" ) + ( afSeat + 1 )" : "Localize( \"#TEAM_NUMBERED\", afSeat + 1 )") + "\n        if ( afKey in afRoom.teamNames )\n            afTitle = string( afSeat + 1 ) + \"  \" + afRoom.teamNames[afKey]\n        RuiSetString( Hud_GetRui( afHeaders[afColumn] ), \"headerText\", afTitle )\n    }\n");
            script.Append("UpdateFooterOptions()\n");
            string result = script.ToString();
            if (Encoding.UTF8.GetByteCount(result) > 64500) throw new LauncherException("private_full", null);
            return result;
        }
        /// <summary>
        /// Marks the state pending, takes the next revision and allows a retry after five seconds
        /// if no reply comes.
        /// </summary>
        private async Task QueueCustomUpdate(string script, string serialized) {
            customPendingState = serialized;
            int revision = ++customRevision;
            customRetryAt = DateTime.UtcNow.AddSeconds(5);
            // The script runs a frame later inside try/catch and reports its revision with
            // cm_sync_ok or cm_sync_error, which HandleCustom matches against customRevision.
            string wrapped = "thread void function() : () { WaitFrame()\ntry {\n" + script + "\nClientCommand(\"apexflow_event cm_sync_ok " + revision + "\")\n} catch (afCustomSyncError) { ClientCommand(\"apexflow_event cm_sync_error " + revision + "\") }\n}()\n";
            await RunUiScript(wrapped);
        }

        private async Task PushDuelTab() {
            DuelTabFeed feed = this.duelTab; DateTime now = DateTime.UtcNow;
            // Pushes only with a current feed, no travel, reconnect or return, at
            // DuelTabDestination, at least one second after the last UI run and while the game
            // runs.
            if (feed == null || traveling || reconnect || returnPending || place != DuelTabDestination || now < lastUiRun.AddSeconds(1) || game.HasExited) return;
            string script = feed.Next(now, DuelTabInstall); if (script == null) return;
            string path = Path.Combine(platform, "s30_command.txt"), eventPath = Path.Combine(platform, "apexflow_lobby_event.txt");
            // An existing command file or its temporary copy means an earlier command has not been
            // consumed yet.
            if (File.Exists(path) || File.Exists(path + ".tmp")) return;
            // Waits until ReadEvents has consumed every byte of the event file, so game events are
            // read before a new script is sent.
            FileInfo eventInfo = new FileInfo(eventPath); if (eventInfo.Exists && eventInfo.Length != eventOffset) return;
            if (this.duelTab != feed) return;
            duelTabWrite = RunClientScript(script);
            // Delivery is recorded only if the feed is still current, and duelTabWrite is reset to
            // a completed task even when the write fails.
            try { await duelTabWrite; if (this.duelTab == feed) feed.Delivered(now); }
            finally { duelTabWrite = Task.CompletedTask; }
        }

        private string FiringRangeTitle { get { return place == "firing_range_classic" ? Text("射撃訓練場（クラシック）", "FIRING RANGE (CLASSIC)") : Text("射撃訓練場", "FIRING RANGE"); } }
        /// <summary>
        /// Editing needs loaded rules, no travel, and the lobby or a firing-range place.
        /// </summary>
        private bool CanEditFiringRange { get { return firingRangeRules != null && !traveling && (place == "lobby" || NativeGame.IsFiringRangePlace(place)); } }
        private string FiringRangeSaved { get { return Text("保存しました。すぐに適用されます。", "Saved. Applied immediately."); } }
        private Task FiringRangeDialog(string message, string yes, string no, Func<bool, Task> answer, Func<Task> back = null) { return AskInGame(message, answer, FiringRangeTitle, yes, no, true, back); }
        /// <summary>
        /// Both buttons run back, so the notice only acknowledges.
        /// </summary>
        private Task FiringRangeNotice(string message, Func<Task> back) { return FiringRangeDialog(message, Text("戻る", "Back"), "#B_BUTTON_CANCEL", _ => back(), back); }
        private async Task FiringRangeText(string message, Func<string, Task> accept, Func<Task> back) {
            string id = (++nextDialog).ToString(CultureInfo.InvariantCulture);
            // A null value means the dialog was dismissed, which calls back instead of accept.
            privateTextDialogs[nextDialog] = value => value == null ? back() : accept(value);
            // Each line is escaped, then joined with a literal \n escape for the script string.
            string body = string.Join("\\n", message.Split(new[] { '\n' }).Select(ScriptText));
            // On accept the game sends "empty", "long" when over LIMIT characters, or two hex
            // digits per character masked to 255; dismissing sends dialog_dismiss, and the entry
            // box is moved down by 108 pixels at 1080p height and restored afterwards.
            string script = "ConfirmDialogData data\ndata.headerText = \"TITLE\"\ndata.messageText = \"MESSAGE\"\ndata.contentHeight = 540\nvar menu = GetMenu( \"TextEntryDialog\" )\nvar entry = Hud_GetChild( menu, \"TextEntry\" )\nint oldY = Hud_GetY( entry )\ndata.resultCallback = void function( int result ) : ( entry, oldY ) {\n\tHud_SetY( entry, oldY )\n\tif ( result != eDialogResult.YES )\n\t\tClientCommand( \"apexflow_event dialog_dismiss ID\" )\n}\nthread void function() : ( data, menu, entry, oldY )\n{\n\tWaitFrame()\n\tOpenTextEntryDialogFromData( data, void function( string value ) : () {\n\t\tstring payload = \"empty\"\n\t\tif ( value.len() > LIMIT )\n\t\t\tpayload = \"long\"\n\t\telse if ( value.len() > 0 )\n\t\t{\n\t\t\tpayload = \"\"\n\t\t\tfor ( int i = 0; i < value.len(); i++ )\n\t\t\t\tpayload += format( \"%02x\", ( expect int( value[i] ) ) & 255 )\n\t\t}\n\t\tClientCommand( \"apexflow_event dialog_text ID_\" + payload )\n\t} )\n\tif ( GetActiveMenu() == menu )\n\t{\n\t\tHud_SetY( entry, oldY + int( 108.0 * float( GetScreenSize().height ) / 1080.0 ) )\n\t\tHud_SetFocused( entry )\n\t}\n}()\n";
            // Title and message are substituted last, so their text is never touched by the ID and
            // LIMIT replacements.
            await RunUiScript(script.Replace("ID", id).Replace("LIMIT", TextLimit.ToString(CultureInfo.InvariantCulture)).Replace("\"TITLE\"", "\"" + ScriptText(FiringRangeTitle) + "\"").Replace("\"MESSAGE\"", "\"" + body + "\""));
        }
        private Task ShowFiringRangeRules() {
            // When editing is not allowed, a notice is shown whose back action does nothing
            // further.
            if (!CanEditFiringRange) return FiringRangeNotice(Text("今は設定を変更できません。", "Settings cannot be changed right now."), () => Task.CompletedTask);
            Dictionary<string, object> rules = firingRangeRules; bool on = Json.Bool(rules, "mouseAim") == true;
            string state = on ? Text("オン", "On") : Text("オフ", "Off"); long? controller = Json.Long(rules, "controllerSteps");
            // A controller value that is absent is shown as the mode default; the first button
            // opens mouse settings, the second the controller strength input.
            return FiringRangeDialog(Text("エイムアシストの設定です。変更はすぐに適用されます。\n", "Aim assist settings. Changes apply immediately.\n") + Text("キーマウ ", "Keyboard and mouse ") + state + " / " + Strength(Json.Long(rules, "mouseSteps") ?? 0) + "\n" + Text("コントローラー ", "Controller ") + (controller.HasValue ? Strength(controller.Value) : Text("モード標準", "Mode default")), Text("キーマウ設定", "Mouse settings"), Text("コントローラー設定", "Controller settings"), chooseMouse => chooseMouse ? ShowFiringRangeMouse() : EditFiringRangeStrength(false), () => Task.CompletedTask);
        }
        private Task ShowFiringRangeMouse() {
            bool enabled = Json.Bool(firingRangeRules, "mouseAim") == true;
            // Toggling saves the opposite mouseAim value and returns to this dialog.
            return FiringRangeDialog(Text("キーマウのエイムアシスト ", "Mouse aim assist ") + (enabled ? Text("オン", "On") : Text("オフ", "Off")) + "\n" + Text("強度 ", "Strength ") + Strength(Json.Long(firingRangeRules, "mouseSteps") ?? 0), enabled ? Text("オフにする", "Turn off") : Text("オンにする", "Turn on"), Text("強度を変更", "Change strength"), toggle => toggle ? SaveFiringRangeRule(ShowFiringRangeMouse, !enabled, null, null, false) : EditFiringRangeStrength(true), ShowFiringRangeRules);
        }
        private Task EditFiringRangeStrength(bool mouse) {
            Func<Task> back = mouse ? (Func<Task>)ShowFiringRangeMouse : ShowFiringRangeRules;
            long? current = Json.Long(firingRangeRules, mouse ? "mouseSteps" : "controllerSteps");
            string body = (mouse ? Text("キーマウの強度", "Mouse strength") : Text("コントローラーの強度", "Controller strength")) + "\n" + Text("現在 ", "Current ") + (current.HasValue ? Strength(current.Value) : Text("モード標準", "Mode default")) + "\n" + Text("0から10まで、0.25刻みで入力してください。", "Enter 0 to 10 in steps of 0.25.");
            // Only the controller setting accepts blank input; blank mouse input goes to
            // TryAimSteps like any other text.
            if (!mouse) body += "\n" + Text("空欄でモード標準に戻します。0でオフになります。", "Leave blank for the mode default. 0 turns it off.");
            return FiringRangeText(body, value => {
                // Blank controller input saves with no values and the final flag set, the path the
                // prompt describes as returning to the mode default.
                if (!mouse && string.IsNullOrWhiteSpace(value)) return SaveFiringRangeRule(back, null, null, null, true);
                int steps;
                // Rejected input shows the range notice, which then reopens this same input
                // dialog.
                if (!TryAimSteps(value, out steps)) return FiringRangeNotice(Text("0から10まで、0.25刻みで入力してください。", "Enter a value from 0 to 10 in steps of 0.25."), () => EditFiringRangeStrength(mouse));
                return mouse ? SaveFiringRangeRule(back, null, steps, null, false) : SaveFiringRangeRule(back, null, null, steps, false);
            }, back);
        }
    }
}
