/*
 * Bridges the launcher's service state and the running game through files in the game's platform
 * folder. Commands go into a single-slot command file that the game must consume before the next
 * one is written. UI scripts and the party file are written next to it and run by one command, and
 * the bootstrap log is then watched for a confirmation line. Apply takes each state from the
 * service and decides whether to travel (Connect), hold because the instance changed, or refresh
 * the lobby UI. Dialog callbacks, prompted invites and the native-uid map are instance state
 * shared across these steps.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace WellaTia {

	internal sealed partial class NativeLobby {
		/// <summary>
		/// Forwards to NativeGame's list; LobbyInitScript uses it to decide whether the mode popup
		/// layout script is appended.
		/// </summary>
		static string[] ExplorationModeNames => NativeGame.ExplorationModeNames;

		/// <summary>
		/// Null inputs count as empty, and names missing from NativeGame's lists are ignored. Tiles
		/// follow the NativeGame list order, not the caller's order. For example, with enabled =
		/// ["x"] and "x" in ExplorationModeNames, one guarded tile appends " -af_x-0" to modes and
		/// ModePopupLayoutScript is added.
		/// </summary>
		public static string LobbyInitScript( System.Collections.Generic.IEnumerable<string> enabled, bool duelQueue = false, System.Collections.Generic.IEnumerable<string> ranges = null ) {
			// Ordinal comparison, so mode names must match exactly, including case.
			var on = new System.Collections.Generic.HashSet<string>( enabled ?? System.Array.Empty<string>(), System.StringComparer.Ordinal );
			var activeRanges = new System.Collections.Generic.HashSet<string>( ranges ?? System.Array.Empty<string>(), System.StringComparer.Ordinal );
			var tiles = new System.Text.StringBuilder();
			foreach (var mode in NativeGame.RangeModeNames.Where(activeRanges.Contains)) {
				tiles.Append("if ( GetPlaylistVarBool( \"apexflow_" + mode + "\", \"visible\", false ) )\n\tmodes += \" -af_" + mode + "-0\"\n");
			}
			if (duelQueue) tiles.Append( "if ( GetPlaylistVarBool( \"apexflow_duel_thunderdome\", \"visible\", false ) )\n\tmodes += \" -af_duel_thunderdome-0\"\n" );
			foreach (var mode in NativeGame.ExplorationModeNames.Where( on.Contains )) {
				tiles.Append("if ( GetPlaylistVarBool( \"apexflow_" + mode + "\", \"visible\", false ) )\n\tmodes += \" -af_" + mode + "-0\"\n");
			}
			return InitScript.Replace("__EXPLORATION_TILES__", tiles.ToString())
				+ (ExplorationModeNames.Any(on.Contains) ? ModePopupLayoutScript : "");
		}

		/// <summary>
		/// The click handler sorts a cloned friend list with the same sort as the grid so that the
		/// clicked index maps to the right friend. If there are more friends than grid cells, it
		/// sends invite_open instead of inviting. The root-table flag means the legend-recording
		/// thread starts only once, however often this script runs. The thread records the legend
		/// only after it has been ready for more than 3 seconds, and it restarts that timer
		/// whenever the client leaves the lobby or the loadout is not ready.
		/// </summary>
		Task RunFriendsMenuEntry() => RunUiScript(FriendsMenuEntryScript
			.Replace("__LABEL__", ScriptText(Text("フレンドを招待", "Invite friend")))
			.Replace("__HINT__", ScriptText(Text("フレンドを招待", "Invite friend"))) + @"
try
{
	var afFriendGrid = Hud_GetChild( GetMenu( ""SocialMenu"" ), ""FriendGrid"" )
	GridPanel_SetButtonHandler( afFriendGrid, UIE_CLICK, void function( var panel, var button, int index ) : ()
	{
		try
		{
			FriendsData afData = GetFriendsData()
			array<Friend> afList = clone afData.friends
			afList.sort( SortFriendGroupStatus )
			if ( afList.len() > GetFriendGridRowOrColumnCount( true ) * GetFriendGridRowOrColumnCount( false ) )
			{
				ClientCommand( ""apexflow_event invite_open 0"" )
				return
			}
			if ( index < 0 || index >= afList.len() )
				return
			Friend afFriend = afList[index]
			if ( afFriend.inparty || afFriend.status == eFriendStatus.OFFLINE || afFriend.id == """" )
				return
			DoInviteToParty( [ afFriend.id ] )
			try
			{
				HudElem_SetRuiArg( button, ""actionSendTime"", ClientTime(), eRuiArgType.GAMETIME )
				HudElem_SetRuiArg( button, ""actionString"", ""#INVITE_SENT"" )
			}
			catch ( afFriendSentError ) {}
		}
		catch ( afFriendClickError ) {}
	} )
}
catch ( afFriendClickSetupError ) {}
" + @"
try
{
	var afLegendRoot = getroottable()
	if ( !( ""apexflowLegendRecord"" in afLegendRoot ) )
	{
		afLegendRoot.apexflowLegendRecord <- true
		if ( !( ""apexflowLobbyLegend"" in afLegendRoot ) )
			afLegendRoot.apexflowLobbyLegend <- """"
		thread void function() : ()
		{
			float afReadySince = -1.0
			while ( true )
			{
				wait 0.5
				try
				{
					if ( !IsFullyConnected() || !IsLobby() )
					{
						afReadySince = -1.0
						continue
					}
					EHI afMe = LocalClientEHI()
					if ( !LoadoutSlot_IsReady( afMe, Loadout_Character() ) )
					{
						afReadySince = -1.0
						continue
					}
					if ( afReadySince < 0 )
						afReadySince = UITime()
					// Settle first: right after the lobby connection the server still sends its own value.
					if ( UITime() - afReadySince > 3.0 )
						getroottable().apexflowLobbyLegend <- ItemFlavor_GetGUIDString( LoadoutSlot_GetItemFlavor( afMe, Loadout_Character() ) )
				}
				catch ( afLegendRecordError ) {}
			}
		}()
	}
}
catch ( afLegendRecordSetupError ) {}

" + FriendAddEntryScript.Replace("__LABEL__", ScriptText(Text("フレンドを追加", "Add friend"))));

		/// <summary>
		/// Maps a dialog id to its callback. A non-null choice goes to the answer handler, and null
		/// (a dismiss) goes to the optional back handler.
		/// </summary>
		readonly System.Collections.Generic.Dictionary<int, System.Func<bool?, Task>> dialogs = new System.Collections.Generic.Dictionary<int, System.Func<bool?, Task>>();
		/// <summary>
		/// Party ids already prompted, so repeated polls don't reopen the same invite dialog.
		/// </summary>
		readonly System.Collections.Generic.HashSet<string> promptedInvites = new System.Collections.Generic.HashSet<string>();
		/// <summary>
		/// place is where the game is, or where it is travelling to. partyText is the last party
		/// file built by Apply and is written on every UI run.
		/// </summary>
		string place = "lobby", partyText = "";
		/// <summary>
		/// Maps the numeric uid written to the friends cache back to the service account id. It is
		/// rebuilt on every cache push and read by InviteNativeFriend.
		/// </summary>
		readonly System.Collections.Generic.Dictionary<string, string> nativeFriendIds =
			new System.Collections.Generic.Dictionary<string, string>( System.StringComparer.Ordinal );
		/// <summary>
		/// Seeded from the reservation and replaced on every Apply.
		/// </summary>
		string[] explorationModes = System.Array.Empty<string>();
		string[] rangeModes = System.Array.Empty<string>();
		/// <summary>
		/// A pending write that Connect awaits before sending the connect command.
		/// </summary>
		Task duelTabWrite = Task.CompletedTask;
		readonly System.Collections.Generic.HashSet<string> promptedRequests =
			new System.Collections.Generic.HashSet<string>( System.StringComparer.Ordinal );
		readonly System.Collections.Generic.HashSet<string> hintedRequests =
			new System.Collections.Generic.HashSet<string>( System.StringComparer.Ordinal );
		readonly System.Collections.Generic.Dictionary<int, Func<string, Task>> privateTextDialogs = new System.Collections.Generic.Dictionary<int, Func<string, Task>>();
		/// <summary>
		/// The platform folder sits beside the game executable. Missing arrays become empty, a
		/// missing destination means lobby, and a room protocol of 2 or more sets roomProtocol2.
		/// The language comes from the environment given to the game process.
		/// </summary>
		public NativeLobby( System.Diagnostics.Process game, System.Collections.Generic.Dictionary<string, object> reservation, Func<string, System.Collections.Generic.Dictionary<string, object>, Task<System.Collections.Generic.Dictionary<string, object>>> api ) {
			this.game = game; this.api = api;
			platform = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( game.StartInfo.FileName ), "platform" );
			endpoint = Json.Str( reservation, "endpoint" ); session = Json.Str( reservation, "session" );
			place = Json.Str( reservation, "destination" ) ?? "lobby";
			privateModes = System.Linq.Enumerable.ToArray( System.Linq.Enumerable.OfType<string>( Json.Arr( reservation, "privateModes" ) ?? System.Array.Empty<object>() ) );
			roomProtocol2 = ( Json.Long(reservation, "privateRoomProtocol") ?? 0L ) >= 2L;
			explorationModes = System.Linq.Enumerable.ToArray( System.Linq.Enumerable.OfType<string>( Json.Arr( reservation, "explorationModes" ) ?? System.Array.Empty<object>() ) );
			rangeModes = System.Linq.Enumerable.ToArray( System.Linq.Enumerable.OfType<string>( Json.Arr( reservation, "rangeModes" ) ?? System.Array.Empty<object>() ) );
			duelQueueEnabled = Json.Bool( reservation, "duelQueueEnabled" ) ?? false;
			japanese = game.StartInfo.EnvironmentVariables["APEXFLOW_GAME_LANGUAGE"] == "japanese";
		}
		// Valid iff the prefix is a sequence number.
		public static bool ParseEvent( string line, out string kind, out string argument ) {
			kind = argument = null;
			// "17 dialog_yes 4" gives kind dialog_yes and argument "4". "17 invite_open" gives
			// argument "". "dialog_yes 4" is rejected. Tokens after the third are dropped.
			string[] parts = ( line ?? "" ).Trim().Split( new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries );
			if ( parts.Length < 2 || !long.TryParse( parts[0], out _ ) ) return false;
			kind = parts[1];
			argument = parts.Length > 2 ? parts[2] : "";
			return true;
		}
		/// <summary>
		/// Returns "" when there are no members, so an empty party still compares against
		/// lastPartyPushed. Otherwise it writes a me line, an optional playlist line, and one
		/// "member uid 1|0 name" line per member. Control characters are stripped from names so
		/// each member stays on one line, and non-object entries are skipped.
		/// </summary>
		public static string PartyFile( System.Collections.Generic.Dictionary<string, object> state ) {
			object[] members = state != null ? Json.Arr( state, "members" ) : null;
			if ( members == null || members.Length == 0 ) return "";
			var sb = new System.Text.StringBuilder( "me " + Json.Str( state, "me" ) + "\n" );
			string playlist = Json.Str( state, "playlist" );
			if ( !string.IsNullOrEmpty( playlist ) ) sb.Append( "playlist " ).Append( playlist ).Append( '\n' );
			foreach ( var m in members.OfType<System.Collections.Generic.Dictionary<string, object>>() ) {
				string name = new string( ( Json.Str( m, "name" ) ?? "?" ).Where( c => !char.IsControl( c ) ).ToArray() );
				sb.Append( "member " ).Append( Json.Str( m, "uid" ) ).Append( Json.Bool( m, "ready" ) == true ? " 1 " : " 0 " ).Append( name ).Append( '\n' );
			}
			return sb.ToString();
		}

		/// <summary>
		/// Removes control characters, quotes, backslashes, % and backticks, so the result cannot
		/// end or escape a double-quoted script string literal.
		/// </summary>
		public static string ScriptText( string text ) => new string( ( text ?? "" ).Where( c => !char.IsControl( c ) && c != '"' && c != '\\' && c != '%' && c != '`' ).ToArray() );
		/// <summary>
		/// One friend gives getroottable().apexflowFriends &lt;- [{ id = "a", name = "B", online =
		/// true, party = false }]. A null social gives an empty array.
		/// </summary>
		public static string FriendsDataScript( System.Collections.Generic.Dictionary<string,object> social ) {
			var script = new System.Text.StringBuilder( "getroottable().apexflowFriends <- [" ); bool first = true;
			foreach ( var friend in ((social != null ? Json.Arr( social, "friends" ) : null) ?? new object[0]).OfType<System.Collections.Generic.Dictionary<string,object>>() ) {
				if ( !first ) script.Append( ", " ); first = false;
				script.Append( "{ id = \"" ).Append( ScriptText( Json.Str( friend, "id" ) ) ).Append( "\", name = \"" ).Append( ScriptText( Json.Str( friend, "name" ) ) ).Append( "\", online = " ).Append( Json.Bool( friend, "online" ) == true ? "true" : "false" ).Append( ", party = " ).Append( Json.Bool( friend, "party" ) == true ? "true" : "false" ).Append( " }" );
			}
			return script.Append( "]\n" ).ToString();
		}
		/// <summary>
		/// A uid of digits only that parses as a positive ulong is used as is. The all-digit check
		/// and NumberStyles.None reject signs and spaces, and "0" fails the &gt; 0 test. Otherwise
		/// the id is hashed, so the same id always gives the same uid.
		/// </summary>
		public static string FriendNativeUid( System.Collections.Generic.Dictionary<string,object> friend ) {
			string raw = Json.Str( friend, "uid" );
			if ( !string.IsNullOrEmpty( raw ) && raw.All( c => c >= '0' && c <= '9' ) && ulong.TryParse( raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ulong direct ) && direct > 0 ) return raw;
			using ( var sha = System.Security.Cryptography.SHA256.Create() ) {
				// The first 13 hex digits of the SHA-256 give a 52-bit value. Adding 1 keeps the
				// result nonzero and at most 2^52.
				ulong value = System.Convert.ToUInt64( System.BitConverter.ToString( sha.ComputeHash( Utf8.GetBytes( Json.Str( friend, "id" ) ?? "" ) ) ).Replace( "-", "" ).Substring( 0, 13 ), 16 ) + 1UL;
				return value.ToString( System.Globalization.CultureInfo.InvariantCulture );
			}
		}
		/// <summary>
		/// Reads at most the first 200 entries. It skips entries with no id, an empty name after
		/// stripping, a name of 256 or more UTF-8 bytes, or a uid already seen; the first entry
		/// with a uid wins. Each line is "friend uid online party name" with 1/0 flags.
		/// </summary>
		public static string FriendsCacheText( System.Collections.Generic.Dictionary<string,object> state ) {
			var sb = new System.Text.StringBuilder(); var seen = new System.Collections.Generic.HashSet<string>( System.StringComparer.Ordinal );
			foreach ( var entry in ((state != null ? Json.Arr( state, "friends" ) : null) ?? new object[0]).OfType<System.Collections.Generic.Dictionary<string,object>>().Take(200) ) {
				if ( string.IsNullOrEmpty( Json.Str( entry, "id" ) ) ) continue;
				string uid = FriendNativeUid( entry );
				string safe = new string( ( Json.Str( entry, "name" ) ?? "?" ).Where( c => !char.IsControl( c ) ).ToArray() );
				if ( safe.Length == 0 || Utf8.GetByteCount( safe ) >= 256 || !seen.Add( uid ) ) continue;
				sb.Append( "friend " ).Append( uid ).Append( Json.Bool( entry, "online" ) == true ? " 1 " : " 0 " ).Append( Json.Bool( entry, "party" ) == true ? "1 " : "0 " ).Append( safe ).Append( '\n' );
			}
			return sb.ToString();
		}
		async Task PushFriendsCache() {
			// Identical text is not rewritten. lastFriendsPushed is set only after Send returns,
			// so a failed send is retried on the next push.
			string text = FriendsCacheText( social ); if ( text == lastFriendsPushed ) return;
			System.IO.File.WriteAllText( System.IO.Path.Combine( platform, "apexflow_friends.txt" ), text, Utf8 );
			nativeFriendIds.Clear();
			foreach ( var entry in ((social != null ? Json.Arr( social, "friends" ) : null) ?? new object[0]).OfType<System.Collections.Generic.Dictionary<string,object>>().Take(200) )
				if ( !string.IsNullOrEmpty( Json.Str( entry, "id" ) ) && !nativeFriendIds.ContainsKey( FriendNativeUid(entry) ) ) nativeFriendIds[FriendNativeUid(entry)] = Json.Str( entry, "id" );
			await Send( "apexflow_friends_refresh" ); lastFriendsPushed = text;
		}
		async Task InviteNativeFriend( string uid ) {
			// Invites only from the lobby while not travelling, and only for uids this launcher
			// wrote to the cache.
			if ( place != "lobby" || traveling || !nativeFriendIds.TryGetValue( uid, out string account ) ) return;
			social = await api( "/api/launcher/social", null );
			var latest = (Json.Arr(social,"friends")??new object[0]).OfType<System.Collections.Generic.Dictionary<string,object>>().FirstOrDefault(f=>Json.Str(f,"id")==account && Json.Bool(f,"online") == true && Json.Bool(f,"party") != true);
			// The friend went offline, joined a party or disappeared, so the cache is pushed again
			// to update the game's list, and no invite is sent.
			if ( latest == null ) { await PushFriendsCache(); return; }
			await api( "/api/launcher/party/invite", new System.Collections.Generic.Dictionary<string,object>{["id"]=account} );
		}
		/// <summary>
		/// The generated callback reports dialog_yes or dialog_no with this id through
		/// apexflow_event. With dismiss set, a CANCEL result reports dialog_dismiss instead of
		/// dialog_no. The dialog opens one frame later inside its own try.
		/// </summary>
		async Task AskInGame( string message, Func<bool, Task> answer, string title = "PARTY", string yes = "#YES", string no = "#B_BUTTON_CANCEL", bool dismiss = false, Func<Task> back = null ) {
			int id = ++nextDialog; dialogs[id] = choice => choice.HasValue ? answer(choice.Value) : back?.Invoke() ?? Task.CompletedTask;
			// Each line is sanitized on its own, then joined with a literal backslash-n escape,
			// because ScriptText would strip a real newline.
			string multi = string.Join("\\n", message.Split('\n').Select(ScriptText));
			await RunUiScript(@"ConfirmDialogData data
data.headerText = """ + ScriptText(title) + @"""
data.messageText = """ + multi + @"""
data.yesText = [""" + ScriptText(yes) + @""", """ + ScriptText(yes) + @"""]
data.noText = [""" + ScriptText(no) + @""", """ + ScriptText(no) + @"""]
data.resultCallback = void function( int result ) : ()
{
	ClientCommand( ""apexflow_event "" + ( result == eDialogResult.YES ? ""dialog_yes"" : " + (dismiss?@"result == eDialogResult.CANCEL ? ""dialog_dismiss"" : ":"") + @"""dialog_no"" ) + "" " + id + @""" )
}
thread void function() : ( data )
{
	WaitFrame()
	try { OpenConfirmDialogFromData( data ) } catch (afDialogOpenError) {}
}()
");
		}
		/// <summary>
		/// Walks online friends not in a party, one dialog at a time. "No" moves to the next index,
		/// and social is fetched again at each step, so the list can shift. With 3 candidates,
		/// declining all three reaches index 3 and ends silently. Only index 0 with no candidates
		/// shows the no-friends notice.
		/// </summary>
		async Task OfferInvite( int index ) {
			social = await api( "/api/launcher/social", null );
			var online = (Json.Arr(social,"friends")??new object[0]).OfType<System.Collections.Generic.Dictionary<string,object>>()
				.Where(f=>Json.Bool(f,"online")==true && Json.Bool(f,"party")!=true).ToList();
			if ( index >= online.Count ) {
				if ( index == 0 ) await AskInGame("招待できるオンラインのフレンドがいません。フレンドの追加はランチャーでできます。", _ => Task.CompletedTask);
				return;
			}
			var friend = online[index];
			await AskInGame(Json.Str(friend,"name")+" をパーティに招待しますか？", async yes => {
				if (yes) await api("/api/launcher/party/invite", new System.Collections.Generic.Dictionary<string,object>{["id"]=Json.Str(friend,"id")});
				else await OfferInvite(index + 1);
			});
		}
		async Task PollSocial() {
			social = await api("/api/launcher/social", null); await PushFriendsCache();
			var invites = (Json.Arr(social,"invites")??new object[0]).OfType<System.Collections.Generic.Dictionary<string,object>>().ToList();
			// Drops remembered parties whose invite is gone, so a later invite from the same party
			// prompts again.
			promptedInvites.IntersectWith(invites.Select(invite=>Json.Str(invite,"party")).Where(party=>party!=null));
			foreach (var invite in invites) { string party = Json.Str(invite,"party");
				// At most one new invite is prompted per poll, and friend requests are not
				// prompted in that poll. After the answer the party is forgotten, so an invite
				// that is still listed is shown again on the next poll.
				if (party!=null && promptedInvites.Add(party)) { await AskInGame(Json.Str(invite,"from")+" からパーティに招待されました。参加しますか？", async yes => {
					try { await api(yes?"/api/launcher/party/join":"/api/launcher/party/decline", new System.Collections.Generic.Dictionary<string,object>{["party"]=party}); } finally { promptedInvites.Remove(party); } }); return; } }
			await PromptFriendRequests();
		}
		/// <summary>
		/// The game signals that a command was consumed by removing the file. This waits in 100 ms
		/// steps, up to TextLimit tries, and throws if the file is still there.
		/// </summary>
		async Task<string> WaitForInbox() {
			string inbox = System.IO.Path.Combine( platform, "s30_command.txt" );
			for ( int tries = 0; tries < TextLimit && System.IO.File.Exists( inbox ); tries++ )
				await Task.Delay( 100 );
			if ( System.IO.File.Exists( inbox ) ) throw new System.IO.IOException( "The game has not consumed its previous command." );
			return inbox;
		}
		async Task Send( string commands ) {
			string inbox = await WaitForInbox();
			// Writing a temporary file and then moving it means the game never reads a
			// half-written command. The move needs the target to be absent, which WaitForInbox has
			// just checked.
			System.IO.File.WriteAllText( inbox + ".tmp", commands, Utf8 );
			System.IO.File.Move( inbox + ".tmp", inbox );
		}
		async Task SendScriptRun( string commands ) {
			string log = System.IO.Path.Combine( platform, "logs", "s30_bootstrap.log" );
			// Records the log length before sending, so that only output after this command is
			// searched. An unreadable log leaves -1 and skips the wait.
			long offset = -1;
			try { offset = new System.IO.FileInfo(log).Length; } catch ( System.IO.IOException ) {
			} catch ( System.UnauthorizedAccessException ) {
			}
			await Send( commands );
			if(offset<0) return;
			// Waits up to 150 × 100 ms ≈ 15 s for "[script-run]" and returns quietly either way. A
			// log shorter than the offset is read again from the start. The sharing flags let the
			// game keep writing to the log or delete it.
			for (int i = 0; i < 150; i++) {
				await Task.Delay(100);
				try { using (var stream = new System.IO.FileStream(log, System.IO.FileMode.Open,
						System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete)) {
					if(stream.Length<offset) offset=0; if(stream.Length==offset) continue;
					stream.Seek(offset, System.IO.SeekOrigin.Begin); var buffer=new byte[stream.Length-offset];
					int read=stream.Read(buffer,0,buffer.Length);
					if(System.Text.Encoding.UTF8.GetString(buffer,0,read).Contains("[script-run]")) break;
				} } catch ( System.IO.IOException ) {
				} catch ( System.UnauthorizedAccessException ) {
				}
			}
		}
		/// <summary>
		/// Keeps UI runs at least one second apart. The script is wrapped so that a script error
		/// logs native-lobby-ui-error instead of failing silently. The party and custom files are
		/// refreshed in the same command as the script run, so lastPartyPushed advances here too.
		/// </summary>
		async Task RunUiScript( string script ) {
			await WaitForInbox();
			var wait = lastUiRun.AddSeconds( 1 ) - DateTime.UtcNow;
			if ( wait > TimeSpan.Zero ) await Task.Delay( wait );
			string wrapped = "try {\n" + script + "\n} catch (afLauncherUiError) { ClientCommand(\"apexflow_log native-lobby-ui-error\") }\n";
			System.IO.File.WriteAllText( System.IO.Path.Combine( platform, "apexflow_ui_script.txt" ), wrapped, Utf8 );
			System.IO.File.WriteAllText( System.IO.Path.Combine( platform, "apexflow_party.txt" ), partyText, Utf8 );
			await SendScriptRun("apexflow_party_refresh\napexflow_custom_refresh\napexflow_ui_run");
			lastUiRun = DateTime.UtcNow; lastPartyPushed = partyText;
		}
		async Task Connect( string destination, string instance ) {
			// Travel clears duelTab and waits for any pending duel-tab write. An IOException from
			// that write is ignored so that travel still proceeds.
			duelTab = null;
			try {
				await duelTabWrite;
			} catch (System.IO.IOException) {
			}
			System.IO.File.WriteAllText( System.IO.Path.Combine( platform, "apexflow_custom.txt" ), "0", Utf8 );
			// Records the log length before sending, as SendScriptRun does, so that only this
			// connect's sign-on line ends the travel.
			try { arrivalOffset = new System.IO.FileInfo( System.IO.Path.Combine( platform, "logs", "s30_bootstrap.log" ) ).Length; } catch ( System.IO.IOException ) { arrivalOffset = 0; }
			await Send("apexflow_custom_refresh\nconnect "+endpoint+"\n");
			// Computed before place is overwritten, because it depends on the place being left.
			reopenPrivateRoom = destination == "lobby" && place.StartsWith("private_", StringComparison.Ordinal);
			customRoomState = customPendingState = null; customSyncFailures = 0; customRetryAt = default;
			System.IO.File.WriteAllText( System.IO.Path.Combine( platform, "apexflow_custom.txt" ), "0", Utf8 );
			place = destination; gatewayInstance = instance;
			// The travel deadline is 120 s from now.
			traveling = true; reconnect = false; travelDeadline = DateTime.UtcNow.AddSeconds( TravelSeconds );
		}
		async Task Apply( System.Collections.Generic.Dictionary<string, object> state ) {
			// States without a destination are ignored entirely and change no field.
			if (state == null || Json.Str(state,"destination") == null) return;
			partyText = PartyFile( Json.Obj( state, "partyState" ) );
			privateRoom = Json.Obj( state, "privateMatch" );
			if ( state.ContainsKey("privateRoomProtocol") ) roomProtocol2 = (Json.Long(state,"privateRoomProtocol")??0L) >= 2L;
			firingRangeRules = Json.Obj( state, "firingRangeRules" );
			explorationModes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<string>(Json.Arr(state,"explorationModes") ?? System.Array.Empty<object>()));
			rangeModes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<string>(Json.Arr(state,"rangeModes") ?? System.Array.Empty<object>()));
			if ( state.ContainsKey("duelQueueEnabled") ) duelQueueEnabled = Json.Bool( state, "duelQueueEnabled" ) ?? false;
			var duel = Json.Obj( state, "duelQueue" );
			// The queue loadout is kept only while the duel queue reports running.
			queueLoadout = duel != null && Json.Bool( duel, "running" ) == true ? Json.Obj( duel, "loadout" ) : null;
			// The waiting notice appears once per queue stay, only while waiting in the lobby. It
			// resets when the duel queue disappears. Missing counts default to 1 of 2. Choosing
			// the leave button posts cancel.
			if ( duel == null ) duelQueueNoticeShown = false;
			else if ( !duelQueueNoticeShown && Json.Bool( duel, "running" ) != true
					&& Json.Str( state, "destination" ) == "lobby" && place == "lobby" && !traveling ) {
				duelQueueNoticeShown = true;
				int waiting = (int)(Json.Num( duel, "waiting" ) ?? 1), needed = (int)(Json.Num( duel, "needed" ) ?? 2);
				await AskInGame( Text("1v1の対戦相手を待っています（"+waiting+"/"+needed+"人）。\n人数がそろうと自動で始まります。","Waiting for a 1v1 opponent ("+waiting+"/"+needed+").\nThe match starts by itself when enough players wait."),
					async stay => { if (!stay) await Post("cancel"); }, "1v1", "OK", Text("待機をやめる","Leave queue") );
			}
			string destination = Json.Str( state, "destination" );
			bool gatewayReady = Json.Bool( state, "gatewayReady" ) == true;
			string instance = Json.Str( state, "gatewayInstance" );
			if ( destination != place || reconnect ) duelTab = null;
			// Once an instance change has set returnPending, no further travel or UI updates
			// happen here.
			if ( returnPending ) return;
			if ( destination != place && !gatewayReady ) {
				// The gateway deadline starts the first time the destination differs while the
				// gateway is not ready, and it is cleared in every other case.
				if ( gatewayDeadline == default ) gatewayDeadline = DateTime.UtcNow.AddSeconds( 120 );
			} else gatewayDeadline = default;
			if ( gatewayReady && ( destination != place || reconnect ) ) { await Connect( destination, instance ); return; }
			if ( gatewayReady && instance != null ) {
				// Same destination but a different gateway instance means the session moved, so
				// returnPending is set instead of reconnecting.
				if ( gatewayInstance != null && gatewayInstance != instance ) { returnPending = true; return; }
				gatewayInstance = instance;
			}
			// The party script runs only in the lobby, when not travelling, and when the party
			// text changed since the last UI run.
			if ( place == "lobby" && !traveling && partyText != lastPartyPushed ) await RunUiScript( PartyScript );
			if ( place == "lobby" && !traveling ) await SyncCustomRoom( false );
		}
		/// <summary>
		/// Sends the session and the event kind, plus an optional playlist, then applies the
		/// returned state through Apply. That state can start travel or dialogs, including the duel
		/// cancel path.
		/// </summary>
		async Task Post( string kind, string playlist = null ) {
			var body = new System.Collections.Generic.Dictionary<string, object>{{ "session", session },{ "kind", kind }};
			if (playlist != null) body["playlist"] = playlist;
			await Apply(await api("/api/launcher/play/event", body));
		}
	}
}
