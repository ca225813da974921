/*
 * Holds part of NativeLobby: game script text kept in string constants, plus the per-instance
 * state that goes with them. Most scripts install once per script VM by checking and then setting
 * a root-table flag, and start a thread that polls every frame or on a timer; a rerun sees the
 * flag and does nothing. Others, such as the friend click, legend apply, duel board and duel
 * results scripts, start fresh on every run. Scripts report back with ClientCommand using
 * apexflow_event, apexflow_log and apexflow_mouse_* commands. Several read root-table slots they
 * never fill themselves, such as apexflowFriends entries, afTab* and afPick*. Generation counters
 * in the root table make an older copy of a thread stop once a newer one starts.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WellaTia {
    internal sealed partial class NativeLobby {
        /// <summary>
        /// Being const, any test against this flag is settled by the compiler, so changing it only
        /// takes effect after a rebuild.
        /// </summary>
        const bool ExperimentalNativeFeatures = false;
        const bool NativeFriendsEnabled = true;
        /// <summary>
        /// Lobby setup. It builds a space-separated playlist list, with the firing range first when
        /// its playlist var allows, and slice(1) drops the leading space before the list goes into
        /// match_visiblePlaylists. The watcher thread, installed once per VM, strips -ranked-0 from
        /// the shown playlists every frame. It moves a ranked selection to the firing range, or
        /// else the first entry, and reports each new non-empty selection once. A fresh left click
        /// in the party column sends invite_open when it lands below the last member. Example:
        /// cursor y 240 gives row int(90/75) = 1, and with one member 1 &gt;= 1 sends the event.
        /// </summary>
        const string InitScript = @"string modes = """"
if ( GetPlaylistVarBool( ""apexflow_firing_range"", ""visible"", false ) )
	modes += "" -af_firing_range-0""
__EXPLORATION_TILES__
if ( modes.len() > 0 )
	modes = modes.slice( 1 )
SetConVarString( ""match_visiblePlaylists"", modes )
ForceRefreshVisiblePlaylists()
var root = getroottable()
if ( !( ""apexflowLobbyWatcher"" in root ) )
{
	root.apexflowLobbyWatcher <- true
	thread void function() : ()
	{
		string last = """"
		bool wasDown = false
		while ( true )
		{
			WaitFrame()
			try
			{
			if ( IsFullyConnected() && IsLobby() )
			{
			array<string> afShown = LobbyPlaylist_GetPlaylists()
			if ( afShown.contains( ""-ranked-0"" ) )
			{
				array<string> afKept = []
				foreach ( string afName in afShown )
				{
					if ( afName != ""-ranked-0"" )
						afKept.append( afName )
				}
				LobbyPlaylist_SetPlaylists( afKept )
				afShown = afKept
			}
			if ( LobbyPlaylist_GetSelectedPlaylist() == ""-ranked-0"" && afShown.len() > 0 )
				LobbyPlaylist_SetSelectedPlaylist( afShown.contains( ""-af_firing_range-0"" ) ? ""-af_firing_range-0"" : afShown[0] )
			string current = LobbyPlaylist_GetSelectedPlaylist()
			if ( current != last && current != """" )
			{
				last = current
				ClientCommand( ""apexflow_event selected "" + current )
			}
			bool down = InputIsButtonDown( MOUSE_LEFT )
			if ( down && !wasDown && GetActiveMenu() == GetMenu( ""LobbyMenu"" ) )
			{
				vector cursor = GetCursorPosition()
				if ( cursor.x >= 51 && cursor.x <= 156 && cursor.y >= 150 && cursor.y < 375 )
				{
					int row = int( ( cursor.y - 150 ) / 75 )
					if ( row >= GetParty().members.len() )
						ClientCommand( ""apexflow_event invite_open 0"" )
				}
			}
			wasDown = down
			}
			}
			catch ( afLobbyWatcherError ) {}
		}
	}()
}
UICodeCallback_PartyUpdated()
";
        /// <summary>
        /// Resizes the mode selection popup only when 11 or 12 playlists are listed; any other
        /// count keeps the stock layout. The new height is the count times the first grid button's
        /// height. The new top is the old bottom minus that height, so the popup grows upward and
        /// its bottom edge stays put. Example: 11 playlists, 60-pixel buttons, popup at y 400 with
        /// height 600 gives height 660 and top 400 + 600 - 660 = 340. The check repeats every frame
        /// while the dialog is active, so the size is set again if it changes back, and errors are
        /// swallowed so the loop keeps going.
        /// </summary>
        const string ModePopupLayoutScript = @"
var afPopupRoot = getroottable()
if ( !( ""apexflowModePopupWatcher"" in afPopupRoot ) )
{
    afPopupRoot.apexflowModePopupWatcher <- true
    thread void function() : ()
    {
        while ( true )
        {
            WaitFrame()
            try
            {
                if ( IsFullyConnected() && IsLobby() && GetActiveMenu() == GetMenu( ""ModeSelectDialog"" ) )
                {
                    var popup = Hud_GetChild( GetMenu( ""ModeSelectDialog"" ), ""ModeSelectPopup"" )
                    var list = Hud_GetChild( popup, ""ModeList"" )
                    var scroll = Hud_GetChild( list, ""ScrollPanel"" )
                    int count = LobbyPlaylist_GetPlaylists().len()
                    if ( count > 10 && count <= 12 )
                    {
                        int height = count * Hud_GetHeight( Hud_GetChild( scroll, ""GridButton0"" ) )
                        int top = Hud_GetY( popup ) + Hud_GetHeight( popup ) - height
                        Hud_SetY( popup, top )
                        Hud_SetHeight( popup, height )
                        Hud_SetHeight( list, height )
                    }
                }
            }
            catch ( afModePopupError ) {}
        }
    }()
}
";
        /// <summary>
        /// Overrides global friend functions by rawset on the root table, so stock UI that calls
        /// GetFriendsData by name builds its list from root.apexflowFriends. Each entry is read
        /// with expect as bool online, string id, string name and bool party. Online entries become
        /// ONLINE_INGAME and all others OFFLINE, hardware is always pc, and sorting happens only
        /// when groupByStatus is true. The social, user info and privacy functions are replaced
        /// with fixed results: disabled, null, and a record marked invalid. The apexflowFriends
        /// slot is created empty only when it is absent, so a rerun keeps a list already stored.
        /// </summary>
        const string FriendsScript = @"var afRoot = getroottable()
if ( !( ""apexflowFriends"" in afRoot ) )
	afRoot.apexflowFriends <- []
getroottable().rawset( ""GetFriendsData"", FriendsData function( bool groupByStatus = false ) : ()
{
	FriendsData data
	data.isValid = true
	var rt = getroottable()
	if ( ""apexflowFriends"" in rt )
	{
		foreach ( entry in rt.apexflowFriends )
		{
			Friend f
			bool online = expect bool( entry.online )
			f.id = expect string( entry.id )
			f.hardware = ""pc""
			f.name = expect string( entry.name )
			f.presence = """"
			f.ingame = online
			f.inparty = expect bool( entry.party )
			f.away = false
			f.status = online ? eFriendStatus.ONLINE_INGAME : eFriendStatus.OFFLINE
			data.friends.append( f )
		}
	}
	if ( groupByStatus )
		data.friends.sort( SortFriendGroupStatus )
	return data
} )
getroottable().rawset( ""EADP_SocialEnabled"", bool function() : () { return false } )
getroottable().rawset( ""GetUserInfo"", CommunityUserInfo ornull function( string hardware, string id ) : () { return null } )
getroottable().rawset( ""Eadp_GetPrivacyData"", EadpPrivacySetting function() : ()
{
	EadpPrivacySetting privacy
	privacy.isValid = false
	return privacy
} )
";
        /// <summary>
        /// Only asks the stock UI to rerun its party update callback, the same call that ends
        /// InitScript.
        /// </summary>
        const string PartyScript = "UICodeCallback_PartyUpdated()\n";
        const int TravelSeconds = 120;
        const int SocialSeconds = 5;
        /// <summary>
        /// Adds an X-button footer entry to the friends panel, once per VM. The thread checks
        /// apexflowFriendsEntry first, so a watcher started after the entry was added stops on its
        /// next frame. Otherwise it polls each frame until FriendsPanel exists and its footer list
        /// already holds a B entry. Only then does it add the entry, call UpdateFooterOptions and
        /// set the flag. The entry sends invite_open 0, with any error from that command swallowed.
        /// Setup and per-frame errors are caught separately, so a failing frame just retries on the
        /// next one.
        /// </summary>
        const string FriendsMenuEntryScript = @"try
{
var root = getroottable()
if ( !( ""apexflowFriendsEntryWatcher"" in root ) )
{
    root.apexflowFriendsEntryWatcher <- true
    thread void function() : ()
    {
        bool added = false
        while ( !added )
        {
            WaitFrame()
            try
            {
                var rt = getroottable()
                if ( ""apexflowFriendsEntry"" in rt )
                    added = true
                else
                {
                    var panel = GetPanel( ""FriendsPanel"" )
                    bool hasBack = false
                    if ( panel != null )
                        foreach ( option in uiGlobal.panelData[panel].footerData )
                            if ( option.input == BUTTON_B ) hasBack = true
                    // Use a valid input code: the normal launch's footer renderer can
                    // omit a no-key (-1) entry even when the Back footer is present.
                    if ( panel != null && hasBack )
                    {
                        AddPanelFooterOption( panel, LEFT, BUTTON_X, true, ""__LABEL__"", ""__HINT__"", void function( var button ) : () {
                            try { ClientCommand( ""apexflow_event invite_open 0"" ) } catch( afInviteError ) {}
                        } )
                        UpdateFooterOptions()
                        rt.apexflowFriendsEntry <- true
                        added = true
                    }
                }
            }
            catch ( afEntryError ) {}
        }
    }()
}
}
catch ( afSetupError ) {}
";
        /// <summary>
        /// Rebinds clicks on the social menu's friend grid; it has no install flag, so each run
        /// replaces the handler. The handler clones and sorts the friend list with
        /// SortFriendGroupStatus and reads the clicked index as a position in that sorted order.
        /// When there are more friends than grid rows times columns, every click opens the invite
        /// dialog instead: a 4 by 3 grid holds 12, so a 13th friend sends each click to
        /// invite_open. Otherwise it ignores indexes out of range, party members, offline friends
        /// and empty ids, invites that single friend and marks the button with the sent text and
        /// time.
        /// </summary>
        const string FriendClickScript = @"try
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
";
        /// <summary>
        /// While in the lobby, stores the local player's legend GUID string in apexflowLobbyLegend.
        /// It polls every 0.5 s. afReadySince drops back to -1 whenever the client is not in a
        /// connected lobby or the character slot is not ready, so the 3 s wait starts over after
        /// each reconnect. Example: the slot becomes ready at UITime 10.2, so afReadySince is 10.2,
        /// and the first poll after 13.2 starts writing. Later polls keep overwriting the slot with
        /// the current pick. The slot is set to empty only when absent, so a value recorded in an
        /// earlier lobby survives a rerun.
        /// </summary>
        const string LegendCarryScript = @"try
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
";
        /// <summary>
        /// Tries to re-equip the recorded lobby legend once a match loads; there is no install
        /// flag, so each run starts its own thread. It polls every 0.5 s for up to 20 s until it is
        /// connected outside the lobby with the character slot ready. It then waits one more second
        /// and checks the same conditions again, returning quietly if they fail. It also returns
        /// for an empty record, a legend that is already equipped, or one not unlocked for the
        /// slot. Otherwise it requests the loadout change and logs lobby-legend-applied.
        /// </summary>
        const string LegendApplyScript = @"try
{
	thread void function() : ()
	{
		try
		{
			float afDeadline = UITime() + 20.0
			while ( UITime() < afDeadline )
			{
				if ( IsFullyConnected() && !IsLobby() && LoadoutSlot_IsReady( LocalClientEHI(), Loadout_Character() ) )
					break
				wait 0.5
			}
			wait 1.0
			if ( !IsFullyConnected() || IsLobby() || !( ""apexflowLobbyLegend"" in getroottable() ) )
				return
			EHI afMe = LocalClientEHI()
			string afWant = expect string( getroottable().apexflowLobbyLegend )
			if ( afWant == """" || afWant == ItemFlavor_GetGUIDString( LoadoutSlot_GetItemFlavor( afMe, Loadout_Character() ) ) )
				return
			ItemFlavor afFlavor = GetItemFlavorByGUID( ConvertItemFlavorGUIDStringToGUID( afWant ) )
			if ( !IsItemFlavorUnlockedForLoadoutSlot( afMe, Loadout_Character(), afFlavor ) )
				return
			RequestSetItemFlavorLoadoutSlot( afMe, Loadout_Character(), afFlavor )
			ClientCommand( ""apexflow_log lobby-legend-applied"" )
		}
		catch ( afLegendApplyError ) {}
	}()
}
catch ( afLegendApplySetupError ) {}
";

        int nextDialog;
        /// <summary>
        /// Starts null; the object value type lets each key hold nested maps, lists or plain
        /// values.
        /// </summary>
        Dictionary<string, object> social;
        /// <summary>
        /// readonly, so this reference is fixed once construction ends, though the process it
        /// refers to can still exit.
        /// </summary>
        readonly Process game;
        /// <summary>
        /// All three are readonly and can be assigned only during construction.
        /// </summary>
        readonly string platform, endpoint, session;
        /// <summary>
        /// Asynchronous call that takes a string and a string-keyed map and completes with another
        /// map; a caller must await the task to get the result or to observe an exception it
        /// throws.
        /// </summary>
        readonly Func<string, Dictionary<string, object>, System.Threading.Tasks.Task<Dictionary<string, object>>> api;
        /// <summary>
        /// long rather than int, so it can pass 2,147,483,647 without overflowing.
        /// </summary>
        long eventOffset;
        /// <summary>
        /// All three start null, and null never equals a non-null string, so a first comparison
        /// against any real value counts as a change.
        /// </summary>
        string lastPartyPushed, lastFriendsPushed, gatewayInstance;
        bool traveling, reconnect, returnPending, duelQueueEnabled, duelQueueNoticeShown;
        /// <summary>
        /// DateTime fields default to DateTime.MinValue, so a check such as now being past one of
        /// them holds until it is assigned.
        /// </summary>
        DateTime travelDeadline, lastUiRun, gatewayDeadline;
        string customRoomState, customPendingState;
        int customRevision;
        /// <summary>
        /// Also starts at DateTime.MinValue, so it reads as already passed until set; the failure
        /// count beside it starts at 0.
        /// </summary>
        DateTime customRetryAt;
        int customSyncFailures;

        // Host-authored custom match controls.
        const string CustomControlsScript = @"var root = getroottable()
if ( !( ""apexflowCustomControls"" in root ) )
{
    root.apexflowTdmWeaponAvailable <- false
    root.apexflowCustomSelected <- """"
    AddCallback_OnCustomMatchSettingChanged( CUSTOM_MATCH_SETTING_PLAYLIST, void function( string setting, string value ) : ( root ) {
        root.apexflowCustomSelected = value
    } )
    var menu = GetMenu( ""CustomMatchLobbyMenu"" )
    var settings = Hud_GetChild( menu, ""SettingsPanel"" )
    var select = Hud_GetChild( settings, ""SettingsSelectPanel"" )
    var submit = Hud_GetChild( select, ""SubmitButton"" )
    Hud_ClearEventHandlers( submit, UIE_CLICK )
    Hud_AddEventHandler( submit, UIE_CLICK, void function( var button ) : () {
        if ( CustomMatch_IsLocalAdmin() )
            ClientCommand( ""apexflow_event cm_mode "" + expect string(getroottable().apexflowCustomSelected) )
    } )
    var content = Hud_GetChild( Hud_GetChild( select, ""SelectOptions"" ), ""ContentPanel"" )
    var options = Hud_GetChild( content, ""OptionsSelectPanel"" )
    // Keep mode/map selection in the stock settings panel. The existing advanced-rule editor
    // remains accessible through an explicit footer; unsupported service options stay hidden.
    AddPanelEventHandler( settings, eUIEvent.PANEL_SHOW, void function( var panel ) : ( options ) {
        Hud_Hide( options )
    } )
    foreach ( var afFooterPanel in [ Hud_GetChild( menu, ""LobbyPanel"" ), Hud_GetChild( Hud_GetChild( menu, ""LobbyPanel"" ), ""PrivateMatchScoreboardPanel"" ) ] )
    {
    // The external data center selector never resolves on the standalone service. Its
    // loading text occupies the same space as the final left-hand loadout action.
    array<InputDef> afStockFooter = uiGlobal.panelData[afFooterPanel].footerData
    for ( int afIndex = afStockFooter.len() - 1; afIndex >= 0; afIndex-- )
        if ( afStockFooter[afIndex].input == BUTTON_STICK_LEFT )
            afStockFooter.remove( afIndex )
    AddPanelFooterOption( afFooterPanel, RIGHT, BUTTON_X, true,
        GetLanguage() == ""japanese"" ? ""詳細ルール"" : ""Match rules"",
        GetLanguage() == ""japanese"" ? ""詳細ルール"" : ""Match rules"",
        void function( var button ) : () { ClientCommand( ""apexflow_event cm_rules 0"" ) },
        bool function() : () { return CustomMatch_IsLocalAdmin() } )
    AddPanelFooterOption( afFooterPanel, RIGHT, BUTTON_BACK, true,
        ""#CUSTOMMATCH_LEAVE"", ""#CUSTOMMATCH_LEAVE"",
        void function( var button ) : () { CustomMatch_LeaveLobby() } )
    }
    foreach (var panel in [Hud_GetChild(menu,""LobbyPanel""),Hud_GetChild(Hud_GetChild(menu,""LobbyPanel""),""PrivateMatchScoreboardPanel"")])
        AddPanelFooterOption(panel,RIGHT,BUTTON_TRIGGER_LEFT_FULL,true,
            GetLanguage()==""japanese"" ? ""武器選択"" : ""Loadout"",
            GetLanguage()==""japanese"" ? ""武器選択"" : ""Loadout"",
            void function(var button) : () { ClientCommand(""apexflow_event firing_range_settings 0"") },
            bool function() : () { return expect bool(getroottable().apexflowTdmWeaponAvailable) })
    var start = Hud_GetChild( Hud_GetChild( menu, ""LobbyPanel"" ), ""StartButton"" )
    Hud_ClearEventHandlers( start, UIE_CLICK )
    Hud_AddEventHandler( start, UIE_CLICK, void function( var button ) : () {
        if ( CustomMatch_IsLocalAdmin() ) CustomMatch_SetMatchmaking( true )
        else CustomMatch_SetReady( (CustomMatch_GetLocalPlayerData().flags & CUSTOM_MATCH_PLAYER_BIT_IS_READY) == 0 )
    } )
    AddCallback_OnCustomMatchLobbyDataChanged( void function( CustomMatch_LobbyState data ) : ( start ) {
        bool host = CustomMatch_IsLocalAdmin()
        bool ready = (CustomMatch_GetLocalPlayerData().flags & CUSTOM_MATCH_PLAYER_BIT_IS_READY) != 0
        HudElem_SetRuiArg( start, ""buttonText"", host ? (GetLanguage() == ""japanese"" ? ""試合開始"" : ""START MATCH"") : ready ? ""#CANCEL"" : ""#READY"" )
        Hud_SetEnabled( start, data.matchState == 0 )
        RuiSetBool( Hud_GetRui(start), ""isLocked"", data.matchState != 0 )
    } )
    root.apexflowCustomControls <- true
}
";
        bool roomProtocol2;
        const string DuelTabDestination = "private_tdm_thunderdome";
        DuelTabFeed duelTab;
        /// <summary>
        /// Draws a 1v1 score board while Tab is toggled on. Each run takes serial = afTabGeneration
        /// + 1. An older thread sees the mismatch and leaves its loop, and its OnThreadEnd clears
        /// only its own drawing, raising the generation only if its serial is still the current
        /// one. toggle returns true when it handles the press, so the inventory callback returns
        /// false and the inventory stays closed. Presses within 0.15 s count once. The board hides
        /// when afTabRefresh is over 5 s old or lies in the future. Example: 1920x1080 with 2
        /// players gives scale 1, width 990, height 262, left 465, top 409.
        /// </summary>
        const string DuelTabInstall = @"// Scope every board to this connection. The launcher only installs this with a valid duel snapshot.
thread void function() : () {
    var store = getroottable()
    entity localPlayer = GetLocalClientPlayer()
    if (!IsValid(localPlayer) || IsLobby() || !IsFullyConnected()) return
    int serial = 1
    if (""afTabGeneration"" in store) serial += expect int(store.afTabGeneration)
    store.afTabGeneration <- serial
    localPlayer.EndSignal(""OnDestroy"")
    array<var> items
    array<var> planes
    void functionref() clear = void function() : (items,planes) {
        foreach (var item in items) RuiDestroyIfAlive(item)
        items.clear()
        foreach (var plane in planes) RuiTopology_Destroy(plane)
        planes.clear()
    }
    store.afTabOpen <- false
    store.afTabRequest <- -1.0
    bool functionref() toggle = bool function() : (store,serial) {
        if (expect int(store.afTabGeneration) != serial || IsLobby() || !IsFullyConnected()) return false
        if (GetGameState() != eGameState.Playing || IsMenuOpen() || GetCurrentPlaylistVarInt(""apexflow_private_duel"",0) != 1) return false
        float age = Time() - expect float(store.afTabRefresh)
        if (age < 0.0 || age > 5.0) return false
        // Tab and its default inventory binding can arrive in the same frame.
        if (Time() - expect float(store.afTabRequest) > 0.15) {
            store.afTabOpen = !expect bool(store.afTabOpen)
            store.afTabRequest = Time()
        }
        return true
    }
    void functionref(var) onTab = void function(var key) : (toggle) { toggle() }
    AddCallback_PlayerPressedInventory(bool function(entity player) : (toggle) { return !toggle() })
    RegisterButtonPressedCallback(KEY_TAB,onTab)
    OnThreadEnd(void function() : (clear,onTab,store,serial) {
        if (expect int(store.afTabGeneration) == serial) store.afTabGeneration = serial+1
        clear()
        DeregisterButtonPressedCallback(KEY_TAB,onTab)
    })
    try {
        bool jp = GetLanguage() == ""japanese""
        float drawn = -1.0
        int oldWidth = 0
        int oldHeight = 0
        while(IsFullyConnected() && !IsLobby() && IsValid(localPlayer) && expect int(store.afTabGeneration) == serial) {
            WaitFrame()
            float stamp = expect float(store.afTabRefresh)
            if (Time() - stamp > 5.0 || Time() < stamp || GetGameState() != eGameState.Playing || IsMenuOpen()) {
                store.afTabOpen = false
            }
            if (!expect bool(store.afTabOpen)) {
                if(items.len()>0) clear()
                drawn = -1.0
                continue
            }
            UISize screen = GetScreenSize()
            int sw = screen.width
            int sh = screen.height
            if (sw <= 0 || sh <= 0 || (drawn == stamp && sw == oldWidth && sh == oldHeight)) continue
            array names = expect array(store.afTabNames)
            array scores = expect array(store.afTabKills)
            int n = names.len()
            clear()
            if (n < 1 || n > 12 || scores.len()!=n) continue
            drawn = stamp
            oldHeight = sh
            oldWidth = sw
            float scale = sh / 1080.0
            float width = min(990.0,sw * 0.95 / scale)
            float height = 164.0 + 49.0 * n
            float left = (sw - width*scale)*0.5
            float top = (sh - height*scale)*0.5
            void functionref(float,float,float,float,vector,float) rect = void function(float x,float y,float w,float h,vector color,float alpha) : (left,top,scale,items,planes) {
                var plane = RuiTopology_CreatePlane(<left+x*scale,top+y*scale,0>, <w*scale,0,0>, <0,h*scale,0>,false)
                planes.append(plane)
                var bg = RuiCreate($""ui/basic_image.rpak"",plane,RUI_DRAW_HUD,700)
                items.append(bg)
                RuiSetFloat3(bg,""basicImageColor"",color)
                RuiSetFloat(bg,""basicImageAlpha"",alpha)
            }
            void functionref(float,float,string,float,vector) label = void function(float x,float y,string value,float size,vector color) : (left,top,scale,items,sw,sh) {
                var t = RuiCreate($""ui/cockpit_console_text_top_left.rpak"",clGlobal.topoFullScreen,RUI_DRAW_HUD,705)
                items.append(t)
                RuiSetString(t,""msgText"",value)
                RuiSetInt(t,""maxLines"",1)
                RuiSetFloat2(t,""msgPos"",<(left+x*scale)/sw,(top+y*scale)/sh,0>)
                RuiSetFloat(t,""msgFontSize"",size)
                RuiSetFloat3(t,""msgColor"",color)
                RuiSetFloat(t,""msgAlpha"",1.0)
            }
            vector ice = <0.24,0.87,1.0>
            vector white = <0.94,0.96,1.0>
            vector grey = <0.56,0.68,0.79>
            vector gold = <1.0,0.70,0.22>
            rect(0,0,width,height,<0.005,0.009,0.017>,0.965)
            rect(0,0,width,5,ice,1.0)
            rect(0,87,width,44,<0.028,0.048,0.071>,1.0)
            label(33,22,""1V1"",38,ice)
            label(142,25,jp ? ""マッチ成績"" : ""MATCH SCORES"",34,white)
            label(width-202,34,string(n)+(jp ? "" 人"" : "" PLAYERS""),22,grey)
            label(33,97,""#"",23,grey)
            label(125,97,jp ? ""プレイヤー"" : ""PLAYER"",23,grey)
            label(width-145,97,jp ? ""キル"" : ""KILLS"",23,grey)
            string mine = localPlayer.GetPlayerName()
            for (int i=0;i<n;i++) {
                float y = 138.0+49.0*i
                string name = expect string(names[i])
                int kills = expect int(scores[i])
                bool me = mine == name
                if(me) {
                    rect(0,y,width,47,<0.011,0.085,0.125>,1.0)
                    rect(0,y,6,47,ice,1.0)
                } else if(i%2==1) {
                    rect(0,y,width,47,<0.013,0.021,0.032>,0.92)
                }
                vector ink = me ? ice : white
                label(33,y+12,(i<9 ? ""0"" : """")+(i+1),26,i==0 ? gold : grey)
                label(125,y+11,name,name.len()>43 ? 21.0 : 26.0,ink)
                label(width-114,y+9,string(kills),30,i==0 ? gold : ink)
            }
        }
    } catch(e) { ClientCommand(""apexflow_log duel-tab-error"") }
}()
";
        Dictionary<string, object> firingRangeRules;
        /// <summary>
        /// Firing range template whose tracker matches DuelMouseScript, except that NPCs are
        /// candidates too and it runs only on either range playlist. Each run raises afRangeAimGen
        /// and resets the mouse bridge. It resends the controller step every 0.08 s and the pad
        /// step every 3 s until the generation or the playlist changes. Following applies only when
        /// the target is the same as on the last tick. The bearing change, wrapped to ±180, becomes
        /// counts through unit = sensitivity x 0.022 x inputScale, is clamped to ±32, and its
        /// fraction carries over. Example: sensitivity 2 gives unit 0.044; yaw -0.2 with followGain
        /// 0.53 gives x 2.41, dx 2, carry 0.41.
        /// </summary>
        const string RangeAimTemplate = @"// Account settings for this connection only. Applies to both firing ranges.
try
{
    var state = getroottable()
    int generation = ( ""afRangeAimGen"" in state ) ? ( expect int( state.afRangeAimGen ) + 1 ) : 1
    state.afRangeAimGen <- generation
    ClientCommand( ""apexflow_mouse_activity 0"" )
    ClientCommand( ""apexflow_mouse_follow 0 0 30"" )
    ClientCommand( ""apexflow_mouse_scale 1000"" )
    string mode = GetCurrentPlaylistName()
    bool range = mode == ""survival_firingrange"" || mode == ""survival_firingrange_classic""
    int steps = __PAD__
    if ( range )
    {
        // The relay only changes eligibility on this view. The local
        // coefficient expires on travel or when the range stops refreshing.
        ClientCommand( ""apexflow_fr_pad "" + steps )
        ClientCommand( ""apexflow_fr_controller "" + steps )
        thread void function() : ( generation, mode, steps )
        {
            float refresh = Time() + 3.0
            while ( IsFullyConnected() && GetCurrentPlaylistName() == mode )
            {
                wait 0.08
                var root = getroottable()
                if ( !( ""afRangeAimGen"" in root ) || expect int( root.afRangeAimGen ) != generation ||
                     !IsFullyConnected() || GetCurrentPlaylistName() != mode )
                    return
                if ( steps >= 0 )
                    ClientCommand( ""apexflow_fr_controller "" + steps )
                if ( Time() >= refresh )
                {
                    ClientCommand( ""apexflow_fr_pad "" + steps )
                    refresh = Time() + 3.0
                }
            }
        }()
    }
    float gain = __MOUSE__
    bool padOff = steps == 0
    if ( range && gain > 0.0 && gain <= 1.0 )
    {
        thread void function() : ( generation, gain, padOff, mode )
        {
            entity previous = null
            vector lastBearing = <0,0,0>
            float lastTime = Time()
            float carryX = 0.0
            float carryY = 0.0
            float friction = 0.0
            bool armed = false
            // Match the pad's response over the same displacement, including
            // the mouse bridge's short delivery interval. Preserve both endpoints.
            float followGain = gain + 0.12 * gain * (1.0 - gain)
            try
            {
                while ( IsFullyConnected() && !IsLobby() && GetCurrentPlaylistName() == mode )
                {
                    wait 0.016
                    var rt = getroottable()
                    if ( !( ""afRangeAimGen"" in rt ) || expect int( rt.afRangeAimGen ) != generation )
                        return
                    float now = Time()
                    float dt = now - lastTime
                    lastTime = now
                    entity player = GetLocalViewPlayer()
                    entity best = null
                    vector bearing = <0,0,0>
                    float miss = 9999.0
                    float forwardDist = 0.0
                    if ( GetCurrentPlaylistName() == mode && !IsControllerModeActive() && dt > 0.0 && dt <= 0.12 &&
                         IsValid(player) && player == GetLocalClientPlayer() && IsAlive(player) && !IsWatchingReplay() )
                    {
                        vector eye = player.EyePosition()
                        vector view = player.GetViewVector()
                        entity selected = GetAimAssistCurrentTarget()
                        entity held = player.GetActiveWeapon( eActiveInventorySlot.mainHand )
                        bool allowed = IsValid(held) && !held.GetWeaponSettingBool( player.GetZoomFrac() > 0.5 ? eWeaponVar.aimassist_disable_ads : eWeaponVar.aimassist_disable_hipfire )
                        array<entity> targets = GetNPCArray()
                        targets.extend( GetPlayerArray() )
                        foreach ( entity enemy in targets )
                        {
                            if ( !allowed || (!padOff && enemy != selected) )
                                continue
                            if ( !IsValid(enemy) || enemy == player || !IsAlive(enemy) || !player.DoesShareRealms(enemy) ||
                                 ( enemy.IsPlayer() && IsFriendlyTeam( player.GetTeam(), enemy.GetTeam() ) ) )
                                continue
                            vector offset = enemy.GetWorldSpaceCenter() - eye
                            float forward = DotProduct( view, offset )
                            if ( forward <= 1.0 || forward > 2400.0 )
                                continue
                            // Distance to a standing or crouched player's axis, not an attraction to a point.
                            float height = clamp( (view.z * forward - offset.z) / max( 0.01, 1.0 - view.z * view.z ), -24.0, 24.0 )
                            vector aim = offset + <0,0,1> * height
                            float distanceOff = Length( aim - view * DotProduct(view,aim) )
                            if ( distanceOff >= miss || distanceOff > 64.0 || distanceOff > forward * 0.36 )
                                continue
                            TraceResults sight = TraceLine( eye, eye + aim, [player], TRACE_MASK_SHOT, TRACE_COLLISION_GROUP_NONE )
                            if ( sight.hitEnt != enemy && sight.fraction < 0.999 )
                                continue
                            best = enemy
                            bearing = VectorToAngles( offset )
                            miss = distanceOff
                            forwardDist = forward
                        }
                    }
                    if ( !IsValid(best) )
                    {
                        if ( armed )
                        {
                            ClientCommand( ""apexflow_mouse_activity 0"" )
                            ClientCommand( ""apexflow_mouse_follow 0 0 30"" )
                            ClientCommand( ""apexflow_mouse_scale 1000"" )
                        }
                        previous = null
                        armed = false
                        friction = 0.0
                        carryX = 0.0
                        carryY = 0.0
                        continue
                    }
                    if ( best != previous )
                    {
                        friction = 0.0
                        carryX = 0.0
                        carryY = 0.0
                    }
                    // The pad's slowdown is independent of magnet gain at positive strengths.
                    float zoom = player.GetZoomFrac()
                    float enter = min( 30.0, forwardDist * 0.16 )
                    float exitDist = min( 54.0 - zoom * 17.0, forwardDist * 0.27 )
                    bool inside = miss <= enter || ( friction > 0.02 && miss <= exitDist )
                    float desired = inside ? 1.0 : 0.0
                    friction += (desired - friction) * min(1.0,dt / (0.045 + 0.5 * dt))
                    int ratio = 1000 - int(350.0 * friction + 0.5)
                    int dx = 0
                    int dy = 0
                    bool moving = fabs( player.GetInputAxisForward() ) > 0.05 || fabs( player.GetInputAxisRight() ) > 0.05
                    if ( best == previous )
                    {
                        // Follow relative movement only. Never steer a stationary view to the center.
                        float yaw = bearing.y - lastBearing.y
                        float pitch = bearing.x - lastBearing.x
                        while ( yaw > 180.0 ) yaw -= 360.0
                        while ( yaw < -180.0 ) yaw += 360.0
                        while ( pitch > 180.0 ) pitch -= 360.0
                        while ( pitch < -180.0 ) pitch += 360.0
                        float sensitivity = GetConVarFloat( ""mouse_sensitivity"" )
                        float inputScale = 1.0
                        if ( zoom > 0.0 )
                        {
                            float fov = player.GetFOV()
                            float baseFov = float( player.GetDefaultFOV() )
                            if ( fov > 1.0 && fov < 179.0 && baseFov > 1.0 && baseFov < 179.0 )
                                inputScale = tan( fov * 0.00872664626 ) / tan( baseFov * 0.00872664626 )
                            float adsScalar = GetConVarFloat( ""mouse_zoomed_sensitivity_scalar_0"" )
                            entity weapon = player.GetActiveWeapon( 0 )
                            if ( GetConVarInt( ""mouse_use_per_scope_sensitivity_scalars"" ) != 0 && IsValid( weapon ) )
                            {
                                int index = int( clamp( weapon.GetWeaponSettingInt( eWeaponVar.zoomed_convar_sensitivity_index ), 0, 7 ) )
                                int toggleIndex = int( clamp( weapon.GetWeaponSettingInt( eWeaponVar.zoomed_convar_toggle_sensitivity_index ), 0, 7 ) )
                                float scalarA = GetConVarFloat( ""mouse_zoomed_sensitivity_scalar_"" + index )
                                float scalarB = GetConVarFloat( ""mouse_zoomed_sensitivity_scalar_"" + toggleIndex )
                                float weaponFov = weapon.GetWeaponSettingFloat( eWeaponVar.zoom_fov )
                                float toggleFov = weapon.GetWeaponSettingFloat( eWeaponVar.zoom_toggle_fov )
                                float toggle = ( fabs( toggleFov - weaponFov ) > 0.001 ) ? clamp( ( weapon.GetWeaponZoomFOV() - weaponFov ) / ( toggleFov - weaponFov ), 0.0, 1.0 ) : 0.0
                                float scopedScalar = scalarA + ( scalarB - scalarA ) * toggle
                                float start = weapon.GetWeaponSettingFloat( eWeaponVar.ads_fov_zoomfrac_start )
                                float end = weapon.GetWeaponSettingFloat( eWeaponVar.ads_fov_zoomfrac_end )
                                float blend = ( fabs( end - start ) > 0.001 ) ? clamp( ( zoom - start ) / ( end - start ), 0.0, 1.0 ) : ( zoom >= end ? 1.0 : 0.0 )
                                blend = blend * blend * ( 3.0 - 2.0 * blend )
                                adsScalar += ( scopedScalar - adsScalar ) * blend
                            }
                            inputScale *= adsScalar
                        }
                        if ( sensitivity > 0.01 && inputScale > 0.001 &&
                             fabs(yaw) <= 120.0 * dt && fabs(pitch) <= 90.0 * dt )
                        {
                            float unit = sensitivity * 0.022 * inputScale
                            float x = clamp(-yaw * followGain / unit,-32.0,32.0) + carryX
                            float y = clamp(pitch * followGain / unit,-32.0,32.0) + carryY
                            dx = int(x)
                            dy = int(y)
                            carryX = x - float(dx)
                            carryY = y - float(dy)
                        }
                        else { carryX = 0.0; carryY = 0.0 }
                    }
                    armed = true
                    previous = best
                    lastBearing = bearing
                    ClientCommand( ""apexflow_mouse_activity "" + (moving ? 1 : 0) )
                    ClientCommand( ""apexflow_mouse_scale "" + ratio )
                    ClientCommand( ""apexflow_mouse_follow "" + dx + "" "" + dy + "" 10"" )
                }
            }
            catch (err) { ClientCommand( ""apexflow_log range-aim-error"" ) }
            var endRoot = getroottable()
            if ( ""afRangeAimGen"" in endRoot && expect int( endRoot.afRangeAimGen ) == generation )
            {
                ClientCommand( ""apexflow_mouse_activity 0"" )
                ClientCommand( ""apexflow_mouse_follow 0 0 30"" )
                ClientCommand( ""apexflow_mouse_scale 1000"" )
            }
        }()
    }
}
catch (setupErr) { ClientCommand( ""apexflow_log range-aim-setup-error"" ) }
";
        /// <summary>
        /// Shows kill progress toward 30 and the winner in a private duel. Every 0.25 s, until the
        /// state passes WinnerDetermined and once play has started, it shows a hint with the local
        /// kill count each time that count changes while it is below 30. The winner is the
        /// killLeader net entity if that player has 30 kills; otherwise it is the first player
        /// found with 30 or more. Once a winner exists, the script sets the victory name, announces
        /// it, logs duel-winner-shown and ends. EndSignal ends the thread if the local player
        /// entity is destroyed, and errors are logged as duel-display-error.
        /// </summary>
        const string RoomDuelResults = @"// Only installed for a private 1v1 room. The queue has no privateMatch.
thread void function() : () {
    try {
        entity me = GetLocalClientPlayer()
        if ( !IsValid(me) ) return
        me.EndSignal(""OnDestroy"")
        bool jp = GetLanguage()==""japanese""
        int shown = -1
        while ( IsFullyConnected() && !IsLobby() && GetGameState() <= eGameState.WinnerDetermined ) {
            if ( GetGameState() >= eGameState.Playing ) {
                int count = me.GetPlayerNetInt(""kills"")
                if ( count != shown && count < 30 ) {
                    shown = count
                    AddPlayerHint( 3.0, 0.5, $"""", (jp?""個人キル  "":""KILLS  "") + count + "" / 30"" )
                }
                entity champ = GetGlobalNetEnt(""killLeader"")
                if ( !IsValid(champ) || champ.GetPlayerNetInt(""kills"") < 30 ) {
                    champ = null
                    foreach ( entity p in GetPlayerArray() ) {
                        if ( IsValid(p) && p.GetPlayerNetInt(""kills"") >= 30 ) {
                            champ = p
                            break
                        }
                    }
                }
                if ( IsValid(champ) ) {
                    string winner = champ.GetPlayerName()
                    SetVictoryScreenTeamName( winner )
                    AnnouncementMessage( me, jp?""勝者  /  30キル達成"":""WINNER  /  30 KILLS"", winner, <1.0,0.8,0.25> )
                    ClientCommand(""apexflow_log duel-winner-shown"")
                    return
                }
            }
            wait 0.25
        }
    } catch (err) { ClientCommand(""apexflow_log duel-display-error"") }
}()
";
        /// <summary>
        /// Adds a Y-button Aim Assist footer to the firing range general settings panel, and to its
        /// parent panel when that exists, once per VM. Both entries send firing_range_settings 0.
        /// The thread polls each frame only until the general panel exists. An error also sets
        /// done, so a failing add ends the loop instead of repeating every frame. Unlike the
        /// friends entries, it neither waits for a Back footer nor calls UpdateFooterOptions.
        /// </summary>
        const string FiringRangeSettingsEntryScript = @"try
{
var afRoot = getroottable()
if ( !( ""apexflowFREntry"" in afRoot ) )
{
	afRoot.apexflowFREntry <- true
	thread void function() : ()
	{
		bool done = false
		while ( !done )
		{
			WaitFrame()
			try
			{
			var frGeneral = GetPanel( ""FiringRangeSettingsGeneralPanel"" )
			if ( frGeneral != null )
			{
				AddPanelFooterOption( frGeneral, RIGHT, BUTTON_Y, true, ""Aim Assist"", ""Aim assist settings"", void function( var p ) : () {
					ClientCommand( ""apexflow_event firing_range_settings 0"" )
				} )
				var frParent = GetPanel( ""FiringRangeSettingsPanel"" )
				if ( frParent != null )
					AddPanelFooterOption( frParent, RIGHT, BUTTON_Y, true, ""Aim Assist"", ""Aim assist settings"", void function( var p ) : () {
						ClientCommand( ""apexflow_event firing_range_settings 0"" )
					} )
				done = true
			}
			}
			catch ( afEntryError ) { done = true }
		}
	}()
}
}
catch ( afEntrySetupError ) {}
";
        // Game menus take ownership of the cursor; hand it back whenever one
        // closes
        const string FiringRangeMenuGuardScript = @"try
{
var afGuardRoot = getroottable()
if ( !( ""apexflowFRMenuGuard"" in afGuardRoot ) )
{
    afGuardRoot.apexflowFRMenuGuard <- true
    thread void function() : ()
    {
        while ( true )
        {
            WaitFrame()
            try
            {
                bool blocked = !IsFullyConnected() || GetActiveMenu() != null
                ClientCommand( ""apexflow_mouse_menu "" + ( blocked ? 1 : 0 ) )
            }
            catch ( afMenuGuardError )
            {
                try { ClientCommand( ""apexflow_mouse_menu 1"" ) } catch ( afMenuCommandError ) {}
            }
        }
    }()
}
}
catch ( afMenuSetupError ) {}
";
        /// <summary>
        /// Same wait as FriendsMenuEntryScript, but for a full left trigger entry on the left side.
        /// Once FriendsPanel exists and its footer holds a B entry, the script adds an entry that
        /// sends invite_open friend_add, refreshes the footers and stops. Unlike the invite entry,
        /// no separate root-table flag records that the entry was added; only
        /// apexflowFriendAddWatcher keeps a second watcher from starting in the same VM.
        /// </summary>
        const string FriendAddEntryScript = @"try
{
var afAddRoot = getroottable()
if ( !( ""apexflowFriendAddWatcher"" in afAddRoot ) )
{
    afAddRoot.apexflowFriendAddWatcher <- true
    thread void function() : ()
    {
        bool afAdded = false
        while ( !afAdded )
        {
            WaitFrame()
            try
            {
                var afPanel = GetPanel( ""FriendsPanel"" )
                bool afHasBack = false
                if ( afPanel != null )
                    foreach ( option in uiGlobal.panelData[afPanel].footerData )
                        if ( option.input == BUTTON_B ) afHasBack = true
                if ( afPanel != null && afHasBack )
                {
                    AddPanelFooterOption( afPanel, LEFT, BUTTON_TRIGGER_LEFT_FULL, true, ""__LABEL__"", ""__LABEL__"", void function( var button ) : () {
                        try { ClientCommand( ""apexflow_event invite_open friend_add"" ) } catch( afAddError ) {}
                    } )
                    UpdateFooterOptions()
                    afAdded = true
                }
            }
            catch ( afAddEntryError ) {}
        }
    }()
}
}
catch ( afAddSetupError ) {}
";
        /// <summary>
        /// Defaults to DateTime.MinValue, so any check for now being past it holds until it is
        /// assigned.
        /// </summary>
        DateTime nextMatchSocial;
        const int MatchSocialSeconds = 15;
        /// <summary>
        /// Reworks the private tab of the game mode dialog, once per VM through
        /// apexflowPrivatePanel. It turns off public custom matches and re-enables the private tab
        /// on each think while the dialog is active. It also replaces the create and join click
        /// handlers. Join accepts exactly eight characters from the listed alphabet, which lacks 0
        /// and 1, so ab3dEF9z passes and ABCD1234 joins as invalid; the text box is cleared either
        /// way. On each panel show, a thread waits one frame, then hides the combined legacy box,
        /// shows the separate boxes and unlocks both buttons. The variable root is read without
        /// being declared here, so it must already be in scope.
        /// </summary>
        const string PrivatePanelScript = @"
if ( !( ""apexflowPrivatePanel"" in root ) )
{
	root.apexflowPrivatePanel <- true
	SetConVarBool( ""customMatch_public_enabled"", false )
	var menu = GetMenu( ""GamemodeSelectDialog"" )
	var panel = GetPanel( ""GamemodeSelectDialogPrivatePanel"" )
	AddMenuThinkFunc( menu, void function( var activeMenu ) : ( menu ) {
		if ( GetActiveMenu() != menu )
			return
		TabData tabs = GetTabDataForPanel( menu )
		int index = Tab_GetTabIndexByBodyName( tabs, ""GamemodeSelectDialogPrivatePanel"" )
		if ( index >= 0 && !tabs.tabDefs[index].enabled )
		{
			SetTabDefEnabled( tabs.tabDefs[index], true )
			UpdateMenuTabs()
		}
	} )
	var create = Hud_GetChild( panel, ""CreateMatch"" )
	var join = Hud_GetChild( panel, ""JoinMatch"" )
	var legacy = Hud_GetChild( panel, ""CreateOrJoinMatch"" )
	var createButton = Hud_GetChild( create, ""ConnectButton"" )
	var joinButton = Hud_GetChild( join, ""ConnectButton"" )
	var codeInput = Hud_GetChild( join, ""TextEntryCode"" )
	Hud_ClearEventHandlers( createButton, UIE_CLICK )
	Hud_ClearEventHandlers( joinButton, UIE_CLICK )
	Hud_ClearEventHandlers( Hud_GetChild( legacy, ""ConnectButton"" ), UIE_CLICK )
	Hud_AddEventHandler( createButton, UIE_CLICK, void function( var button ) : () {
		CustomMatch_CreateLobby()
	} )
	Hud_AddEventHandler( joinButton, UIE_CLICK, void function( var button ) : ( codeInput ) {
		string code = Hud_GetUTF8Text( codeInput )
		bool valid = code.len() == 8
		for ( int i = 0; valid && i < code.len(); i++ )
		{
			valid = ""ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz23456789"".find( code.slice( i, i + 1 ) ) >= 0
		}
		Hud_SetUTF8Text( codeInput, """" )
		CustomMatch_JoinLobby( valid ? code : ""invalid"" )
	} )
	AddPanelEventHandler( panel, eUIEvent.PANEL_SHOW, void function( var activePanel ) : ( create, join, legacy, createButton, joinButton, codeInput ) {
		thread void function() : ( create, join, legacy, createButton, joinButton, codeInput )
		{
			WaitFrame()
			Hud_SetUTF8Text( Hud_GetChild( legacy, ""TextEntryCode"" ), """" )
			Hud_Hide( legacy )
			Hud_Show( create )
			Hud_Show( join )
			Hud_Hide( Hud_GetChild( create, ""TextEntryCode"" ) )
			Hud_Hide( Hud_GetChild( create, ""TextEntryBackground"" ) )
			Hud_SetTextHidden( codeInput, false )
			bool japaneseUI = GetLanguage() == ""japanese""
			HudElem_SetRuiArg( Hud_GetChild( create, ""ConnectBoxFrame"" ), ""subtitleText"", japaneseUI ? ""部屋コードを共有して参加者を集めます。"" : ""Share the room code with the players you want to invite."" )
			HudElem_SetRuiArg( Hud_GetChild( join, ""ConnectBoxFrame"" ), ""subtitleText"", japaneseUI ? ""ホストから受け取った8文字のコードを入力します。"" : ""Enter the host's eight-character room code."" )
			Hud_ClearToolTipData( createButton )
			Hud_ClearToolTipData( joinButton )
			RuiSetBool( Hud_GetRui( createButton ), ""isLocked"", false )
			RuiSetBool( Hud_GetRui( joinButton ), ""isLocked"", false )
		}()
	} )
}
";
        /// <summary>
        /// When strength is in (0,1], a thread that never exits checks every 0.03 s. During play,
        /// with mouse input and a living local view player, it traces 2400 units along the view.
        /// When the trace hits a living enemy player, it sends a reduced mouse scale. ratio = 1000
        /// - int(strength x 600 + 0.5), so 0.5 gives 700 and 1.0 gives 400. The check does nothing
        /// while a controller is active or the view belongs to someone else.
        /// </summary>
        const string PrivateMouseScript = @"
float strength = GetCurrentPlaylistVarFloat( ""apexflow_mouse_aim"", 0.0 )
if ( strength > 0.0 && strength <= 1.0 )
{
	int ratio = 1000 - int( strength * 600.0 + 0.5 )
	thread void function() : ( ratio )
	{
		while ( true )
		{
			wait 0.03
			if ( GetGameState() != eGameState.Playing || IsControllerModeActive() )
				continue
			entity player = GetLocalViewPlayer()
			if ( !IsValid( player ) || player != GetLocalClientPlayer() || !IsAlive( player ) )
				continue
			vector eye = player.EyePosition()
			TraceResults trace = TraceLine( eye, eye + player.GetViewVector() * 2400, [player], TRACE_MASK_SHOT, TRACE_COLLISION_GROUP_NONE )
			entity target = trace.hitEnt
			if ( IsValid( target ) && target.IsPlayer() && IsAlive( target ) && !IsFriendlyTeam( player.GetTeam(), target.GetTeam() ) )
				ClientCommand( ""apexflow_mouse_scale "" + ratio )
		}
	}()
}
";
        readonly string[] privateModes;
        /// <summary>
        /// readonly, so the value is fixed once construction ends.
        /// </summary>
        readonly bool japanese;
        bool reopenPrivateRoom;
        /// <summary>
        /// Private duel tracker that runs every 0.016 s until WinnerDetermined, over players only.
        /// padOff is true only when both pad assists are disabled and the PC magnet is exactly 0;
        /// it lets any visible enemy qualify, otherwise only the current aim-assist target does.
        /// The tracker keeps the candidate with the least distance from the view ray to the
        /// target's vertical axis, height clamped to ±24, and drops any over 64 units off or beyond
        /// 2400 ahead. Slowdown friction engages within min(30, 0.16 x forward) and holds out to
        /// min(54 - 17 x zoom, 0.27 x forward): at forward 100, 16 and 27. Full friction gives
        /// scale 650.
        /// </summary>
        internal const string DuelMouseScript = @"// Private duel assistance. The two device strengths remain independent.
try
{
    var state = getroottable()
    int generation = ( ""afDuelAimGen"" in state ) ? ( expect int( state.afDuelAimGen ) + 1 ) : 1
    state.afDuelAimGen <- generation
    ClientCommand( ""apexflow_mouse_activity 0"" )
    ClientCommand( ""apexflow_mouse_follow 0 0 30"" )
    ClientCommand( ""apexflow_mouse_scale 1000"" )
    float gain = GetCurrentPlaylistVarFloat( ""apexflow_mouse_aim"", 0.0 )
    // An explicit controller zero masks native targets. In that one case
    // retain the independent mouse rule using the same line-of-sight checks.
    bool padOff = GetCurrentPlaylistVarBool( ""aimassist_disable_hipfire"", false ) &&
                  GetCurrentPlaylistVarBool( ""aimassist_disable_ads"", false ) &&
                  GetCurrentPlaylistVarFloat( ""aimassist_magnet_pc"", 0.3 ) == 0.0
    if ( GetCurrentPlaylistVarBool( ""apexflow_private_duel"", false ) && gain > 0.0 && gain <= 1.0 )
    {
        thread void function() : ( generation, gain, padOff )
        {
            entity previous = null
            vector lastBearing = <0,0,0>
            float lastTime = Time()
            float carryX = 0.0
            float carryY = 0.0
            float friction = 0.0
            bool armed = false
            // Match the pad's response over the same displacement, including
            // the mouse bridge's short delivery interval. Preserve both endpoints.
            float followGain = gain + 0.12 * gain * (1.0 - gain)
            try
            {
                while ( IsFullyConnected() && !IsLobby() && GetGameState() < eGameState.WinnerDetermined )
                {
                    wait 0.016
                    var rt = getroottable()
                    if ( !( ""afDuelAimGen"" in rt ) || expect int( rt.afDuelAimGen ) != generation )
                        return
                    float now = Time()
                    float dt = now - lastTime
                    lastTime = now
                    entity player = GetLocalViewPlayer()
                    entity best = null
                    vector bearing = <0,0,0>
                    float miss = 9999.0
                    float forwardDist = 0.0
                    if ( GetGameState() == eGameState.Playing && !IsControllerModeActive() && dt > 0.0 && dt <= 0.12 &&
                         IsValid(player) && player == GetLocalClientPlayer() && IsAlive(player) && !IsWatchingReplay() )
                    {
                        vector eye = player.EyePosition()
                        vector view = player.GetViewVector()
                        entity selected = GetAimAssistCurrentTarget()
                        entity held = player.GetActiveWeapon( eActiveInventorySlot.mainHand )
                        bool allowed = IsValid(held) && !held.GetWeaponSettingBool( player.GetZoomFrac() > 0.5 ? eWeaponVar.aimassist_disable_ads : eWeaponVar.aimassist_disable_hipfire )
                        foreach ( entity enemy in GetPlayerArray() )
                        {
                            if ( !allowed || (!padOff && enemy != selected) )
                                continue
                            if ( !IsValid(enemy) || enemy == player || !IsAlive(enemy) || !player.DoesShareRealms(enemy) ||
                                 IsFriendlyTeam( player.GetTeam(), enemy.GetTeam() ) )
                                continue
                            vector offset = enemy.GetWorldSpaceCenter() - eye
                            float forward = DotProduct( view, offset )
                            if ( forward <= 1.0 || forward > 2400.0 )
                                continue
                            // Distance to a standing or crouched player's axis, not an attraction to a point.
                            float height = clamp( (view.z * forward - offset.z) / max( 0.01, 1.0 - view.z * view.z ), -24.0, 24.0 )
                            vector aim = offset + <0,0,1> * height
                            float distanceOff = Length( aim - view * DotProduct(view,aim) )
                            if ( distanceOff >= miss || distanceOff > 64.0 || distanceOff > forward * 0.36 )
                                continue
                            TraceResults sight = TraceLine( eye, eye + aim, [player], TRACE_MASK_SHOT, TRACE_COLLISION_GROUP_NONE )
                            if ( sight.hitEnt != enemy && sight.fraction < 0.999 )
                                continue
                            best = enemy
                            bearing = VectorToAngles( offset )
                            miss = distanceOff
                            forwardDist = forward
                        }
                    }
                    if ( !IsValid(best) )
                    {
                        if ( armed )
                        {
                            ClientCommand( ""apexflow_mouse_activity 0"" )
                            ClientCommand( ""apexflow_mouse_follow 0 0 30"" )
                            ClientCommand( ""apexflow_mouse_scale 1000"" )
                        }
                        previous = null
                        armed = false
                        friction = 0.0
                        carryX = 0.0
                        carryY = 0.0
                        continue
                    }
                    if ( best != previous )
                    {
                        friction = 0.0
                        carryX = 0.0
                        carryY = 0.0
                    }
                    // The pad's slowdown is independent of magnet gain at positive strengths.
                    float zoom = player.GetZoomFrac()
                    float enter = min( 30.0, forwardDist * 0.16 )
                    float exitDist = min( 54.0 - zoom * 17.0, forwardDist * 0.27 )
                    bool inside = miss <= enter || ( friction > 0.02 && miss <= exitDist )
                    float desired = inside ? 1.0 : 0.0
                    friction += (desired - friction) * min(1.0,dt / (0.045 + 0.5 * dt))
                    int ratio = 1000 - int(350.0 * friction + 0.5)
                    int dx = 0
                    int dy = 0
                    bool moving = fabs( player.GetInputAxisForward() ) > 0.05 || fabs( player.GetInputAxisRight() ) > 0.05
                    if ( best == previous )
                    {
                        // Follow relative movement only. Never steer a stationary view to the center.
                        float yaw = bearing.y - lastBearing.y
                        float pitch = bearing.x - lastBearing.x
                        while ( yaw > 180.0 ) yaw -= 360.0
                        while ( yaw < -180.0 ) yaw += 360.0
                        while ( pitch > 180.0 ) pitch -= 360.0
                        while ( pitch < -180.0 ) pitch += 360.0
                        float sensitivity = GetConVarFloat( ""mouse_sensitivity"" )
                        float inputScale = 1.0
                        if ( zoom > 0.0 )
                        {
                            float fov = player.GetFOV()
                            float baseFov = float( player.GetDefaultFOV() )
                            if ( fov > 1.0 && fov < 179.0 && baseFov > 1.0 && baseFov < 179.0 )
                                inputScale = tan( fov * 0.00872664626 ) / tan( baseFov * 0.00872664626 )
                            float adsScalar = GetConVarFloat( ""mouse_zoomed_sensitivity_scalar_0"" )
                            entity weapon = player.GetActiveWeapon( 0 )
                            if ( GetConVarInt( ""mouse_use_per_scope_sensitivity_scalars"" ) != 0 && IsValid( weapon ) )
                            {
                                int index = int( clamp( weapon.GetWeaponSettingInt( eWeaponVar.zoomed_convar_sensitivity_index ), 0, 7 ) )
                                int toggleIndex = int( clamp( weapon.GetWeaponSettingInt( eWeaponVar.zoomed_convar_toggle_sensitivity_index ), 0, 7 ) )
                                float scalarA = GetConVarFloat( ""mouse_zoomed_sensitivity_scalar_"" + index )
                                float scalarB = GetConVarFloat( ""mouse_zoomed_sensitivity_scalar_"" + toggleIndex )
                                float weaponFov = weapon.GetWeaponSettingFloat( eWeaponVar.zoom_fov )
                                float toggleFov = weapon.GetWeaponSettingFloat( eWeaponVar.zoom_toggle_fov )
                                float toggle = ( fabs( toggleFov - weaponFov ) > 0.001 ) ? clamp( ( weapon.GetWeaponZoomFOV() - weaponFov ) / ( toggleFov - weaponFov ), 0.0, 1.0 ) : 0.0
                                float scopedScalar = scalarA + ( scalarB - scalarA ) * toggle
                                float start = weapon.GetWeaponSettingFloat( eWeaponVar.ads_fov_zoomfrac_start )
                                float end = weapon.GetWeaponSettingFloat( eWeaponVar.ads_fov_zoomfrac_end )
                                float blend = ( fabs( end - start ) > 0.001 ) ? clamp( ( zoom - start ) / ( end - start ), 0.0, 1.0 ) : ( zoom >= end ? 1.0 : 0.0 )
                                blend = blend * blend * ( 3.0 - 2.0 * blend )
                                adsScalar += ( scopedScalar - adsScalar ) * blend
                            }
                            inputScale *= adsScalar
                        }
                        if ( sensitivity > 0.01 && inputScale > 0.001 &&
                             fabs(yaw) <= 120.0 * dt && fabs(pitch) <= 90.0 * dt )
                        {
                            float unit = sensitivity * 0.022 * inputScale
                            float x = clamp(-yaw * followGain / unit,-32.0,32.0) + carryX
                            float y = clamp(pitch * followGain / unit,-32.0,32.0) + carryY
                            dx = int(x)
                            dy = int(y)
                            carryX = x - float(dx)
                            carryY = y - float(dy)
                        }
                        else { carryX = 0.0; carryY = 0.0 }
                    }
                    armed = true
                    previous = best
                    lastBearing = bearing
                    ClientCommand( ""apexflow_mouse_activity "" + (moving ? 1 : 0) )
                    ClientCommand( ""apexflow_mouse_scale "" + ratio )
                    ClientCommand( ""apexflow_mouse_follow "" + dx + "" "" + dy + "" 10"" )
                }
            }
            catch (err) { ClientCommand( ""apexflow_log duel-aim-error"" ) }
            var endRoot = getroottable()
            if ( ""afDuelAimGen"" in endRoot && expect int( endRoot.afDuelAimGen ) == generation )
            {
                ClientCommand( ""apexflow_mouse_activity 0"" )
                ClientCommand( ""apexflow_mouse_follow 0 0 30"" )
                ClientCommand( ""apexflow_mouse_scale 1000"" )
            }
        }()
    }
}
catch (setupErr) { ClientCommand( ""apexflow_log duel-aim-setup-error"" ) }
";
        const int TextLimit = 40;
        const int CatalogPageSize = 3;
        /// <summary>
        /// Nullable, so having no dialog is distinct from dialog number 0.
        /// </summary>
        int? tdmListDialog;
        /// <summary>
        /// Weapon and optic picker built into the stock loadout selector. The afPick* state is
        /// refreshed on every run, but footers and handlers install only once. The six upper cards
        /// show categories, a category's weapons, or one weapon's optics; the two lower cards are
        /// the weapon slots. With 8 optics, page 0 shows 5 plus NEXT and page 1 shows 3 plus
        /// PREVIOUS. A pick sends dialog_text carrying (sight x 2 + slot) x COUNT + pick as each
        /// character in hex: COUNT 40, sight 1, slot 0, pick 5 gives 85, sent as 3835. Clicks are
        /// ignored while the dirty flag is set, until the think pass rebinds the handlers.
        /// </summary>
        const string CardPanel = @"var root=getroottable()
var menu=GetMenu(""LoadoutSelectionSystemLoadoutSelector"")
root.afPickEnabled <- true
root.afPickDuel <- @DUEL@
root.afPickSelected <- [@FIRST@,@SECOND@]
root.afPickNames <- [@NAMES@]
root.afPickImages <- [@IMAGES@]
root.afPickGroups <- [@GROUPS@]
root.afPickBounds <- [@BOUNDS@]
root.afPickOptics <- [@OPTICS@]
root.afPickCounts <- [@COUNTS@]
root.afPickParts <- [@PARTS@]
root.afPickDefaults <- [@DEFAULTS@]
root.afPickSight <- [@SIGHT0@,@SIGHT1@]
root.afPickSightNames <- [@SIGHTNAMES@]
root.afPickSightImages <- [@SIGHTIMAGES@]
root.afPickPage <- -1
root.afPickDialog <- @DIALOG@
root.afPickSlot <- -1
root.afPickClass <- -1
root.afPickBound <- false
root.afPickDirty <- true
root.afPickFirst <- !IsLobby()
root.afPickUntil <- 0.0
root.afPickNext <- 0.0
root.afPickJa <- @JA@
if (!(""afPickInstalled"" in root))
{
    AddMenuFooterOption(GetMenu(""SystemMenu""),RIGHT,BUTTON_TRIGGER_LEFT_FULL,true,
        @TITLE@,@TITLE@,void function(var b) : () {LoadoutSelectionMenu_OpenLoadoutMenu(false)},
        bool function() : (root) {return expect bool(root.afPickEnabled) && IsFullyConnected() && !IsLobby()})
    AddMenuEventHandler(menu,eUIEvent.MENU_HIDE,void function() : (root,menu) {
        if(!expect bool(root.afPickBound)) return
        root.afPickBound=false
        root.afPickSlot=-1
        root.afPickClass=-1
        root.afPickPage=-1
        root.afPickDirty=true
        root.afPickUntil=0.0
        for(int i=0;i<6;i++) {
            var b=Hud_GetChild(menu,""LoadoutSelectButton""+i)
            try { Hud_ClearEventHandlers(b,UIE_CLICK) } catch(noClick) {}
            Hud_AddEventHandler(b,UIE_CLICK,LoadoutSelectionMenu_OnLoadoutSelectClick)
            Hud_SetHeight(b,Hud_GetBaseHeight(b))
            Hud_SetEnabled(b,true)
        }
        foreach(string pre in [""01"",""02""]) {
            Hud_Hide(Hud_GetChild(menu,pre+""LoadoutSelectButton0""))
            Hud_Hide(Hud_GetChild(menu,pre+""Loadout0Weapon0""))
            Hud_Hide(Hud_GetChild(menu,pre+""Loadout0Weapon1""))
        }
    })
    AddMenuFooterOption(menu,RIGHT,BUTTON_X,true,@BACK@,@BACK@,void function(var b) : (root) {
        if(expect int(root.afPickPage)>=0) root.afPickPage=-1
        else if(expect int(root.afPickClass)>=0) root.afPickClass=-1
        else root.afPickSlot=-1
        root.afPickDirty=true
    },bool function() : (root) {return expect bool(root.afPickEnabled) && expect int(root.afPickSlot)>=0})
    AddMenuThinkFunc(menu,void function(var current) : (root,menu) {
        if(!expect bool(root.afPickEnabled) || GetActiveMenu()!=menu) return
        try {
            bool jp=expect bool(root.afPickJa)
            if(!expect bool(root.afPickBound)) {
                root.afPickBound=true
                root.afPickDirty=true
                if(expect bool(root.afPickFirst) && expect bool(root.afPickDuel) && !IsLobby()) {
                    root.afPickFirst=false
                    root.afPickUntil=-1.0
                }
            }
            if(expect float(root.afPickUntil)<0 && GetGameState()==eGameState.Playing)
                root.afPickUntil=UITime()+15.0
            if(expect float(root.afPickUntil)>0 && UITime()>=expect float(root.afPickUntil)) {
                root.afPickUntil=0.0
                LoadoutSelectionMenu_CloseLoadoutMenu()
                return
            }
            bool dirty=expect bool(root.afPickDirty)
            if(!dirty && UITime()<expect float(root.afPickNext)) return
            root.afPickDirty=false
            root.afPickNext=UITime()+0.25
            int slot=expect int(root.afPickSlot)
            int group=expect int(root.afPickClass)
            bool categories=slot>=0 && group<0
            int first=group<0?0:expect int(root.afPickBounds[group])
            int num=group<0?6:(expect int(root.afPickBounds[group+1]))-first
            int page=expect int(root.afPickPage)
            bool scopes=page>=0 && slot>=0
            int weaponId=slot<0?0:expect int(root.afPickSelected[slot])
            int total=scopes?expect int(root.afPickCounts[weaponId]):0
            if(scopes) num=total<=6?total:minint(5,total-page*5)+1
            var left=Hud_GetChild(menu,""02LoadoutSelectButton0"")
            var right=Hud_GetChild(menu,""01LoadoutSelectButton0"")
            var start=Hud_GetChild(menu,""LoadoutSelectButton0"")
            float ratio=float(GetScreenSize().height)/1080.0
            for(int i=0;i<8;i++) {
                bool lower=i>=6
                int row=lower?i-6:i
                string prefix=lower?(row==0?""02"":""01""):""""
                string itemPrefix=prefix+""Loadout""+(lower?0:i)
                var b=Hud_GetChild(menu,prefix+""LoadoutSelectButton""+(lower?0:i))
                bool show=lower || (slot>=0 && row<num)
                Hud_SetVisible(b,show)
                Hud_SetEnabled(b,show)
                for(int j=0;j<5;j++) Hud_Hide(Hud_GetChild(menu,itemPrefix+""IconItem""+j))
                var img=Hud_GetChild(menu,itemPrefix+""Weapon0"")
                var img2=Hud_GetChild(menu,itemPrefix+""Weapon1"")
                Hud_SetVisible(img,show)
                Hud_SetVisible(img2,show && categories && i<7)
                if(!show) continue
                int index=lower?expect int(root.afPickSelected[row]):first+i
                if(categories) index=expect int(root.afPickBounds[i])
                bool scopeCard=scopes && !lower
                bool more=scopeCard && total>6 && row==num-1
                int optic=0
                if(scopeCard) {
                    index=weaponId
                    if(!more) optic=expect int(root.afPickOptics[weaponId][page*5+row])
                } else if(lower && !categories) optic=expect int(root.afPickSight[row])
                string title=""""
                if(scopeCard) title=more?(page==0?(jp?""次へ >"":""NEXT >""):(jp?""< 前へ"":""< PREVIOUS"")):expect string(root.afPickSightNames[optic])
                else if(categories) title=expect string(root.afPickGroups[i])
                else if(lower) {
                    title=(jp?""武器 "":""WEAPON "")+(row+1)+(slot==row?""  <"":"""")
                    if(optic>0) title+=""   ""+expect string(root.afPickSightNames[optic])
                }
                else title=expect string(root.afPickGroups[group])
                if(lower && expect float(root.afPickUntil)>0) {
                    title+=""  ""+int(expect float(root.afPickUntil)-UITime()+0.99)+""s""
                }
                var card=Hud_GetRui(b)
                RuiSetString(card,""name"",title)
                bool selected=false
                if(scopeCard) selected=!more && optic==expect int(root.afPickSight[slot])
                else if(!categories && !lower) selected=index==expect int(root.afPickSelected[slot])
                RuiSetBool(card,""isEquipped"",selected)
                int panels=categories && i<7?2:1
                for(int j=0;j<panels;j++) {
                    var icon=Hud_GetRui(j==0?img:img2)
                    int entry=index+j
                    string label=expect string(root.afPickNames[entry])
                    asset picture=expect asset(root.afPickImages[entry])
                    if(scopeCard) {
                        label=expect string(root.afPickNames[weaponId])
                        picture=expect asset(root.afPickSightImages[optic])
                        if(more) label=page==0?""1 / 2"":""2 / 2""
                    }
                    RuiSetString(icon,""weaponName"",label)
                    RuiSetImage(icon,""iconImage"",picture)
                    RuiSetInt(icon,""lootTier"",entry==@COUNT@-1?0:(selected?4:2))
                    int pos=0
                    foreach(int partIndex,string part in [""barrel"",""mag"",""grip"",""sight"",""hopup"",""hopupMultiA"",""hopupMultiB""]) {
                        asset partImage=$""""
                        if(!scopeCard && !categories && partIndex<3) partImage=expect asset(root.afPickParts[entry][partIndex])
                        if(part==""sight"" && lower && !categories && optic>0) partImage=expect asset(root.afPickSightImages[optic])
                        bool equipped=partImage!=$""""
                        RuiSetImage(icon,part+""Icon"",partImage)
                        RuiSetInt(icon,part+""Slot"",equipped?pos:0)
                        RuiSetInt(icon,part+""Tier"",equipped?2:0)
                        RuiSetBool(icon,part+""Allowed"",equipped)
                        if(equipped) pos++
                    }
                    RuiSetImage(icon,""ammoTypeImage"",$"""")
                }
                if(!dirty) continue
                if(lower) {
                    Hud_SetY(b,int((slot<0?-447:-708)*ratio))
                    Hud_SetNavLeft(b,row==0?right:left)
                    Hud_SetNavRight(b,row==0?right:left)
                    Hud_SetNavUp(b,slot>=0?start:b)
                } else {
                    if(row==0) Hud_SetX(b,int((-90-(6-num)*146)*ratio))
                    Hud_SetHeight(b,int((categories?412:260)*ratio))
                    Hud_SetNavLeft(b,Hud_GetChild(menu,""LoadoutSelectButton""+((row+num-1)%num)))
                    Hud_SetNavRight(b,Hud_GetChild(menu,""LoadoutSelectButton""+((row+1)%num)))
                    Hud_SetNavDown(b,row<num/2?left:right)
                }
                try { Hud_ClearEventHandlers(b,UIE_CLICK) } catch(noClick) {}
                int cardId=i
                Hud_AddEventHandler(b,UIE_CLICK,void function(var clicked) : (root,cardId,scopeCard,more,optic) {
                    if (!expect bool(root.afPickEnabled) || expect bool(root.afPickDirty)) return
                    int which=expect int(root.afPickSlot)
                    int cat=expect int(root.afPickClass)
                    if(more) root.afPickPage=1-expect int(root.afPickPage)
                    else if(which>=0 && cat<0 && cardId<7) root.afPickClass=cardId
                    else if(cardId>=6 && (which<0 || cat>=0)) {
                        root.afPickSlot=cardId-6
                        root.afPickClass=-1
                        root.afPickPage=-1
                    } else if(which>=0) {
                        int previous=expect int(root.afPickSelected[which])
                        int pick=scopeCard?previous:(cat<0?@COUNT@-1:(expect int(root.afPickBounds[cat]))+cardId)
                        if(pick>=@COUNT@) return
                        int sight=pick==previous?expect int(root.afPickSight[which]):expect int(root.afPickDefaults[pick])
                        if(scopeCard) sight=optic
                        root.afPickSelected[which]=pick
                        root.afPickSight[which]=sight
                        string value=string((sight*2+which)*@COUNT@+pick)
                        string payload=""""
                        for(int k=0;k<value.len();k++) payload+=format(""%02x"",expect int(value[k]))
                        ClientCommand(""apexflow_event dialog_text ""+expect int(root.afPickDialog)+""_""+payload)
                        if(!scopeCard && expect int(root.afPickCounts[pick])>0) {
                            root.afPickPage=0
                        } else {
                            root.afPickPage=-1
                            root.afPickClass=-1
                            root.afPickSlot=-1
                        }
                    }
                    root.afPickDirty=true
                })
            }
            if(dirty) {
                thread void function() : (menu) { WaitFrame(); if(GetActiveMenu()==menu) UpdateFooterOptions() }()
                Hud_SetFocused(slot<0?left:start)
            }
        } catch(e) {
            root.afPickEnabled=false
            ClientCommand(""apexflow_log af-loadout-error"")
        }
    })
    root.afPickInstalled <- true
}
@OPEN@
";
        /// <summary>
        /// Opens the loadout selector one frame later unless it is already the active menu. In the
        /// lobby it advances to that menu and, if the call throws and the menu is still not active,
        /// waits one more frame and tries once more; in a match it uses the stock open call with
        /// false.
        /// </summary>
        const string OpenCards = @"thread void function() : () {
            WaitFrame()
            var m=GetMenu(""LoadoutSelectionSystemLoadoutSelector"")
            if(GetActiveMenu()==m) return
            if(IsLobby()) {
                try { AdvanceMenu(m) }
                catch (e) { if(GetActiveMenu()!=m) { WaitFrame(); AdvanceMenu(m) } }
            } else LoadoutSelectionMenu_OpenLoadoutMenu(false)
        }()";
    }
}
