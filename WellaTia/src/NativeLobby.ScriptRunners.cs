/*
 * Saves firing-range aim rules and private-room requests through the launcher's play-event
 * endpoint. It drives the running game by writing a script to apexflow_ui_script.txt in the
 * platform folder and then sending apexflow_client_run. Every runner shares that one file and the
 * lastUiRun timestamp, so each follows the same order: await WaitForInbox, wait until a second has
 * passed since the last run, write, send, then stamp lastUiRun. Inside the game, the scripts use
 * root-table flags or generation counters so a rerun either retires an older loop or skips
 * re-registering keys. Friend dialogs turn server error codes into bilingual messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace WellaTia {
internal sealed partial class NativeLobby {
/// <summary>
/// Builds an aim rule in which every null argument falls back to the stored firingRangeRules, posts
/// it as a firing_range_rule event and applies the reply. For example, mouseSteps 12 with the other
/// arguments null keeps the stored mouseAim and controllerSteps. resetController sends null for the
/// controller whatever controllerSteps holds. next is handed to FiringRangeNotice after either the
/// failure or the success notice.
/// </summary>
private async Task SaveFiringRangeRule(Func<Task> next, bool? mouseEnabled = null, int? mouseSteps = null, int? controllerSteps = null, bool resetController = false) {
// When editing is not allowed, it only shows the current rules and never posts.
if (!CanEditFiringRange) { await ShowFiringRangeRules(); return; }
// Step counts are boxed as long so they serialize like the stored numbers. A missing stored mouse
// flag becomes false and missing mouse steps become 0. A controller value missing from both the
// argument and the store is sent as null, the same as a reset.
var rules = firingRangeRules; var value = new Dictionary<string, object>{{"kind","aim"},{"mouse",mouseEnabled ?? Json.Bool(rules,"mouseAim") ?? false},{"mouseSteps",mouseSteps.HasValue ? (object)(long)mouseSteps.Value : Json.Long(rules,"mouseSteps") ?? 0},{"value",resetController ? null : (controllerSteps.HasValue ? (object)(long)controllerSteps.Value : Json.Long(rules,"controllerSteps"))}};
// The outer kind names the event type for the server, while the inner kind marks the rule as an
// aim rule.
var body = new Dictionary<string, object>{{"session",session},{"kind","firing_range_rule"},{"value",value}};
// Any launcher error other than session_expired ends with the failure notice and skips the game
// update below; session_expired and other exception types propagate to the caller.
try { var r = await api.Invoke("/api/launcher/play/event", body); await Apply(r); }
catch (LauncherException ex) when (ex.Code != "session_expired") { await FiringRangeNotice(Text("設定を保存できませんでした。","The setting could not be saved."), next); return; }
// The rule is pushed into the running game only when the current place is a firing range. It uses
// whatever firingRangeRules holds after Apply has processed the reply.
if (NativeGame.IsFiringRangePlace(place)) await RunFiringRangeMouseAim();
// The saved notice appears whether or not a game script ran.
await FiringRangeNotice(FiringRangeSaved, next);
}
/// <summary>
/// Fills the aim template's two placeholders with InvariantCulture, so the decimal separator is
/// always a point.
/// </summary>
internal static string RangeAimScript(bool mouseOn, long mouseSteps, long? controller) {
// A missing controller value, or one outside 0..40, becomes -1 rather than being clamped.
long pad = controller.HasValue && controller.Value >= 0 && controller.Value <= 40 ? controller.Value : -1;
// Mouse steps are scaled to a fraction of 40: 10 steps gives 0.250 and 40 gives 1.000. A value of
// 0, anything above 40, or mouse off gives 0.
double mouse = mouseOn && mouseSteps > 0 && mouseSteps <= 40 ? mouseSteps / 40.0 : 0;
return RangeAimTemplate.Replace("__PAD__",pad.ToString(CultureInfo.InvariantCulture)).Replace("__MOUSE__",mouse.ToString("0.000",CultureInfo.InvariantCulture));
}
/// <summary>
/// Installs a client loop that runs while the local player holds the offhand-1 weapon of class
/// mp_ability_phase_door. It sends an afpdpose command: 0 when there is no valid placement,
/// otherwise 1 followed by twelve three-decimal numbers for the placement origin, angles, special
/// origin and special angles.
/// </summary>
private async Task RunPhaseDoorPose() {
await WaitForInbox();
// Pads so at least one second separates this run from the previous one.
var wait = lastUiRun.AddSeconds(1) - DateTime.UtcNow; if (wait > TimeSpan.Zero) await Task.Delay(wait);
// Each run bumps a generation number in the root table, and the loop exits once the stored number
// differs, so a rerun replaces the old loop instead of stacking a second one. A message is sent
// when it changed and 0.033 s have passed, or every 0.1 s regardless. Releasing the key clears
// last, so the next hold sends at once.
File.WriteAllText(Path.Combine(platform,"apexflow_ui_script.txt"),
"// S30 client helper: while Alter's tactical is held, report the hologram the client shows\n" +
"// (entrance, entrance angles, exit, exit angles) so the dedicated server can validate and use it.\n" +
"// Read-only on the client; the server rejects any pose that fails its own checks.\n" +
"try\n{\n\tvar afPoseRoot = getroottable()\n\tint afPoseGeneration = 1\n\tif ( \"apexflowPhaseDoorPoseGeneration\" in afPoseRoot )\n\t\tafPoseGeneration = expect int( afPoseRoot.apexflowPhaseDoorPoseGeneration ) + 1\n\tafPoseRoot.apexflowPhaseDoorPoseGeneration <- afPoseGeneration\n\tthread void function() : ( afPoseGeneration )\n\t{\n\t\tstring last = \"\"\n\t\tfloat lastAt = -1.0\n\t\twhile ( IsFullyConnected() && !IsLobby()\n\t\t\t&& expect int( getroottable().apexflowPhaseDoorPoseGeneration ) == afPoseGeneration )\n\t\t{\n\t\t\tentity player = GetLocalClientPlayer()\n\t\t\tentity weapon = IsValid( player ) && IsAlive( player ) ? player.GetOffhandWeapon( 1 ) : null\n\t\t\tif ( IsValid( weapon ) && weapon.GetWeaponClassName() == \"mp_ability_phase_door\"\n\t\t\t\t&& player.IsInputCommandHeld( IN_OFFHAND1 ) )\n\t\t\t{\n\t\t\t\tstring message = \"afpdpose 0\"\n\t\t\t\tif ( weapon.ObjectPlacementHasValidSpot() )\n\t\t\t\t{\n\t\t\t\t\tvector a = weapon.GetObjectPlacementOrigin()\n\t\t\t\t\tvector b = weapon.GetObjectPlacementAngles()\n\t\t\t\t\tvector c = weapon.GetObjectPlacementSpecialOrigin()\n\t\t\t\t\tvector d = weapon.GetObjectPlacementSpecialAngles()\n\t\t\t\t\tmessage = format( \"afpdpose 1 %.3f %.3f %.3f %.3f %.3f %.3f %.3f %.3f %.3f %.3f %.3f %.3f\",\n\t\t\t\t\t\ta.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z, d.x, d.y, d.z )\n\t\t\t\t}\n\t\t\t\tfloat now = Time()\n\t\t\t\tif ( ( message != last && now - lastAt >= 0.033 ) || now - lastAt >= 0.1 )\n\t\t\t\t{\n\t\t\t\t\tClientCommand( message )\n\t\t\t\t\tlast = message\n\t\t\t\t\tlastAt = now\n\t\t\t\t}\n\t\t\t}\n\t\t\telse\n\t\t\t{\n\t\t\t\tlast = \"\"\n\t\t\t}\n\t\t\tWaitFrame()\n\t\t}\n\t}()\n}\ncatch ( afPoseError )\n{\n\tClientCommand( \"apexflow_log phase-door-pose-start-error\" )\n}\n", Utf8);
// lastUiRun is stamped only after the command is sent, so the one-second gap counts from the end
// of this run.
await SendScriptRun("apexflow_client_run"); lastUiRun = DateTime.UtcNow;
}
/// <summary>
/// Binds F2 to open the legend select menu while the player is connected, outside the lobby and
/// alive. The apexflowLegendKey flag stops repeat runs from registering the callback twice, but the
/// ten-second hint shows on every run.
/// </summary>
private async Task RunExploreLegendKey() {
await WaitForInbox();
var wait = lastUiRun.AddSeconds(1) - DateTime.UtcNow; if (wait > TimeSpan.Zero) await Task.Delay(wait);
File.WriteAllText(Path.Combine(platform,"apexflow_ui_script.txt"),
"// S30 client helper for the exploration maps: F2 opens the standard legend select menu\n" +
"// (the S30 system menu offers \"Change Legend\" on the Firing Range only). Client-side menu only;\n" +
"// the choice goes to the server through the normal loadout request.\n" +
"try\n{\n\tvar afLegendRoot = getroottable()\n\tif ( !( \"apexflowLegendKey\" in afLegendRoot ) )\n\t{\n\t\tafLegendRoot.apexflowLegendKey <- true\n" +
"\t\tRegisterButtonPressedCallback( KEY_F2, void function( var button ) : ()\n\t\t{\n\t\t\tif ( !IsFullyConnected() || IsLobby() )\n\t\t\t\treturn\n\t\t\tentity afLegendPlayer = GetLocalClientPlayer()\n\t\t\tif ( !IsValid( afLegendPlayer ) || !IsAlive( afLegendPlayer ) )\n\t\t\t\treturn\n\t\t\tUICallback_OpenCharacterSelectMenu()\n\t\t} )\n\t}\n\tAddPlayerHint( 10.0, 0.5, $\"\", \"F2 : レジェンド変更\" )\n}\ncatch ( afLegendError )\n{\n\tClientCommand( \"apexflow_log explore-legend-key-error\" )\n}\n", Utf8);
await SendScriptRun("apexflow_client_run"); lastUiRun = DateTime.UtcNow;
}
/// <summary>
/// The installed callbacks share single-element arrays so their closures can change them. cursor is
/// the highlighted index into choices, or -1 when no picker is open. deadline ends the picker. hint
/// keeps the shown text so it can be hidden. respawn holds the time of the last revival on the
/// listed arena maps, or -1 after death. ticket invalidates older confirmation threads, and pending
/// blocks input while a change is being confirmed.
/// </summary>
internal static string MatchKeyScript(bool personalWeapons) {
// Keys for the custom match modes. F2 legend, F3 custom loadout menu. On Quarry only,
// a legend can also be selected while dead or in the reselect window after respawn.
string personal = personalWeapons ? "true" : "false";
// F2 with no picker open lists the shipping, playlist-available, unlocked legends and starts at
// the current one. Left and Right wrap around: cursor 0 of 5 with step -1 gives (0-1+5)%5 = 4. A
// second F2 requests the pick, then polls the replicated slot up to 20 times at 0.1 s. On Quarry
// after loadout selection, a living player may choose only inside the reselect grace window, and
// the hint time shrinks to what remains of it. Off the listed maps, F2 opens the standard menu. F3
// cancels any picker or pending check by bumping ticket, then opens the loadout menu.
return "// S30 client helper for private TDM / 1v1.\ntry\n{\n\tvar afKeyRoot = getroottable()\n\tafKeyRoot.apexflowMatchKeyPersonal <- " + personal + "\n"
+ "\tstring keyHint = GetLanguage() == \"japanese\" ? \"F2 : レジェンド変更\u3000F3 : 武器変更\" : \"F2 : Change legend   F3 : Change weapons\"\n"
+ "\tif ( !( \"apexflowMatchKeys\" in afKeyRoot ) )\n\t{\n"
+ "\t\tarray<string> arenas = [ \"mp_rr_af_tidal_lock\", \"mp_rr_af_kiln_yard\", \"mp_rr_af_frost_relay\", \"mp_rr_af_verdant_hall\", \"mp_rr_af_cinder_quarry\" ]\n"
+ "\t\tarray<ItemFlavor> choices\n\t\tarray<int> cursor = [ -1 ]\n\t\tarray<float> deadline = [ 0.0 ]\n\t\tarray<string> hint = [ keyHint ]\n"
+ "\t\tarray<float> respawn = [ -1.0 ]\n\t\tarray<int> ticket = [ 0 ]\n\t\tarray<bool> pending = [ false ]\n"
+ "\t\t// Only the server knows the exact respawn time. Never treat installing the helper as a respawn.\n"
+ "\t\tAddCallback_OnPlayerLifeStateChanged( void function( entity player, int oldLife, int newLife ) : ( respawn, cursor, ticket, pending, arenas )\n\t\t{\n"
+ "\t\t\tif ( !IsValid( player ) || player != GetLocalClientPlayer() || oldLife == newLife || !arenas.contains( GetMapName() ) )\n\t\t\t\treturn\n"
+ "\t\t\trespawn[0] = newLife == LIFE_ALIVE ? Time() : -1.0\n"
+ "\t\t\tif ( newLife != LIFE_ALIVE )\n\t\t\t{\n\t\t\t\tcursor[0] = -1\n\t\t\t\tticket[0]++\n\t\t\t\tpending[0] = false\n\t\t\t}\n\t\t} )\n"
+ "\t\tvoid functionref( int ) selectLegend = void function( int step ) : ( arenas, choices, cursor, deadline, hint, respawn, ticket, pending )\n\t\t{\n"
+ "\t\t\tif ( step != 0 && cursor[0] < 0 )\n\t\t\t\treturn\n"
+ "\t\t\tif ( !IsFullyConnected() || IsLobby() )\n\t\t\t\treturn\n\t\t\tentity me = GetLocalClientPlayer()\n"
+ "\t\t\tif ( !IsValid( me ) )\n\t\t\t{\n\t\t\t\tcursor[0] = -1\n\t\t\t\treturn\n\t\t\t}\n"
+ "\t\t\tif ( !arenas.contains( GetMapName() ) )\n\t\t\t{\n\t\t\t\tif ( step == 0 && IsAlive( me ) )\n\t\t\t\t\tUICallback_OpenCharacterSelectMenu()\n\t\t\t\treturn\n\t\t\t}\n"
+ "\t\t\tstring levelName = GetMapName()\n\t\t\tbool quarry = levelName == \"mp_rr_af_cinder_quarry\"\n"
+ "\t\t\tif ( pending[0] || ( !quarry && !IsAlive( me ) ) || me.GetTeam() == TEAM_SPECTATOR )\n\t\t\t\treturn\n"
+ "\t\t\tbool jp = GetLanguage() == \"japanese\"\n"
+ "\t\t\tif ( Time() >= deadline[0] )\n\t\t\t\tcursor[0] = -1\n"
+ "\t\t\tif ( step != 0 && cursor[0] < 0 )\n\t\t\t\treturn\n"
+ "\t\t\ttry\n"
+ "\t\t\t{\n"
+ "\t\t\t\tHidePlayerHint( hint[0] )\n"
+ "\t\t\t\tfloat hintTime = 8.0\n"
+ "\t\t\t\tif ( quarry && GetGameState() > eGameState.PickLoadout )\n\t\t\t\t{\n"
+ "\t\t\t\t\tfloat window = GetCurrentPlaylistVarFloat( \"character_reselect_grace_time_sec\", 5.0 )\n"
+ "\t\t\t\t\tfloat elapsed = Time() - respawn[0]\n"
+ "\t\t\t\t\tif ( GetGameState() != eGameState.Playing || IsWatchingKillReplay() ||\n"
+ "\t\t\t\t\t\t!GetCurrentPlaylistVarBool( \"character_reselect_enabled\", true ) ||\n"
+ "\t\t\t\t\t\t( IsAlive( me ) && ( respawn[0] < 0.0 || elapsed < 0.0 || elapsed >= window ) ) )\n\t\t\t\t\t{\n"
+ "\t\t\t\t\t\tcursor[0] = -1\n"
+ "\t\t\t\t\t\thint[0] = jp ? \"今は変更できません。復活直後に F2 を押してください\" : \"Unavailable now. Press F2 just after respawn.\"\n"
+ "\t\t\t\t\t\tAddPlayerHint( 3.0, 0.1, $\"\", hint[0] )\n\t\t\t\t\t\treturn\n\t\t\t\t\t}\n"
+ "\t\t\t\t\tif ( IsAlive( me ) )\n"
+ "\t\t\t\t\t\thintTime = min( hintTime, window - elapsed )\n"
+ "\t\t\t\t}\n"
+ "\t\t\t\tEHI who = LocalClientEHI()\n"
+ "\t\t\t\tLoadoutEntry slot = Loadout_Character()\n"
+ "\t\t\t\tif ( !LoadoutSlot_IsReady( who, slot ) )\n\t\t\t\t{\n"
+ "\t\t\t\t\tcursor[0] = -1\n"
+ "\t\t\t\t\tAddPlayerHint( 2.0, 0.1, $\"\", jp ? \"レジェンドを読み込んでいます\" : \"Loading legends\" )\n"
+ "\t\t\t\t\treturn\n\t\t\t\t}\n"
+ "\t\t\t\tItemFlavor current = LoadoutSlot_GetItemFlavor( who, slot )\n"
+ "\t\t\t\tif ( cursor[0] < 0 )\n\t\t\t\t{\n"
+ "\t\t\t\t\tchoices.clear()\n"
+ "\t\t\t\t\tforeach ( ItemFlavor legend in GetAllCharacters() )\n\t\t\t\t\t{\n"
+ "\t\t\t\t\t\tif ( !CharacterClass_GetIsShippingCharacter( legend ) || !ItemFlavor_IsAvailableInPlaylist( legend ) )\n"
+ "\t\t\t\t\t\t\tcontinue\n"
+ "\t\t\t\t\t\tif ( !IsItemFlavorUnlockedForLoadoutSlot( who, slot, legend ) )\n"
+ "\t\t\t\t\t\t\tcontinue\n"
+ "\t\t\t\t\t\tif ( legend == current )\n"
+ "\t\t\t\t\t\t\tcursor[0] = choices.len()\n"
+ "\t\t\t\t\t\tchoices.append( legend )\n\t\t\t\t\t}\n"
+ "\t\t\t\t\tif ( choices.len() == 0 )\n\t\t\t\t\t{\n"
+ "\t\t\t\t\t\tAddPlayerHint( 3.0, 0.2, $\"\", jp ? \"変更できるレジェンドがいません\" : \"No legends available\" )\n"
+ "\t\t\t\t\t\treturn\n\t\t\t\t\t}\n"
+ "\t\t\t\t\tif ( cursor[0] < 0 )\n\t\t\t\t\t\tcursor[0] = 0\n"
+ "\t\t\t\t}\n"
+ "\t\t\t\telse if ( step == 0 )\n\t\t\t\t{\n"
+ "\t\t\t\t\tItemFlavor pick = choices[cursor[0]]\n"
+ "\t\t\t\t\tcursor[0] = -1\n"
+ "\t\t\t\t\tif ( !CharacterClass_GetIsShippingCharacter( pick ) || !ItemFlavor_IsAvailableInPlaylist( pick ) ||\n\t\t\t\t\t\t!IsItemFlavorUnlockedForLoadoutSlot( who, slot, pick ) )\n\t\t\t\t\t{\n"
+ "\t\t\t\t\t\tAddPlayerHint( 2.0, 0.1, $\"\", jp ? \"このレジェンドは選択できません\" : \"Legend unavailable\" )\n"
+ "\t\t\t\t\t\treturn\n\t\t\t\t\t}\n"
+ "\t\t\t\t\tstring nameText = Localize( ItemFlavor_GetLongName( pick ) )\n"
+ "\t\t\t\t\tif ( pick == current )\n\t\t\t\t\t{\n"
+ "\t\t\t\t\t\thint[0] = ( jp ? \"選択中  \" : \"Current  \" ) + nameText\n"
+ "\t\t\t\t\t\tAddPlayerHint( 1.5, 0.1, $\"\", hint[0] )\n"
+ "\t\t\t\t\t\treturn\n\t\t\t\t\t}\n"
+ "\t\t\t\t\tRequestSetItemFlavorLoadoutSlot( who, slot, pick )\n"
+ "\t\t\t\t\tticket[0]++\n\t\t\t\t\tint id = ticket[0]\n\t\t\t\t\tpending[0] = true\n"
+ "\t\t\t\t\thint[0] = jp ? \"変更を確認中…\" : \"Checking selection...\"\n"
+ "\t\t\t\t\tAddPlayerHint( 2.0, 0.0, $\"\", hint[0] )\n"
+ "\t\t\t\t\t// Only a replicated character slot confirms the request. A locked slot can fail silently.\n"
+ "\t\t\t\t\tthread void function() : ( me, levelName, pick, nameText, jp, id, ticket, pending, hint )\n\t\t\t\t\t{\n"
+ "\t\t\t\t\t\tbool applied = false\n"
+ "\t\t\t\t\t\ttry\n\t\t\t\t\t\t{\n"
+ "\t\t\t\t\t\t\tfor ( int n = 0; n < 20 && ticket[0] == id; n++ )\n\t\t\t\t\t\t\t{\n"
+ "\t\t\t\t\t\t\t\twait 0.1\n"
+ "\t\t\t\t\t\t\t\tif ( ticket[0] != id || !IsFullyConnected() || IsLobby() || !IsValid( me ) || me != GetLocalClientPlayer() || GetMapName() != levelName )\n"
+ "\t\t\t\t\t\t\t\t\tbreak\n"
+ "\t\t\t\t\t\t\t\tEHI localWho = LocalClientEHI()\n"
+ "\t\t\t\t\t\t\t\tLoadoutEntry localSlot = Loadout_Character()\n"
+ "\t\t\t\t\t\t\t\tif ( LoadoutSlot_IsReady( localWho, localSlot ) && LoadoutSlot_GetItemFlavor( localWho, localSlot ) == pick )\n\t\t\t\t\t\t\t\t{\n"
+ "\t\t\t\t\t\t\t\t\tapplied = true\n\t\t\t\t\t\t\t\t\tbreak\n\t\t\t\t\t\t\t\t}\n\t\t\t\t\t\t\t}\n"
+ "\t\t\t\t\t\t}\n\t\t\t\t\t\tcatch ( statusError ) {}\n"
+ "\t\t\t\t\t\tif ( ticket[0] != id )\n\t\t\t\t\t\t\treturn\n\t\t\t\t\t\tpending[0] = false\n"
+ "\t\t\t\t\t\tif ( !IsFullyConnected() || IsLobby() || !IsValid( me ) || me != GetLocalClientPlayer() || GetMapName() != levelName )\n"
+ "\t\t\t\t\t\t\treturn\n\t\t\t\t\t\tHidePlayerHint( hint[0] )\n"
+ "\t\t\t\t\t\tif ( applied )\n\t\t\t\t\t\t\thint[0] = jp ? nameText + \" に変更しました\" : \"Changed to \" + nameText\n"
+ "\t\t\t\t\t\telse\n\t\t\t\t\t\t\thint[0] = jp ? \"変更を確認できませんでした。F2 で再確認してください\" : \"Change not confirmed. Check with F2.\"\n"
+ "\t\t\t\t\t\tAddPlayerHint( 3.0, 0.1, $\"\", hint[0] )\n\t\t\t\t\t}()\n"
+ "\t\t\t\t\treturn\n\t\t\t\t}\n"
+ "\t\t\t\telse\n\t\t\t\t\tcursor[0] = ( cursor[0] + step + choices.len() ) % choices.len()\n\n"
+ "\t\t\t\tdeadline[0] = Time() + hintTime\n"
+ "\t\t\t\tstring label = Localize( ItemFlavor_GetLongName( choices[cursor[0]] ) )\n"
+ "\t\t\t\thint[0] = label + ( jp ? \"    左右キーで選択    F2 で決定\" : \"    Left/Right: Select    F2: Confirm\" )\n"
+ "\t\t\t\tAddPlayerHint( hintTime, 0.0, $\"\", hint[0] )\n\t\t\t}\n"
+ "\t\t\tcatch ( err )\n\t\t\t{\n\t\t\t\tcursor[0] = -1\n\t\t\t\tpending[0] = false\n"
+ "\t\t\t\tAddPlayerHint( 3.0, 0.2, $\"\", jp ? \"レジェンドを変更できませんでした\" : \"Could not change legend\" )\n\t\t\t}\n"
+ "\t\t}\n"
+ "\t\tRegisterButtonPressedCallback( KEY_F2, void function( var button ) : ( selectLegend ) { selectLegend( 0 ) } )\n"
+ "\t\tRegisterButtonPressedCallback( KEY_LEFT, void function( var button ) : ( selectLegend ) { selectLegend( -1 ) } )\n"
+ "\t\tRegisterButtonPressedCallback( KEY_RIGHT, void function( var button ) : ( selectLegend ) { selectLegend( 1 ) } )\n"
+ "\t\tRegisterButtonPressedCallback( KEY_F3, void function( var button ) : ( cursor, hint, ticket, pending )\n\t\t{\n"
+ "\t\t\tif ( !IsFullyConnected() || IsLobby() )\n\t\t\t\treturn\n"
+ "\t\t\tif ( cursor[0] >= 0 || pending[0] )\n\t\t\t{\n"
+ "\t\t\t\tcursor[0] = -1\n\t\t\t\tticket[0]++\n\t\t\t\tpending[0] = false\n\t\t\t\tHidePlayerHint( hint[0] )\n\t\t\t}\n"
+ "\t\t\ttry { RunUIScript( \"LoadoutSelectionMenu_OpenLoadoutMenu\", false ) }\n"
+ "\t\t\tcatch ( afKeyLoadoutError ) { ClientCommand( \"apexflow_log match-keys-loadout-error\" ) }\n\t\t} )\n"
+ "\t\tafKeyRoot.apexflowMatchKeys <- true\n\t}\n"
+ "\tAddPlayerHint( 10.0, 0.5, $\"\", keyHint )\n"
+ "}\ncatch ( afKeyError )\n{\n\tClientCommand( \"apexflow_log match-keys-error\" )\n}\n";
}
/// <summary>
/// Writes the match-keys script and appends RoomDuelResults only when the private room's mode
/// starts with duel_. A missing room or mode appends nothing.
/// </summary>
private async Task RunMatchKeys(bool personalWeapons) {
await WaitForInbox();
var wait = lastUiRun.AddSeconds(1) - DateTime.UtcNow; if (wait > TimeSpan.Zero) await Task.Delay(wait);
bool duel = privateRoom != null && (Json.Str(privateRoom,"mode") ?? "").StartsWith("duel_", StringComparison.Ordinal);
File.WriteAllText(Path.Combine(platform,"apexflow_ui_script.txt"),
MatchKeyScript(personalWeapons) + (duel ? RoomDuelResults : ""), Utf8);
await SendScriptRun("apexflow_client_run"); lastUiRun = DateTime.UtcNow;
}
/// <summary>
/// Installs a HUD loop only on the survival_firingrange and apexflow_gg_thunderdome playlists.
/// Every 0.15 s it sets the armor tier bar override from GetShieldTierFromShieldAmount applied to
/// the player's maximum shield. Like the phase-door helper, it retires older loops through a
/// generation counter, and it also stops if the playlist name changes.
/// </summary>
private async Task RunCapacityShieldBar() {
await WaitForInbox();
var wait = lastUiRun.AddSeconds(1) - DateTime.UtcNow; if (wait > TimeSpan.Zero) await Task.Delay(wait);
// Display the shield capacity (maxShield) as its tier, never the current fill.
// Only Gun Game and Firing Range get the capacity override.
// The playlist check runs once, and the loop quits the moment the player leaves the match.
File.WriteAllText(Path.Combine(platform,"apexflow_ui_script.txt"),
"// S30 client presentation for Firing Range and Gun Game. No inventory writes.\n" +
"try\n{\n\tvar afShieldRoot = getroottable()\n" +
"\tint afShieldGeneration = 1\n\tif ( \"apexflowShieldHudGeneration\" in afShieldRoot )\n" +
"\t\tafShieldGeneration = expect int(afShieldRoot.apexflowShieldHudGeneration) + 1\n" +
"\tafShieldRoot.apexflowShieldHudGeneration <- afShieldGeneration\n" +
"\tstring afShieldPlaylist = GetCurrentPlaylistName()\n" +
"\tif ( afShieldPlaylist == \"survival_firingrange\" || afShieldPlaylist == \"apexflow_gg_thunderdome\" )\n\t{\n" +
"\t\tthread void function() : ( afShieldGeneration, afShieldPlaylist )\n\t\t{\n" +
"\t\t\twhile ( IsFullyConnected() && !IsLobby() && GetCurrentPlaylistName() == afShieldPlaylist\n" +
"\t\t\t\t&& expect int(getroottable().apexflowShieldHudGeneration) == afShieldGeneration )\n\t\t\t{\n" +
"\t\t\t\tentity player = GetLocalViewPlayer()\n\t\t\t\tvar frame = GetPilotRui()\n" +
"\t\t\t\tif ( IsValid( player ) && frame != null )\n\t\t\t\t{\n" +
"\t\t\t\t\t// S30 capacity tiers: 50 white, 75 blue, 100 purple, 125 red.\n" +
"\t\t\t\t\t// Use the capacity (not the current fill and not item rarity).\n" +
"\t\t\t\t\tRuiSetInt( frame, \"armorTierBarOverride\", GetShieldTierFromShieldAmount( player.GetShieldHealthMax() ) )\n" +
"\t\t\t\t}\n" +
"\t\t\t\twait 0.15\n" +
"\t\t\t}\n" +
"\t\t}()\n\t}\n}\n" +
"catch( afShieldHudError )\n{\n\tClientCommand(\"apexflow_log shield-hud-start-error\")\n}\n", Utf8);
await SendScriptRun("apexflow_client_run"); lastUiRun = DateTime.UtcNow;
}
/// <summary>
/// Pushes the stored aim rule into the game. A missing rule or missing keys give mouse off, 0 mouse
/// steps and no controller value, which RangeAimScript turns into -1 and 0.000.
/// </summary>
private async Task RunFiringRangeMouseAim() {
var rules=firingRangeRules; bool mouseOn=rules!=null && Json.Bool(rules,"mouseAim")==true; long mouseSteps=rules==null?0:Json.Long(rules,"mouseSteps")??0; long? controller=rules==null?null:Json.Long(rules,"controllerSteps");
// The script is built before the waits, so a rule change made during the wait is not reflected in
// this run.
string script=RangeAimScript(mouseOn,mouseSteps,controller);
await WaitForInbox(); var wait=lastUiRun.AddSeconds(1)-DateTime.UtcNow; if(wait>TimeSpan.Zero) await Task.Delay(wait);
File.WriteAllText(Path.Combine(platform,"apexflow_ui_script.txt"),script,Utf8);
await SendScriptRun("apexflow_client_run"); lastUiRun=DateTime.UtcNow;
}
/// <summary>
/// Runs through RunUiScript instead of the file-and-command path used above. The first block starts
/// a per-frame loop with no exit condition. It sends apexflow_mouse_menu 1 while disconnected or
/// while a menu is open, otherwise 0, and falls back to 1 if the check throws. The second block
/// waits frame by frame for the general firing-range settings panel. It then adds a Y-button Aim
/// Assist footer option to that panel, and to its parent if present; each option sends the
/// firing_range_settings event. That loop stops after adding the options or on any error.
/// Root-table flags keep each loop to a single instance.
/// </summary>
private Task RunFiringRangeSettingsEntry() {
return RunUiScript("try\n{\nvar afGuardRoot = getroottable()\nif ( !( \"apexflowFRMenuGuard\" in afGuardRoot ) )\n{\n"
+ "    afGuardRoot.apexflowFRMenuGuard <- true\n"
+ "    thread void function() : ()\n    {\n"
+ "        while ( true )\n        {\n            WaitFrame()\n"
+ "            try\n            {\n"
+ "                bool blocked = !IsFullyConnected() || GetActiveMenu() != null\n"
+ "                ClientCommand( \"apexflow_mouse_menu \" + ( blocked ? 1 : 0 ) )\n"
+ "            }\n"
+ "            catch ( afMenuGuardError )\n"
+ "            {\n"
+ "                try { ClientCommand( \"apexflow_mouse_menu 1\" ) } catch ( afMenuCommandError ) {}\n"
+ "            }\n"
+ "        }\n"
+ "    }()\n"
+ "}\n"
+ "}\n"
+ "catch ( afMenuSetupError ) {}\n"
+ "try\n"
+ "{\n"
+ "var afRoot = getroottable()\n"
+ "if ( !( \"apexflowFREntry\" in afRoot ) )\n"
+ "{\n"
+ "\tafRoot.apexflowFREntry <- true\n"
+ "\tthread void function() : ()\n"
+ "\t{\n"
+ "\t\tbool done = false\n"
+ "\t\twhile ( !done )\n"
+ "\t\t{\n"
+ "\t\t\tWaitFrame()\n"
+ "\t\t\ttry\n"
+ "\t\t\t{\n"
+ "\t\t\tvar frGeneral = GetPanel( \"FiringRangeSettingsGeneralPanel\" )\n"
+ "\t\t\tif ( frGeneral != null )\n"
+ "\t\t\t{\n"
+ "\t\t\t\tAddPanelFooterOption( frGeneral, RIGHT, BUTTON_Y, true, \"Aim Assist\", \"Aim assist settings\", void function( var p ) : () {\n"
+ "\t\t\t\t\tClientCommand( \"apexflow_event firing_range_settings 0\" )\n"
+ "\t\t\t\t} )\n"
+ "\t\t\t\tvar frParent = GetPanel( \"FiringRangeSettingsPanel\" )\n"
+ "\t\t\t\tif ( frParent != null )\n"
+ "\t\t\t\t\tAddPanelFooterOption( frParent, RIGHT, BUTTON_Y, true, \"Aim Assist\", \"Aim assist settings\", void function( var p ) : () {\n"
+ "\t\t\t\t\t\tClientCommand( \"apexflow_event firing_range_settings 0\" )\n"
+ "\t\t\t\t\t} )\n"
+ "\t\t\t\tdone = true\n"
+ "\t\t\t}\n"
+ "\t\t\t}\n"
+ "\t\t\tcatch ( afEntryError ) { done = true }\n"
+ "\t\t}\n"
+ "\t}()\n"
+ "}\n"
+ "}\ncatch ( afEntrySetupError ) {}\n");
}
/// <summary>
/// True only on the lobby place while not traveling; creating and joining rooms depend on it.
/// </summary>
public bool InLobby{get{return place=="lobby" && !traveling;}}
/// <summary>
/// Snapshot returned after every private action; available is false when no private modes are
/// listed.
/// </summary>
public Dictionary<string,object> LauncherPrivateState() {
return new Dictionary<string,object>{{"available",privateModes.Length>0},{"inLobby",InLobby},{"place",place},{"modes",privateModes},{"room",privateRoom}};
}
/// <summary>
/// Rejects an unknown or null kind, rejects any kind when no private modes exist, and rejects
/// create or join outside the lobby. Each rejection throws a LauncherException with a code before
/// anything is posted.
/// </summary>
public async Task<Dictionary<string,object>> LauncherPrivateAction(string kind, object value) {
if(kind==null || !LauncherPrivateKinds.Contains(kind)) throw new LauncherException("invalid_request",null);
if(privateModes.Length==0) throw new LauncherException("private_unavailable",null);
// Creating and joining a room are lobby operations.
if((kind=="private_create"||kind=="private_join") && !InLobby) throw new LauncherException("private_not_in_lobby",null);
// RoomRequest reshapes the value according to roomProtocol2 before it is posted.
value=RoomRequest(kind,value,roomProtocol2);
var body=new Dictionary<string,object>{{"session",session},{"kind",kind},{"value",value}};
var r=await api.Invoke("/api/launcher/play/event",body); await Apply(r);
// After Apply, the room screen is shown again in the lobby for every kind except private_start,
// and the fresh state is returned.
if(kind!="private_start" && InLobby) await ShowPrivateRoom();
return LauncherPrivateState();
}
/// <summary>
/// The catalog request is posted with a null body.
/// </summary>
public Task<Dictionary<string,object>> PrivateCatalog() { return api.Invoke("/api/launcher/private/catalog",null); }
private string FriendTitle { get { return Text("フレンド","FRIENDS"); } }
/// <summary>
/// Shows a one-button OK dialog under the friends title; the callback ignores the answer.
/// </summary>
private Task FriendNotice(string message) {
return AskInGame(message, _ => Task.CompletedTask, FriendTitle, "OK", "#B_BUTTON_CANCEL", false);
}
/// <summary>
/// Maps a server error code to a bilingual message. An unknown or null code falls through to the
/// generic could-not-send text.
/// </summary>
private string FriendError(string code) {
switch(code){case "too_many_friends":return Text("フレンドの上限に達しています。","You have reached the friend limit.");case "self":return Text("自分自身には申請できません。","You cannot add yourself.");case "not_found":return Text("ユーザーが見つかりませんでした。","No such user.");case "invalid_name":return Text("名前を1〜24文字で入力してください。","Enter 1 to 24 characters.");case "network_error":return Text("サーバーに接続できません。","Could not connect to the server.");default:return Text("申請を送れませんでした。","The request could not be sent.");}
}
}}
