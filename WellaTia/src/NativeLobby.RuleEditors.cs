/*
 * Drives the host's rule editors for a private lobby and a live duel scoreboard feed. Each editor
 * is a chain of prompts. A prompt callback either saves through SavePrivateRule and then runs a
 * continuation, or shows a notice that loops back to the same prompt, and cancelling runs the
 * supplied back action. Rules are read from the cached privateRoom's "rules" object, and the item,
 * legend and weapon catalog is fetched once into privateCatalog and reused. RoomLayout derives
 * team numbering from room fields, while DuelTabFeed turns state snapshots from Receive into a
 * script from Next and expects Delivered after each script is sent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;
using System.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WellaTia {
    internal sealed partial class NativeLobby {
        private static readonly Encoding Utf8=new UTF8Encoding(false);
        /// <summary>
        /// Ordinal comparison, so a kind matches only with exact case.
        /// </summary>
        private static readonly HashSet<string> LauncherPrivateKinds=new HashSet<string>(StringComparer.Ordinal){
            "private_create","private_join","private_leave","private_mode","private_team","private_ready",
            "private_start","private_cancel","private_rule","private_kick","private_move",
            "private_squad_size","private_team_name"};
        /// <summary>
        /// Unlike Utf8, this encoding throws on invalid byte sequences instead of substituting
        /// replacement characters.
        /// </summary>
        private static readonly Encoding StrictUtf8=new UTF8Encoding(false,true);
        /// <summary>
        /// Private-room modes in which CanChooseTdmWeapons permits picking a loadout.
        /// </summary>
        private static readonly string[] TdmWeaponModes=new[]{
            "btdm_thunderdome","tdm_thunderdome","tdm_skulltown","duel_thunderdome",
            "duel_tidal_lock","duel_kiln_yard","duel_frost_relay","duel_verdant_hall",
            "tdm_cinder_quarry"};
        /// <summary>
        /// Non-duel modes that RoomDestination still routes to DuelTabDestination.
        /// </summary>
        private static readonly string[] CustomTdmMapModes=new[]{"tdm_cinder_quarry"};
        private static readonly string[] MatchKeyPlaces=new[]{
            "private_tdm_thunderdome","private_tdm_skulltown","private_btdm_thunderdome"};
        private static readonly string[] LoadoutSlots=new[]{"primary","secondary"};
        private static readonly Dictionary<string, string> LoadoutIcons=new Dictionary<string, string>(StringComparer.Ordinal) {
            {"mp_weapon_rspn101","rui/weapon_icons/r5/weapon_r301"},
            {"mp_weapon_vinson","rui/weapon_icons/r5/weapon_flatline"},
            {"mp_weapon_energy_ar","rui/weapon_icons/r5/weapon_energy_ar"},
            {"mp_weapon_hemlok","rui/weapon_icons/r5/weapon_hemlock"},
            {"mp_weapon_nemesis","rui/weapon_icons/r5/weapon_nemesis"},
            {"mp_weapon_r97","rui/weapon_icons/r5/weapon_r97"},
            {"mp_weapon_alternator_smg","rui/weapon_icons/r5/weapon_alternator"},
            {"mp_weapon_volt_smg","rui/weapon_icons/r5/weapon_volt"},
            {"mp_weapon_car","rui/weapon_icons/r5/weapon_car"},
            {"mp_weapon_pdw","rui/weapon_icons/r5/weapon_prowler"},
            {"mp_weapon_lmg","rui/weapon_icons/r5/weapon_spitfire"},
            {"mp_weapon_esaw","rui/weapon_icons/r5/weapon_devotion"},
            {"mp_weapon_lstar","rui/weapon_icons/r5/weapon_lstar"},
            {"mp_weapon_dragon_lmg","rui/weapon_icons/r5/weapon_dragon"},
            {"mp_weapon_shotgun","rui/weapon_icons/r5/weapon_eva8"},
            {"mp_weapon_mastiff","rui/weapon_icons/r5/weapon_mastiff"},
            {"mp_weapon_energy_shotgun","rui/weapon_icons/r5/weapon_peacekeeper"},
            {"mp_weapon_shotgun_pistol","rui/weapon_icons/r5/weapon_mozambique"},
            {"mp_weapon_g2","rui/weapon_icons/r5/weapon_g7"},
            {"mp_weapon_3030","rui/weapon_icons/r5/weapon_3030repeater"},
            {"mp_weapon_doubletake","rui/weapon_icons/r5/weapon_triple_take"},
            {"mp_weapon_bow","rui/weapon_icons/r5/weapon_bow"},
            {"mp_weapon_dmr","rui/weapon_icons/r5/weapon_longbow"},
            {"mp_weapon_sentinel","rui/weapon_icons/r5/weapon_sentinel"},
            {"mp_weapon_defender","rui/weapon_icons/r5/weapon_charge_rifle"},
            {"mp_weapon_sniper","rui/weapon_icons/r5/weapon_sniper"},
            {"mp_weapon_semipistol","rui/weapon_icons/r5/weapon_p2020"},
            {"mp_weapon_autopistol","rui/weapon_icons/r5/weapon_r45"},
            {"mp_weapon_wingman","rui/weapon_icons/r5/weapon_wingman"}};
        /// <summary>
        /// Null when not in a private room; RoomRules, CanEditPrivateRules, CanChooseTdmWeapons and
        /// PersonalLoadout all branch on it.
        /// </summary>
        private Dictionary<string,object> privateRoom;
        /// <summary>
        /// Catalog cache shared by the rule editors and the weapon picker; it is filled on first
        /// use and then reused.
        /// </summary>
        private Dictionary<string,object> privateCatalog;
        /// <summary>
        /// Loadout used outside a private room, for queued duels.
        /// </summary>
        private Dictionary<string,object> queueLoadout;

        /// <summary>
        /// Falls back to a two-team layout (SquadSize 0, 2 teams, observer team 3) unless the room
        /// fields match the squad shape or the duel shape exactly.
        /// </summary>
        internal sealed class RoomLayout {
            internal readonly int Teams,Players,Observer,Spectators,SquadSize;
            internal bool SoloDuel=>SquadSize==1;
            internal bool CanChangeSquadSize=>SquadSize==2 || SquadSize==3;
            internal RoomLayout(Dictionary<string,object> room){
                string mode=Json.Str(room,"mode")??"";
                int width=(int)(Json.Long(room,"squadSize")??0);
                // Squad shape example: mode "br_x" with squadSize 3, teamCount 20 and observerTeam
                // 31 gives 20 teams of 3 and 60 players; teamCount 21 would fall back to the
                // default layout.
                bool squadMatch=mode.StartsWith("br_",StringComparison.Ordinal) &&
                    (width==2||width==3) && Json.Long(room,"teamCount")==60/width &&
                    Json.Long(room,"observerTeam")==31;
                bool duel=mode.StartsWith("duel_",StringComparison.Ordinal) &&
                    Json.Long(room,"roomProtocol")==2 && width==1 &&
                    Json.Long(room,"teamCount")==12 && Json.Long(room,"observerTeam")==13 &&
                    Json.Long(room,"capacity")==12;
                SquadSize=squadMatch || duel ? width : 0;
                Teams=squadMatch ? 60/width : duel ? 12 : 2;
                Observer=squadMatch ? 31 : duel ? 13 : 3;
                long? capacity=Json.Long(room,"capacity");
                // Player-count fallback: 6 for duel modes other than duel_thunderdome, otherwise
                // 8.
                int roomLimit=mode.StartsWith("duel_",StringComparison.Ordinal) &&
                    mode!="duel_thunderdome"?6:8;
                // Capacity is accepted only when it is 6, 8 or 12; for example, duel_tidal_lock
                // with capacity 10 gives 6 players.
                Players=squadMatch ? 60 : capacity==6 || capacity==8 || capacity==12
                    ? (int)capacity.Value : roomLimit;
                bool observersAllowed=Json.Bool(room,"observersAllowed")!=false;
                // A missing observersAllowed counts as allowed; maxSpectators defaults to 4 and is
                // clamped to 0..10.
                Spectators=observersAllowed ? (int)Math.Min(10L,Math.Max(0L,Json.Long(room,"maxSpectators")??4L)) : 0;
            }
            /// <summary>
            /// Maps UI 0 to API 0, UI 1 to the observer team and UI 2..Teams+1 to ui-1, and returns
            /// -1 otherwise. With 2 teams, UI 3 maps to 2 and UI 4 maps to -1.
            /// </summary>
            internal int ApiTeam(int ui)=>ui==1?Observer:ui==0?0:ui<2||ui>Teams+1?-1:ui-1;
            /// <summary>
            /// Inverse of ApiTeam; the observer check comes first, and any other value outside
            /// 1..Teams maps to UI 0.
            /// </summary>
            internal int UiTeam(int api)=>api==Observer?1:api<1||api>Teams?0:api+1;
            /// <summary>
            /// Team numbers in order, then the observer team and 0 when spectators are allowed; for
            /// a two-team room with spectators this gives [1,2,3,0].
            /// </summary>
            internal int[] Destinations()=>Enumerable.Range(1,Teams)
                .Concat(Spectators>0 ? new[]{Observer,0} : new[]{0}).ToArray();
        }

        /// <summary>
        /// Blank input resets only the controller strength; a blank mouse entry fails validation
        /// and reprompts.
        /// </summary>
        private Task EditAimStrength(bool mouse){
            Func<Task> back=mouse?(Func<Task>)ShowMouseRules:ShowAimRules;
            long? current=Json.Long(RoomRules,mouse?"mouseSteps":"controllerSteps");
            string prompt=(mouse?Text("キーマウの強度","Mouse strength"):
                Text("コントローラーの強度","Controller strength"))+"\n"+Text("現在 ","Current ")+
                (current.HasValue ? Strength(current.Value) : Text("モード標準","Mode default"))+"\n"+
                Text("0から10まで、0.25刻みで入力してください。","Enter 0 to 10 in steps of 0.25.");
            if(!mouse) prompt+="\n"+Text("空欄でモード標準に戻します。","Leave blank to restore the mode default.");
            return PrivateText(prompt,value=>{
                // resetController makes SaveAimRule send a null value, which restores the mode
                // default.
                if(!mouse && string.IsNullOrWhiteSpace(value))
                    return SaveAimRule(back,null,null,null,true);
                int steps;
                // Invalid input shows a notice and then reopens this same editor with the same
                // device.
                return TryAimSteps(value,out steps)
                    ? SaveAimRule(back,null,mouse?(int?)steps:null,!mouse?(int?)steps:null)
                    : RuleNotice(Text("0から10まで、0.25刻みで入力してください。",
                        "Enter a value from 0 to 10 in steps of 0.25."),()=>EditAimStrength(mouse));
            },back,null);
        }

        /// <summary>
        /// Always sends the whole aim rule, filling each unspecified field from the current rules
        /// (mouse false and mouseSteps 0 when absent). Setting mouse steps to 8 therefore keeps the
        /// existing controllerSteps.
        /// </summary>
        private Task SaveAimRule(Func<Task> next,bool? mouseEnabled=null,int? mouseSteps=null,
                int? controllerSteps=null,bool resetController=false){
            Dictionary<string,object> rules=RoomRules;
            return SavePrivateRule(new Dictionary<string,object>{
                {"kind","aim"},
                {"mouse",mouseEnabled ?? Json.Bool(rules,"mouseAim")==true},
                {"mouseSteps",mouseSteps ?? Json.Long(rules,"mouseSteps") ?? 0L},
                {"value",resetController ? null :
                    (long?)controllerSteps ?? Json.Long(rules,"controllerSteps")}},next);
        }

        /// <summary>
        /// Users who cannot edit rules are sent to the read-only rules view.
        /// </summary>
        private async Task ShowCatalogRules(){
            if(!CanEditPrivateRules){
                await ShowPrivateRules();
                return;
            }
            // The catalog is fetched only when not already cached; the filter lets session_expired
            // errors propagate to the caller.
            try{ privateCatalog = privateCatalog ?? await api("/api/launcher/private/catalog",null); }
            catch(LauncherException error) when(error.Code!="session_expired"){
                await RuleNotice(PrivateError(error.Code),ShowPrivateRules);
                return;
            }
            await PrivateDialog(Text("名前やIDで検索して、個別にルールを変更できます。",
                "Search by name or ID to change individual rules."),Text("アイテム","Items"),
                Text("レジェンド","Legends"),SearchCatalog,ShowPrivateRules);
        }

        /// <summary>
        /// The query is trimmed and results always open at page 0.
        /// </summary>
        private Task SearchCatalog(bool items){
            return PrivateText((items ? Text("アイテム検索","Search items") :
                Text("レジェンド検索","Search legends"))+"\n"+Text(
                "名前、ID、カテゴリの一部を入力してください。空欄は全件です。",
                "Enter part of a name, ID or category. Leave blank to show all."),
                query=>ShowCatalogPage(items,query.Trim(),0),ShowCatalogRules,null);
        }

        /// <summary>
        /// Legends show the catalog name or the bare id; items show "name · id", or the id alone
        /// when there is no name.
        /// </summary>
        private string CatalogLabel(bool items,string id){
            if(!items) return Json.Str(Json.Obj(privateCatalog,"legends"),id) ?? id;
            string name=Json.Str(Json.Obj(privateCatalog,"itemNames"),id);
            return string.IsNullOrEmpty(name) ? id : name+" · "+id;
        }

        /// <summary>
        /// Lists matches three per page; the answer reopens this page, moves pages, restarts the
        /// search or opens one entry.
        /// </summary>
        private Task ShowCatalogPage(bool items,string query,int page){
            Dictionary<string,object> entries=Json.Obj(privateCatalog,items?"items":"legends");
            // Matches on id, label or raw entry value, case-insensitively; an empty query matches
            // everything. Exact id or name matches sort first because false sorts before true;
            // item searches then prefer shorter ids, then label, then id.
            string[] matches=entries.Keys.Where(id=>id.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0 ||
                    CatalogLabel(items,id).IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0 ||
                    (Json.Str(entries,id)??"").IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0)
                .OrderBy(id=>!id.Equals(query,StringComparison.OrdinalIgnoreCase) &&
                    !(Json.Str(Json.Obj(privateCatalog,items?"itemNames":"legends"),id) ?? "")
                    .Equals(query,StringComparison.OrdinalIgnoreCase)).ThenBy(id=>items && query.Length>0?id.Length:0)
                .ThenBy(id=>CatalogLabel(items,id),StringComparer.OrdinalIgnoreCase)
                .ThenBy(id=>id,StringComparer.Ordinal).ToArray();
            if(matches.Length==0) return RuleNotice(Text("一致する項目がありません。","No matching entries."),
                ()=>SearchCatalog(items));
            // Ceiling division: 7 matches give 3 pages, and the last page shows one entry.
            int pages=(matches.Length+CatalogPageSize-1)/CatalogPageSize;
            string[] visible=matches.Skip(page*CatalogPageSize).Take(CatalogPageSize).ToArray();
            // Items without a stored weight are displayed as 100%.
            Dictionary<string,object> weights=Json.Obj(RoomRules,"itemWeights");
            object[] banned=Json.Arr(RoomRules,"bannedLegends") ?? new object[0];
            string[] lines=visible.Select((id,i)=>(i+1)+"  "+CatalogLabel(items,id)+
                (items ? "  "+(Json.Long(weights,id) ?? 100L)+"％" :
                    banned.Contains(id) ? Text("  禁止","  Banned") : "")).ToArray();
            return PrivateText((page+1)+" / "+pages+"  "+Text("番号で選択。N 次、P 前、S 検索。",
                "Enter a number. N next, P previous, S search.")+"\n"+string.Join("\n",lines),answer=>{
                // FormKC folds full-width letters and digits to ASCII, so full-width N or 2 are
                // accepted.
                string input=answer.Trim().Normalize(NormalizationForm.FormKC).ToLowerInvariant();
                if(input=="s") return SearchCatalog(items);
                // Paging wraps around: N on the last page goes to page 0, and P on page 0 goes to
                // the last page.
                if(input=="n") return ShowCatalogPage(items,query,(page+1)%pages);
                if(input=="p") return ShowCatalogPage(items,query,(page+pages-1)%pages);
                int index;
                // NumberStyles.None rejects signs and whitespace; only numbers shown on this page
                // are accepted.
                return int.TryParse(input,NumberStyles.None,CultureInfo.InvariantCulture,out index) &&
                        index>=1 && index<=visible.Length
                    ? EditCatalogEntry(items,visible[index-1],()=>ShowCatalogPage(items,query,page))
                    : RuleNotice(Text("画面に表示された番号を入力してください。",
                        "Enter a number shown on the screen."),()=>ShowCatalogPage(items,query,page));
            },ShowCatalogRules,null);
        }

        /// <summary>
        /// Legends get a ban/allow choice, and items get a drop weight from 0 to 1000; both return
        /// to back after saving or cancelling.
        /// </summary>
        private Task EditCatalogEntry(bool items,string id,Func<Task> back){
            string label=CatalogLabel(items,id);
            // The dialog's boolean answer is saved directly as the legend's banned value.
            if(!items)
                return PrivateDialog(label+"\n"+(((Json.Arr(RoomRules,"bannedLegends") ?? new object[0]).Contains(id))?
                    Text("現在は使用禁止","Currently banned") : Text("現在は使用可能","Currently allowed")),
                    Text("使用禁止","Ban"),Text("使用を許可","Allow"),ban=>SavePrivateRule(
                    new Dictionary<string,object>{{"kind","legend"},{"ref",id},{"value",ban}},back),back);
            return PrivateText(label+"\n"+Text("現在 ",
                "Current ")+(Json.Long(Json.Obj(RoomRules,"itemWeights"),id) ?? 100)+"％\n"+Text(
                "0から1000までの整数。0は出現禁止、100が標準です。",
                "Enter 0 to 1000. Zero blocks drops, 100 is standard."),input=>{
                int weight;
                // Validation failure reopens this entry editor with the same back action.
                return int.TryParse(input.Trim().Normalize(NormalizationForm.FormKC),NumberStyles.None,CultureInfo.InvariantCulture,out weight) && weight>=0 && weight<=1000
                    ? SavePrivateRule(new Dictionary<string,object>{{"kind","item"},{"ref",id},{"value",weight}},back)
                    : RuleNotice(Text("0から1000までの整数を入力してください。",
                        "Enter a whole number from 0 to 1000."),()=>EditCatalogEntry(items,id,back));
            },back,null);
        }
        /// <summary>
        /// Duel modes and custom TDM maps share one destination; other modes become "private_" plus
        /// the mode, and a null mode gives "private_".
        /// </summary>
        private static string RoomDestination(string mode){
            return mode!=null && (mode.StartsWith("duel_",StringComparison.Ordinal) ||
                Array.IndexOf(CustomTdmMapModes,mode)>=0) ? DuelTabDestination : "private_"+mode;
        }

        /// <summary>
        /// Never allowed while traveling. In a room, the mode must be a weapon mode and the place
        /// must be the lobby or the room's destination. Without a room, a queue loadout must exist
        /// and the place must be the duel destination.
        /// </summary>
        private bool CanChooseTdmWeapons {
            get{
                return !traveling && (privateRoom!=null
                    ? Array.IndexOf(TdmWeaponModes,Json.Str(privateRoom,"mode"))>=0 &&
                        (place=="lobby" || place==RoomDestination(Json.Str(privateRoom,"mode")))
                    : queueLoadout!=null && place==DuelTabDestination);
            }
        }

        /// <summary>
        /// Also refetches when a cached catalog lacks weaponChoices, replacing the whole cache.
        /// </summary>
        private async Task EnsureWeaponCatalog(){
            if(privateCatalog==null || Json.Arr(privateCatalog,"weaponChoices")==null)
                privateCatalog=await api("/api/launcher/private/catalog",null);
        }

        /// <summary>
        /// Entries that are not objects are dropped; the result is empty when there is no catalog.
        /// </summary>
        private Dictionary<string,object>[] WeaponGroups {
            get {
                return ((privateCatalog==null ? null : Json.Arr(privateCatalog,"weaponChoices")) ?? new object[0])
                    .OfType<Dictionary<string,object>>().ToArray();
            }
        }

        /// <summary>
        /// In English, falls back to the Japanese name when englishName is missing.
        /// </summary>
        private string ChoiceName(Dictionary<string,object> row){
            return (japanese ? Json.Str(row,"name") : Json.Str(row,"englishName")) ?? Json.Str(row,"name");
        }

        private Dictionary<string,object> PersonalLoadout=>
            privateRoom!=null ? Json.Obj(privateRoom,"loadout") : queueLoadout;

        private Task RunTdmWeaponEntry(){ return InstallCards(false); }

        private Task ShowTdmWeapons(){ return InstallCards(true); }

        /// <summary>
        /// Builds a three-element list for barrel, mag and grip in that order, each written as "$"
        /// plus Sq of the part; null data still yields three entries.
        /// </summary>
        internal static string PartIcons(Dictionary<string, object> data) {
            string list = "[";
            string[] parts = { "barrel", "mag", "grip" };
            for (int i = 0; i < parts.Length; i++) {
                if(i>0) list+=",";
                string part = parts[i];
                list += "$" + Sq(data == null ? null : Json.Str(data, part));
            }
            return list + "]";
        }
        /// <summary>
        /// Binds to the first gateway instance and match context it accepts; any later change
        /// retires the feed permanently.
        /// </summary>
        internal sealed class DuelTabFeed {
            private string instanceId, context, latest, sent;
            private DateTime receivedAt, sentAt;
            private bool installed, retired;
            internal DuelTabFeed(string instance){ instanceId=instance; }
            /// <summary>
            /// Walks by code point and examines at most 32, counting dropped ones. It keeps
            /// surrogate pairs whole and drops control, format, separator and lone-surrogate
            /// characters and the listed punctuation; an empty result becomes "Player " plus the
            /// id.
            /// </summary>
            internal static string DisplayName(string name,int id){
                var clean=new StringBuilder();
                for(int j=0,o=0;j<name.Length && o<32;o++){
                    int start=j; char head=name[j++];
                    if(char.IsHighSurrogate(head) && j<name.Length && char.IsLowSurrogate(name[j])) j++;
                    var category=char.GetUnicodeCategory(name,start);
                    if(!char.IsControl(head) && "\"\\%~#<>[]{};^$`".IndexOf(head)<0 &&
                            category!=UnicodeCategory.Format && category!=UnicodeCategory.Surrogate &&
                            category!=UnicodeCategory.LineSeparator && category!=UnicodeCategory.ParagraphSeparator)
                        clean.Append(name,start,j-start);
                }
                string value=clean.ToString().Trim();
                return value.Length==0?"Player "+id.ToString(CultureInfo.InvariantCulture):value;
            }
            /// <summary>
            /// All-or-nothing: returns null for no rows, more than 12 rows, or any invalid row.
            /// </summary>
            internal static string Values(object[] rows){
                if(rows==null || rows.Length==0 || rows.Length>12) return null;
                var ids=new HashSet<int>();
                var values=new List<Tuple<int,string,int>>();
                foreach(object value in rows){
                    var row=value as Dictionary<string,object>;
                    long id=Json.Long(row,"id") ?? -1;
                    long tabKills=Json.Long(row,"kills") ?? -1;
                    string name=Json.Str(row,"name");
                    // Ids must be 1..128 and unique, kills 0..9999, and names non-blank and at
                    // most 64 characters.
                    if(id<1 || id>128 || !ids.Add((int)id) || tabKills<0 || tabKills>9999 ||
                            string.IsNullOrWhiteSpace(name) || name.Length>64) return null;
                    values.Add(Tuple.Create((int)id,DisplayName(name,(int)id),(int)tabKills));
                }
                // Kills descending, then id ascending: (5,3 kills), (2,3 kills), (9,7 kills) order
                // as 9, 2, 5.
                Tuple<int,string,int>[] sorted=values.OrderByDescending(e=>e.Item3)
                    .ThenBy(e=>e.Item1).ToArray();
                // Emits parallel name and kill arrays plus a refresh timestamp, one assignment per
                // line.
                return "getroottable().afTabNames <- ["+string.Join(",",
                        sorted.Select(e=>Sq(e.Item2)))+
                    "]\ngetroottable().afTabKills <- ["+string.Join(",",sorted.Select(e=>
                        e.Item3.ToString(CultureInfo.InvariantCulture)))+
                    "]\ngetroottable().afTabRefresh <- Time()\n";
            }
            /// <summary>
            /// Clears latest first, so a rejected snapshot leaves nothing pending to send.
            /// </summary>
            internal void Receive(Dictionary<string,object> state,DateTime now){
                latest=null;
                string instance=Json.Str(state,"gatewayInstance");
                if(retired || Json.Str(state,"destination")!=DuelTabDestination ||
                        Json.Bool(state,"gatewayReady")!=true || string.IsNullOrEmpty(instance)) return;
                Dictionary<string,object> match=Json.Obj(state,"privateMatch");
                string mode=Json.Str(match,"mode");
                Dictionary<string,object> queue=Json.Obj(state,"duelQueue");
                bool queueRunning=Json.Bool(queue,"running")==true;
                // "queue" when there is no private match and the queue is running; mode/code for a
                // running duel match while the queue is idle; otherwise null.
                string marker=match==null && queueRunning ? "queue" :
                    !queueRunning && Json.Bool(match,"running")==true && mode!=null &&
                    mode.StartsWith("duel_",StringComparison.Ordinal)
                    ? mode+"/"+Json.Str(match,"code") : null;
                if(marker==null || instanceId!=null && instanceId!=instance || context!=null && context!=marker)
                { retired=true; return; }
                instanceId=instance; context=marker;
                // Invalid scores leave latest null, but the gateway and context binding still take
                // effect.
                latest=Values(Json.Arr(state,"duelScores")); receivedAt=now;
            }
            /// <summary>
            /// Returns null unless the snapshot was received at most 2 seconds ago and install is
            /// non-blank. The same script is not repeated within 3 seconds of its send: sent at t,
            /// it is refused at t+1s and resent at t+3s.
            /// </summary>
            internal string Next(DateTime now,string install){
                if(latest==null || retired || now<receivedAt || now-receivedAt>TimeSpan.FromSeconds(2) ||
                        latest==sent && now-sentAt<TimeSpan.FromSeconds(3) ||
                        string.IsNullOrWhiteSpace(install)) return null;
                // The install text is appended only until the first Delivered call.
                string script="try {\n"+
                    "if ( IsFullyConnected() && !IsLobby() && GetCurrentPlaylistVarInt( "+
                        "\"apexflow_private_duel\", 0 ) == 1 )\n{\n"+latest+
                    (installed?"":install+"\n")+"}\n"+
                    "} catch ( afTabUpdateError ) { ClientCommand( \"apexflow_log duel-tab-update-error\" ) }\n";
                // Scripts over 65535 UTF-8 bytes are not returned.
                return Encoding.UTF8.GetByteCount(script)<=65535 ? script : null;
            }
            /// <summary>
            /// Call after sending Next's result; clearing latest means a fresh Receive is needed
            /// before anything else is sent.
            /// </summary>
            internal void Delivered(DateTime at){ installed=true; sent=latest; sentAt=at; latest=null; }
        }
    }
}
