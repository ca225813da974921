/*
 * Drives the in-game dialogs for friends and private matches. Each dialog is a chain of callbacks:
 * a button answer opens the next dialog or calls the launcher server, and a server reply is
 * applied before the room view is shown again. Friend search walks the result list one candidate
 * at a time. Incoming requests are tracked in two id sets so that each one is either prompted in
 * the lobby or hinted in a match only once while it stays pending. Free-text input returns from
 * the game as a hex payload keyed by a dialog id. Aim and loadout rule edits are saved only while
 * the host can still change them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace WellaTia;

internal sealed partial class NativeLobby
{
    private Task FriendSearch() =>
        PrivateText(
            Text(
                "フレンドを追加\n相手のユーザー名（一部でも可）を入力してください。",
                "Add a friend\nEnter the user's name or part of it."),
            async query =>
            {
                // Leading and trailing spaces are dropped, so an input of only spaces counts as
                // empty and reopens the same prompt instead of searching.
                query = query.Trim();
                if (query.Length == 0)
                {
                    await FriendSearch();
                    return;
                }
                Dictionary<string, object> found;
                // Only "session_expired" passes through to the caller; every other server error
                // code becomes a friend notice and ends the flow.
                try
                {
                    found = await api.Invoke("/api/launcher/users/search",
                        new Dictionary<string, object> { ["query"] = query });
                }
                catch (LauncherException error) when (error.Code != "session_expired")
                {
                    await FriendNotice(FriendError(error.Code));
                    return;
                }
                // A reply without a "users" list is treated as no matches, and entries that are
                // not objects are skipped.
                var users = (Json.Arr(found, "users") ?? Array.Empty<object>())
                    .OfType<Dictionary<string, object>>().ToList();
                if (users.Count == 0)
                {
                    await FriendNotice(
                        Text("「", "No user matches \"") + query +
                        Text("」に一致するユーザーはいません。", "\"."));
                    return;
                }
                await OfferFriend(users, 0);
            },
            () => Task.CompletedTask,
            FriendTitle);

    /// <summary>
    /// Shows one search candidate per dialog and moves on through recursion with index + 1, so at
    /// most one dialog is open at a time. An index past the end, reached only after every candidate
    /// was passed over, ends with a "no more matches" notice.
    /// </summary>
    private Task OfferFriend(List<Dictionary<string, object>> users, int index)
    {
        if (index >= users.Count)
            return FriendNotice(Text("ほかの候補はありません。", "No more matches."));
        var user = users[index];
        var name = Json.Str(user, "name") ?? "?";
        var status = Json.Str(user, "status");
        // The counter appears only when there is more than one candidate, for example "（2/5）" for
        // index 1 of five users.
        var header = users.Count > 1 ? $"（{index + 1}/{users.Count}）\n" : "";
        // On the last candidate "back" declines the dialog instead of looping forever.
        var last = index + 1 >= users.Count;
        var nextLabel = last ? "#B_BUTTON_CANCEL" : Text("次の候補", "Next");

        // Existing friends and already-sent requests cannot be requested again, so the dialog only
        // offers OK (stop) or moving to the next candidate.
        if (status == "friend")
            return AskInGame(header + name + Text(" はすでにフレンドです。", " is already your friend."),
                ok => ok || last ? Task.CompletedTask : OfferFriend(users, index + 1), FriendTitle, "OK", nextLabel, false, null);
        if (status == "outgoing")
            return AskInGame(header + name + Text(" には申請済みです（承認待ち）。", ": request already sent, waiting for approval."),
                ok => ok || last ? Task.CompletedTask : OfferFriend(users, index + 1), FriendTitle, "OK", nextLabel, false, null);

        // Any status other than friend, outgoing or incoming, including a missing one, is treated
        // as a user who can be sent a new request.
        var prompt = status == "incoming"
            ? name + Text(" から申請が届いています。承認しますか？", " sent you a request. Accept it?")
            : name + Text(" にフレンド申請を送りますか？", ": send a friend request?");
        return AskInGame(header + prompt, async yes =>
        {
            if (!yes)
            {
                // Declining the last candidate ends the flow quietly instead of showing the "no
                // more matches" notice.
                if (!last) await OfferFriend(users, index + 1);
                return;
            }
            Dictionary<string, object> result;
            try
            {
                result = await api.Invoke("/api/launcher/friends/request",
                    new Dictionary<string, object> { ["id"] = Json.Str(user, "id") });
            }
            catch (LauncherException error) when (error.Code != "session_expired")
            {
                await FriendNotice(FriendError(error.Code));
                return;
            }
            // The same request endpoint is used for both buttons, and the server's "accepted" flag
            // decides whether the notice says the users are now friends or that the request was
            // sent.
            await FriendNotice(Json.Bool(result, "accepted") == true
                ? name + Text(" とフレンドになりました。", " is now your friend.")
                : name + Text(" にフレンド申請を送りました。", ": friend request sent."));
        }, FriendTitle, status == "incoming" ? Text("承認", "Accept") : Text("申請する", "Send"), nextLabel, false, null);
    }

    /// <summary>
    /// Reads pending requests from the last cached social reply. A null cache gives an empty list,
    /// and entries without an id are dropped, so the id sets below never receive null.
    /// </summary>
    private List<Dictionary<string, object>> IncomingRequests() =>
        ((social == null ? null : Json.Arr(social, "incoming")) ?? Array.Empty<object>())
        .OfType<Dictionary<string, object>>()
        .Where(r => Json.Str(r, "id") != null).ToList();

    // ---- pending friend-request prompts ------------------------------------
    /// <summary>
    /// Shows a Yes/No prompt when an unseen friend request is waiting; returns true if a
    /// prompt was shown.
    /// </summary>
    private async Task<bool> PromptFriendRequests()
    {
        var requests = IncomingRequests();
        // Ids that are no longer pending are removed from both sets, so if the same request id
        // comes back later it is prompted again.
        promptedRequests.IntersectWith(requests.Select(r => Json.Str(r, "id")));       // answered ones may return later
        hintedRequests.IntersectWith(requests.Select(r => Json.Str(r, "id")));
        foreach (var request in requests)
        {
            var id = Json.Str(request, "id");
            // HashSet.Add returns false for an id already present, which skips requests prompted
            // earlier.
            if (!promptedRequests.Add(id)) continue;       // already prompted
            // Marking the id as hinted as well keeps HintFriendRequests from repeating a request
            // the player already saw in the lobby.
            hintedRequests.Add(id);
            // "Later" only closes the prompt. Because the id stays in promptedRequests, the
            // request is not asked about again while it stays pending.
            Task Accept(bool yes)
            {
                async Task Run()
                {
                    if (!yes) return;
                    try
                    {
                        await api.Invoke("/api/launcher/friends/accept",
                            new Dictionary<string, object> { ["id"] = id });
                    }
                    catch (LauncherException error) when (error.Code != "session_expired")
                    {
                        await FriendNotice(FriendError(error.Code));
                    }
                }
                return Run();
            }
            await AskInGame((Json.Str(request, "name") ?? "?") + Text(
                " からフレンド申請が届きました。承認しますか？",
                " sent you a friend request. Accept it?"), Accept, Text("フレンド申請", "FRIEND REQUEST"), Text("承認", "Accept"), Text("あとで", "Later"), false, null);
            // At most one prompt is shown per call. The remaining unseen requests wait for the
            // next call.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Shows an in-match hint for friend requests that were neither prompted nor hinted
    /// before. The server is asked at most every 15 seconds.
    /// </summary>
    private async Task HintFriendRequests()
    {
        // The time limit is read and moved forward before the server call, so a call that throws
        // still waits the full 15 seconds before the next try.
        if (DateTime.UtcNow < nextMatchSocial) return;
        nextMatchSocial = DateTime.UtcNow.AddSeconds(MatchSocialSeconds);
        social = await api.Invoke("/api/launcher/social", null);
        var requests = IncomingRequests();
        // Only hintedRequests is trimmed here. Entries in promptedRequests are still checked below
        // so that lobby-prompted requests are never hinted.
        hintedRequests.IntersectWith(requests.Select(r => Json.Str(r, "id")));
        var fresh = requests.Where(r =>
            !hintedRequests.Contains(Json.Str(r, "id")) &&
            !promptedRequests.Contains(Json.Str(r, "id"))).ToList();
        if (fresh.Count == 0) return;
        foreach (var request in fresh)
            hintedRequests.Add(Json.Str(request, "id"));
        // One new request names its sender. Several are counted instead, for example three new
        // requests give "3 friend requests arrived …".
        var hint = fresh.Count == 1
            ? ScriptText(Json.Str(fresh[0], "name") ?? "?") + Text(
                " からフレンド申請が届きました（ロビーで承認できます）",
                " sent you a friend request (accept it in the lobby)")
            : fresh.Count + Text(
                " 件のフレンド申請が届きました（ロビーで承認できます）",
                " friend requests arrived (accept them in the lobby)");
        // Doubled braces in the interpolated string become literal braces in the script. The hint
        // call is wrapped in try/catch so a failure inside the game script does not break the
        // running script.
        await RunClientScript(
            $"try {{ AddPlayerHint( 6.0, 0.5, $\"\", \"{ScriptText(hint)}\" ) }} catch ( afHintError ) {{}}\n");
    }

    /// <summary>
    /// Writes a script into the shared file and asks the game to run it on the client.
    /// </summary>
    private async Task RunClientScript(string script)
    {
        // The inbox wait comes first. The one-second spacing is then measured from lastUiRun,
        // which is stamped only after the run command was sent.
        await WaitForInbox();
        // Runs are spaced at least a second apart.
        var meantime = lastUiRun.AddSeconds(1) - DateTime.UtcNow;
        if (meantime > TimeSpan.Zero) await Task.Delay(meantime);
        // Every client script goes through this one file, so a new write replaces the previous
        // script before its run is requested.
        File.WriteAllText(Path.Combine(platform, "apexflow_ui_script.txt"), script, Utf8);
        await SendScriptRun("apexflow_client_run");
        lastUiRun = DateTime.UtcNow;
    }

    /// <summary>
    /// Picks the Japanese or the English copy.
    /// </summary>
    private string Text(string ja, string en) => japanese ? ja : en;

    private string PrivateTitle => Text("プライベートマッチ", "PRIVATE MATCH");

    /// <summary>
    /// Unknown mode ids are shown unchanged, so a new server mode still appears by its raw id.
    /// </summary>
    private string PrivateModeName(string mode) => mode switch
    {
        "btdm_thunderdome" => Text("ビッグTDM・サンダードーム", "Big TDM · Thunderdome"),
        "tdm_thunderdome" => Text("TDM・サンダードーム", "TDM · Thunderdome"),
        "tdm_skulltown" => Text("TDM・スカルタウン", "TDM · Skull Town"),
        "gg_thunderdome" => Text("ガンゲーム・サンダードーム", "Gun Game · Thunderdome"),
        "duel_thunderdome" => Text("1v1・サンダードーム", "1v1 · Thunderdome"),
        "duel_tidal_lock" => Text("1v1・タイダルロック", "1v1 · Tidal Lock"),
        "duel_kiln_yard" => Text("1v1・キルンヤード", "1v1 · Kiln Yard"),
        "duel_frost_relay" => Text("1v1・フロストリレー", "1v1 · Frost Relay"),
        "duel_verdant_hall" => Text("1v1・ヴァーダントホール", "1v1 · Verdant Hall"),
        "tdm_cinder_quarry" => Text("TDM・シンダークォーリー", "TDM · Cinder Quarry"),
        _ => mode,
    };

    /// <summary>
    /// Maps server error codes to messages. Any code not listed, including non-room codes, gets the
    /// generic "could not be completed" text.
    /// </summary>
    private string PrivateError(string code) => code switch
    {
        "private_not_ready" => Text("全員のチームと準備完了を確認してください。", "Assign all players and wait for everyone to be ready."),
        "private_full" => Text("部屋は満員です。", "The room is full."),
        "private_invalid_code" => Text("有効な8文字の部屋コードを入力してください。", "Enter a valid eight-character room code."),
        "private_already_joined" => Text("現在の部屋を退出してから、別の部屋に参加してください。", "Leave your current room before joining another."),
        "private_in_progress" => Text("この部屋は試合中です。", "This room is already in a match."),
        "private_needs_teams" => Json.Str(privateRoom, "mode")?.StartsWith("duel_", StringComparison.Ordinal) == true
            ? Text("観戦者を除き2人以上の参加者が必要です。", "At least two active players are required.")
            : Text("2チーム以上に参加者を割り当ててください。", "Players must be assigned to at least two teams."),
        "private_invalid_member" => Text("そのメンバーは見つかりませんでした。", "That member could not be found."),
        "private_team_full" => Text("選択したチームまたは観戦枠は満員です。", "That team or the observer slots are full."),
        "private_protocol_mismatch" => Text("部屋のバージョンが違います。全員がランチャーを更新し、部屋を作り直してください。", "Update all launchers and create a new room to use the same room version."),
        "private_observers_unavailable" => Text("このマップでは観戦できません。", "This map does not support observers."),
        "private_busy" => Text("このモードの試合サーバーは使用中です。", "This mode's match server is busy."),
        "private_host_only" => Text("この操作はホスト専用です。", "Only the room host can do this."),
        "private_not_in_lobby" => Text("全員がロビーにいることを確認してください。", "All room members must be in the lobby."),
        "private_rules_unavailable" => Text("このモードのサーバーではカスタムルールを適用できません。", "This mode's server cannot apply custom rules."),
        "private_invalid_rule" => Text("設定値を確認してください。レジェンドは1人以上を使用可能にしてください。", "Check the value. At least one legend must stay available."),
        "network_error" => Text("サーバーに接続できません。", "Could not connect to the server."),
        _ => Text("部屋を操作できませんでした。", "The room action could not be completed."),
    };

    private Task PrivateDialog(
        string message,
        string yes,
        string no,
        Func<bool, Task> answer,
        Func<Task>? back = null) =>
        AskInGame(message, answer, PrivateTitle, yes, no, true, back);

    /// <summary>
    /// Duel modes use the duel mouse script; every other private mode uses the private-match one.
    /// </summary>
    internal static string AimScriptForPrivateMode(string? mode) =>
        mode?.StartsWith("duel_", StringComparison.Ordinal) == true
            ? DuelMouseScript
            : PrivateMouseScript;

    private async Task RunPrivateMouseAim()
    {
        var script = AimScriptForPrivateMode(privateRoom == null ? null : Json.Str(privateRoom, "mode"));
        // The guard script runs as a UI script before the duel mouse script is written. The steps
        // after it repeat the client-script spacing so the two runs stay at least a second apart.
        if (script == DuelMouseScript)
            await RunUiScript(FiringRangeMenuGuardScript);
        await WaitForInbox();
        var meantime = lastUiRun.AddSeconds(1) - DateTime.UtcNow;
        if (meantime > TimeSpan.Zero) await Task.Delay(meantime);
        File.WriteAllText(Path.Combine(platform, "apexflow_ui_script.txt"), script, Utf8);
        await SendScriptRun("apexflow_client_run");
        lastUiRun = DateTime.UtcNow;
    }

    /// <summary>
    /// The value is passed through RoomRequest with the room protocol flag before sending. Only
    /// "private_" errors are shown as a room dialog; any other error propagates to the caller.
    /// </summary>
    private async Task PrivateAction(string kind, object? value = null)
    {
        try
        {
            value = RoomRequest(kind, value, roomProtocol2);
            var response = await api.Invoke("/api/launcher/play/event",
                new Dictionary<string, object?> { ["session"] = session, ["kind"] = kind, ["value"] = value });
            await Apply(response);
        }
        catch (LauncherException error) when (error.Code.StartsWith("private_", StringComparison.Ordinal))
        {
            await PrivateDialog(PrivateError(error.Code), "#YES", "#B_BUTTON_CANCEL", _ => Task.CompletedTask);
            return;
        }
        // After a successful action the room view is shown again, except after starting a match.
        if (kind != "private_start") await ShowPrivateRoom();
    }

    private Task ShowPrivateRoom() =>
        SyncCustomRoom(true);

    /// <summary>
    /// Yes always opens team choice. No leads to host settings for the host and to leaving the room
    /// for everyone else.
    /// </summary>
    private Task PrivateOptions(bool host) =>
        PrivateDialog(
            Text("チーム、モード、退出を選べます。", "Choose a team, change the mode or leave the room."),
            Text("チーム選択", "Choose team"),
            host ? Text("ホスト設定", "Host settings") : Text("退出", "Leave"),
            yes => yes
                ? PrivateTeamPicker(0)
                : host ? PrivateHostOptions() : PrivateAction("private_leave"),
            ShowPrivateRoom);

    /// <summary>
    /// Team 0 means unassigned, and the observer number comes from RoomLayout. A server-supplied
    /// name keyed by the team number string comes first; otherwise solo-duel rooms say "Slot n" and
    /// others say "Team n".
    /// </summary>
    private string PrivateTeamName(int team)
    {
        if (team == 0) return Text("未所属", "Unassigned");
        if (team == new RoomLayout(privateRoom).Observer) return Text("観戦", "Observer");
        var teamNames = privateRoom == null ? null : Json.Obj(privateRoom, "teamNames");
        return (teamNames == null ? null : Json.Str(teamNames, team.ToString())) ??
            (new RoomLayout(privateRoom).SoloDuel
                ? Text("枠 " + team, "Slot " + team)
                : (Text("チーム" + team, "Team " + team)));
    }

    private Task PrivateTeamPicker(int index)
    {
        var destinations = new RoomLayout(privateRoom).Destinations();
        // Index keeps growing with each "Next" press and is wrapped here. With destinations [1, 2,
        // 3], pressing Next three times from index 0 reaches index 3, which maps back to team 1.
        var team = destinations[index % destinations.Length];
        return PrivateDialog(
            Text("所属するチームを選んでください。", "Choose which side to join.") + "\n" + PrivateTeamName(team),
            Text("選択", "Select"),
            Text("次へ", "Next"),
            yes => yes ? PrivateAction("private_team", team.ToString()) : PrivateTeamPicker(index + 1),
            ShowPrivateRoom);
    }

    private Task PrivateHostOptions() =>
        PrivateDialog(
            Text("メンバーの移動や試合ルールを編集できます。", "Move members or edit the match rules."),
            Text("メンバー移動", "Move member"),
            Text("詳細ルール", "Match rules"),
            yes => yes ? PrivateMoveMemberPicker(0) : PrivateHostRules(),
            ShowPrivateRoom);

    /// <summary>
    /// The second button leads to a mode-or-leave choice only when there is more than one mode to
    /// pick from. Otherwise it leaves the room directly.
    /// </summary>
    private Task PrivateHostRules() =>
        PrivateDialog(
            Text("試合のルールを編集できます。変更は次の試合から適用されます。", "Edit the match rules here. Changes apply to the next match."),
            Text("詳細ルール", "Match rules"),
            privateModes.Length > 1 ? Text("モード・退出", "Mode or leave") : Text("退出", "Leave"),
            rules => !rules
                ? privateModes.Length > 1
                    ? PrivateDialog(
                        Text("モードを変更するか、部屋を退出します。", "Change the mode or leave the room."),
                        Text("モード変更", "Change mode"),
                        Text("退出", "Leave"),
                        change => change ? PrivateModePicker(0) : PrivateAction("private_leave"))
                    : PrivateAction("private_leave")
                : ShowPrivateRules(),
            () => PrivateHostOptions());

    private Task PrivateMoveMemberPicker(int index)
    {
        var members = ((privateRoom == null ? null : Json.Arr(privateRoom, "members")) ?? Array.Empty<object>())
            .OfType<Dictionary<string, object>>().ToArray();
        // An empty or missing member list returns to the room view instead of opening a picker.
        if (members.Length == 0) return ShowPrivateRoom();
        var member = members[index % members.Length];
        var name = Json.Str(member, "name");
        return PrivateDialog(
            Text("移動するメンバーを選んでください。", "Choose a member to move.") + "\n" + name + Text("（現在: ", " (now: ") + PrivateTeamName((int)(Json.Num(member, "team") ?? 0)) + "）",
            Text("選択", "Select"),
            Text("次のメンバー", "Next member"),
            yes => yes
                ? PrivateMoveTeamPicker(Json.Str(member, "uid"), name, 0)
                : PrivateMoveMemberPicker(index + 1),
            ShowPrivateRoom);
    }

    /// <summary>
    /// The member is identified by uid for the server call, while the name is used only in the
    /// dialog text.
    /// </summary>
    private Task PrivateMoveTeamPicker(string uid, string name, int index)
    {
        var destinations = new RoomLayout(privateRoom).Destinations();
        var team = destinations[index % destinations.Length];
        return PrivateDialog(
            name + Text(" の移動先を選んでください。", " — choose the destination.") + "\n" + PrivateTeamName(team),
            Text("移動", "Move"),
            Text("次へ", "Next"),
            yes => yes
                ? PrivateAction("private_move", new Dictionary<string, object?> { ["uid"] = uid, ["team"] = team })
                : PrivateMoveTeamPicker(uid, name, index + 1),
            ShowPrivateRoom);
    }

    private Task PrivateModePicker(int index)
    {
        var mode = privateModes[index];
        return PrivateDialog(
            PrivateModeName(mode),
            Text("選択", "Select"),
            Text("次のモード", "Next mode"),
            yes => yes ? PrivateAction("private_mode", mode) : PrivateModePicker((index + 1) % privateModes.Length));
    }

    private async Task PrivateText(string message, Func<string, Task> accept, Func<Task> back, string? title = null)
    {
        // Each text dialog gets a new number. Its callback is kept in privateTextDialogs until the
        // game reports a result for that number.
        var id = (++nextDialog).ToString(CultureInfo.InvariantCulture);
        // A null value stands for a dismissed dialog and goes to back. Any string, including an
        // empty one, goes to accept.
        privateTextDialogs[nextDialog] = value => value == null ? back() : accept(value);
        // Each line is escaped on its own and joined with a literal \n escape, so the script
        // string gets line breaks without raw newlines.
        var encodedMessage = string.Join("\\n", message.Split('\n').Select(ScriptText));
        // The script reports a dismissal as "dialog_dismiss ID". Submitted text comes back as
        // "dialog_text ID_" followed by two hex digits per character masked to 255, or the word
        // "empty" or "long". For example, "ab" becomes "6162".
        const string template =
            "ConfirmDialogData data\n" +
            "data.headerText = \"TITLE\"\n" +
            "data.messageText = \"MESSAGE\"\n" +
            "data.contentHeight = 540\n" +
            "var menu = GetMenu( \"TextEntryDialog\" )\n" +
            "var entry = Hud_GetChild( menu, \"TextEntry\" )\n" +
            "int oldY = Hud_GetY( entry )\n" +
            "data.resultCallback = void function( int result ) : ( entry, oldY ) {\n" +
            "\tHud_SetY( entry, oldY )\n" +
            "\tif ( result != eDialogResult.YES )\n" +
            "\t\tClientCommand( \"apexflow_event dialog_dismiss ID\" )\n" +
            "}\n" +
            "thread void function() : ( data, menu, entry, oldY )\n" +
            "{\n" +
            "\tWaitFrame()\n" +
            "\tOpenTextEntryDialogFromData( data, void function( string value ) : () {\n" +
            "\t\tstring payload = \"empty\"\n" +
            "\t\tif ( value.len() > LIMIT )\n" +
            "\t\t\tpayload = \"long\"\n" +
            "\t\telse if ( value.len() > 0 )\n" +
            "\t\t{\n" +
            "\t\t\tpayload = \"\"\n" +
            "\t\t\tfor ( int i = 0; i < value.len(); i++ )\n" +
            "\t\t\t\tpayload += format( \"%02x\", ( expect int( value[i] ) ) & 255 )\n" +
            "\t\t}\n" +
            "\t\tClientCommand( \"apexflow_event dialog_text ID_\" + payload )\n" +
            "\t} )\n" +
            "\tif ( GetActiveMenu() == menu )\n" +
            "\t{\n" +
            "\t\tHud_SetY( entry, oldY + int( 108.0 * float( GetScreenSize().height ) / 1080.0 ) )\n" +
            "\t\tHud_SetFocused( entry )\n" +
            "\t}\n" +
            "}()\n";
        // The ID and LIMIT placeholders are replaced everywhere in the template. TITLE and MESSAGE
        // are replaced only in their quoted form, with escaped text.
        await RunUiScript(template
            .Replace("ID", id)
            .Replace("LIMIT", TextLimit.ToString(CultureInfo.InvariantCulture))
            .Replace("\"TITLE\"", "\"" + ScriptText(title ?? PrivateTitle) + "\"")
            .Replace("\"MESSAGE\"", "\"" + encodedMessage + "\""));
    }

    /// <summary>Decodes the hex dialog payload; rejects over-long input, invalid UTF-8 and control characters.</summary>
    public static bool TryDecodePrivateText(string encoded, out string value)
    {
        value = "";
        // "empty" decodes to an empty string. "long" fails below because it is not valid hex.
        if (encoded == "empty") return true;
        // At most 80 hex digits are accepted, which is 40 bytes, and an odd count cannot form
        // whole bytes.
        if (string.IsNullOrEmpty(encoded) || encoded.Length > 80 ||
            encoded.Length % 2 != 0) return false;
        var bytes = new byte[encoded.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
            if (!byte.TryParse(encoded.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out bytes[i])) return false;
        // StrictUtf8 throws on invalid byte sequences, and that is turned into a rejection instead
        // of replacement characters.
        try { value = StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException)
        { return false; }
        return !value.Any(char.IsControl);
    }

    private async Task CompletePrivateText(string argument, bool dismissed)
    {
        // A dismissal argument is the bare id, so the whole argument is parsed. Text results split
        // at the first '_', for example "12_6162" gives id 12 and payload "6162".
        var separator = dismissed ? argument.Length : argument.IndexOf('_');
        if (separator < 1 || !int.TryParse(argument.Substring(0, separator), out var id) ||
            !privateTextDialogs.TryGetValue(id, out var answer)) return;
        // The callback is removed before it runs, so a repeated event for the same id is ignored.
        privateTextDialogs.Remove(id);
        // A dismissal reaches the dialog's back action through the null check in PrivateText.
        if (dismissed) await answer(null!);
        else if (TryDecodePrivateText(argument.Substring(separator + 1), out var text))
            await answer(text);
        else
            await RuleNotice(Text("入力が長すぎるか、使用できない文字が含まれています。", "The input is too long or contains unsupported characters."),
                () => answer(null!));
    }

    /// <summary>
    /// Both buttons and the back action lead to the same continuation.
    /// </summary>
    private Task RuleNotice(string message, Func<Task> back) =>
        PrivateDialog(message, Text("戻る", "Back"), "#B_BUTTON_CANCEL", _ => back(), back);

    private Dictionary<string, object>? RoomRules => Json.Obj(privateRoom, "rules");
    /// <summary>
    /// Rules can be edited only by the host, outside a running match, in the lobby, while not
    /// traveling, and when the room has a rules object.
    /// </summary>
    private bool CanEditPrivateRules =>
        Json.Bool(privateRoom, "host") == true &&
        Json.Bool(privateRoom, "running") != true &&
        place == "lobby" && !traveling && RoomRules != null;
    private string RuleSaved =>
        Text("保存しました。次の試合から適用されます。", "Saved. Applies to the next match.");

    private Task ShowPrivateRules()
    {
        if (!CanEditPrivateRules)
            return RuleNotice(PrivateError(Json.Bool(privateRoom, "running") == true ? "private_in_progress" : "private_host_only"), ShowPrivateRoom);
        return PrivateDialog(
            Text("変更は次の試合から適用されます。", "Changes apply to the next match."),
            Text("エイムアシスト", "Aim assist"),
            Text("アイテム・レジェンド", "Items and legends"),
            edit => edit ? ShowAimRules() : ShowCatalogRules(),
            ShowPrivateRoom);
    }

    private async Task SavePrivateRule(Dictionary<string, object?> edit, Func<Task> next)
    {
        // The permission is checked again at save time because the room may have changed while the
        // dialog was open.
        if (!CanEditPrivateRules)
        {
            await ShowPrivateRules();
            return;
        }
        var request = new Dictionary<string, object?>
        {
            ["session"] = session,
            ["kind"] = "private_rule",
            ["value"] = edit,
        };
        try
        {
            var response = await api.Invoke("/api/launcher/play/event", request);
            await Apply(response);
        }
        catch (LauncherException error) when (error.Code != "session_expired")
        {
            await RuleNotice(PrivateError(error.Code), next);
            return;
        }
        // Saving and failing both end in a notice whose continuation is next, so the caller's menu
        // is shown again.
        await RuleNotice(RuleSaved, next);
    }

    /// <summary>
    /// Steps are quarter units, so 9 steps show as "2.25" and 8 steps show as "2".
    /// </summary>
    private static string Strength(long steps) => (steps / 4m).ToString("0.##", CultureInfo.InvariantCulture);
    public static bool TryAimSteps(string input, out int steps)
    {
        steps = 0;
        // Accepts full-width digits and decimal point; values from 0 to 10 in quarter steps.
        if (!decimal.TryParse(input.Trim().Normalize(NormalizationForm.FormKC), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) ||
            value < 0 || value > 10)
            return false;
        var scaled = value * 4;
        // Only multiples of 0.25 are accepted. For example, 2.25 × 4 = 9 is accepted, while 2.3 ×
        // 4 = 9.2 is rejected.
        if (scaled != decimal.Truncate(scaled)) return false;
        steps = (int)scaled;
        return true;
    }

    private Task ShowAimRules()
    {
        var rules = RoomRules;
        var mouse = Json.Bool(rules, "mouseAim") == true ? Text("オン", "On") : Text("オフ", "Off");
        // Controller steps are left nullable because a missing value means the mode default. A
        // missing mouse strength is shown as 0 instead.
        var controller = Json.Long(rules, "controllerSteps");
        return PrivateDialog(
            Text("キーマウ ", "Keyboard and mouse ") + mouse + " / " + Strength(Json.Long(rules, "mouseSteps") ?? 0) + "\n" +
            Text("コントローラー ", "Controller ") + (controller == null ? Text("モード標準", "Mode default") : Strength(controller.Value)),
            Text("キーマウ設定", "Mouse settings"),
            Text("コントローラー設定", "Controller settings"),
            chooseMouse => chooseMouse ? ShowMouseRules() : EditAimStrength(false),
            ShowPrivateRules);
    }

    private Task ShowMouseRules()
    {
        var enabled = Json.Bool(RoomRules, "mouseAim") == true;
        return PrivateDialog(
            Text("キーマウのエイムアシスト ", "Mouse aim assist ") + (enabled ? Text("オン", "On") : Text("オフ", "Off")) + "\n" +
            Text("強度 ", "Strength ") + Strength(Json.Long(RoomRules, "mouseSteps") ?? 0),
            enabled ? Text("オフにする", "Turn off") : Text("オンにする", "Turn on"),
            Text("強度を変更", "Change strength"),
            toggle => toggle ? SaveAimRule(ShowMouseRules, !enabled, null, null, false) : EditAimStrength(true),
            ShowAimRules);
    }
}
