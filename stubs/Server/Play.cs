/*
 * Part of the server stand-in: stands in for the game service's play side. It reserves play
 * sessions (/api/launcher/play), keeps each session's lobby state (heartbeat, event, leave): the
 * destination its game travels to, private rooms shared between accounts, firing-range aim rules,
 * the 1v1 queue; serves a small private-room catalog of its own and accepts diagnostics uploads.
 * Everything is kept in memory; the lobby's game servers are not rebuilt, so a destination's
 * gateway is ready at once and duel kill counts stay 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace StubServer
{
    internal static partial class Server
    {
        static void StartPlay() { Play.Start(); }

        /// <summary>The account and the other members of its party.</summary>
        public static IEnumerable<Account> PartyMembers(Account account)
        {
            var party = PartyOf(account);
            return new[] { account }.Concat(party == null ? new Account[0] : party.Members.Where(id => id != account.Id).Select(ById).Where(a => a != null));
        }
    }

    internal static class Play
    {
        /// <summary>A refused request: its error code and HTTP status.</summary>
        sealed class Refusal : Exception { public readonly int Status; public Refusal(int status, string code) : base(code) { Status = status; } }

        sealed class Session
        {
            public string Id, Uid, Place = "lobby", Instance, Playlist;
            public Account Account;
            public DateTime Seen;
            public Room Room;
            public int Team;
            public bool Ready;
            /// <summary>The players of the 1v1 queue match this session is in, or null.</summary>
            public List<Session> Duel;
            public readonly Dictionary<string, object> Loadout = new Dictionary<string, object>();
        }

        sealed class Room
        {
            public string Code, Mode;
            public int Protocol, SquadSize = 3;
            public bool Running;
            public Session Host;
            public readonly List<Session> Members = new List<Session>();
            public readonly Dictionary<string, object> TeamNames = new Dictionary<string, object>();
            public readonly Dictionary<string, object> Rules = new Dictionary<string, object>
                { { "mouseAim", false }, { "mouseSteps", 0L }, { "controllerSteps", null }, { "itemWeights", new Dictionary<string, object>() }, { "bannedLegends", new List<string>() } };
        }

        // What this server offers; the names are those the launcher's own lists know.
        static readonly string[] PrivateModes = { "tdm_thunderdome", "btdm_thunderdome", "tdm_skulltown", "gg_thunderdome", "duel_thunderdome", "duel_tidal_lock", "tdm_cinder_quarry", "br_worlds_edge" };
        static readonly string[] ExplorationModes = { "explore_kings_canyon", "explore_worlds_edge", "explore_olympus" };
        static readonly string[] RangeModes = { "firing_range_classic" };
        const string DuelMode = "duel_thunderdome", DuelPlace = "private_tdm_thunderdome";
        const int RoomProtocol = 2, Spectators = 4, GamePort = 37015;
        static readonly TimeSpan Idle = TimeSpan.FromSeconds(120);
        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        static readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();
        static readonly List<Session> DuelWaiting = new List<Session>();
        /// <summary>Firing-range aim rules by account id; they outlive a session.</summary>
        static readonly Dictionary<string, Dictionary<string, object>> RangeRules = new Dictionary<string, Dictionary<string, object>>();
        static readonly HashSet<string> Diagnostics = new HashSet<string>();
        static readonly Dictionary<string, object> Catalog = BuildCatalog();

        public static void Start()
        {
            Server.Route("POST /api/launcher/play", Authed(Reserve));
            Server.Route("POST /api/launcher/play/heartbeat", Authed((account, body) => State(Find(account, body))));
            Server.Route("POST /api/launcher/play/event", Authed((account, body) => Event(Find(account, body), body)));
            Server.Route("POST /api/launcher/play/leave", Authed((account, body) => { End(Find(account, body)); return new Dictionary<string, object>(); }));
            Server.Route("GET /api/launcher/private/catalog", Authed((account, body) => Catalog));
            Server.Route("POST /api/launcher/diagnostics", Authed(Diagnose));
            Server.Playing = account => Sessions.Values.Any(s => s.Account.Id == account.Id);
        }

        static Func<Request, Reply> Authed(Func<Account, Dictionary<string, object>, object> handler)
        {
            return request =>
            {
                var account = Server.ByToken(request.Token);
                if (account == null) return Reply.Error(401, "unauthorized");
                // Sessions whose game stopped calling are ended, which frees their room seats.
                foreach (var idle in Sessions.Values.Where(s => DateTime.UtcNow - s.Seen > Idle).ToList()) End(idle);
                try { return Reply.Ok(handler(account, request.Body)); }
                catch (Refusal refusal) { return Reply.Error(refusal.Status, refusal.Message); }
            };
        }

        static Refusal Refuse(string code) { return new Refusal(code.StartsWith("private_", StringComparison.Ordinal) ? 409 : 400, code); }

        static object Reserve(Account account, Dictionary<string, object> body)
        {
            var session = new Session { Id = Server.Hex(16), Account = account, Uid = account.Uid(), Instance = Server.Hex(8), Seen = DateTime.UtcNow };
            Sessions[session.Id] = session;
            return new Dictionary<string, object>
            {
                { "session", session.Id }, { "lobby", Number(body, "lobbyProtocol") == 1 }, { "name", account.Name },
                { "nucleusId", session.Uid }, { "endpoint", "127.0.0.1:" + GamePort }, { "destination", session.Place },
                { "privateModes", PrivateModes }, { "privateRoomProtocol", RoomProtocol }, { "explorationModes", ExplorationModes },
                { "rangeModes", RangeModes }, { "duelQueueEnabled", true }, { "traceId", Server.Hex(16) }, { "serverTimeMs", Now() },
            };
        }

        /// <summary>The caller's own session named in the body; any other is expired.</summary>
        static Session Find(Account account, Dictionary<string, object> body)
        {
            Session session;
            if (!Sessions.TryGetValue(Text(body, "session") ?? "", out session) || session.Account.Id != account.Id)
                throw new Refusal(410, "session_expired");
            session.Seen = DateTime.UtcNow;
            return session;
        }

        static void End(Session session)
        {
            LeaveDuel(session);
            if (session.Room != null) Leave(session);
            Sessions.Remove(session.Id);
        }

        static object Event(Session session, Dictionary<string, object> body)
        {
            object value = Get(body, "value");
            var kind = Text(body, "kind");
            if (kind == "selected") Select(session, Text(body, "playlist") ?? value as string ?? "");
            else if (kind == "cancel") Return(session);
            else if (kind == "firing_range_rule") Aim(Rules(session.Account), value as Dictionary<string, object>, "invalid_request");
            else if (kind == "private_loadout") Loadout(session, value as Dictionary<string, object>);
            else if (kind != null && kind.StartsWith("private_", StringComparison.Ordinal)) Private(session, kind, value);
            else throw Refuse("invalid_request");
            return State(session);
        }

        /// <summary>A lobby playlist "-af_&lt;mode&gt;-0": a range or map travels there, the duel tile queues.</summary>
        static void Select(Session session, string playlist)
        {
            var mode = Regex.Match(playlist, "^-af_([a-z_]+)-0$").Groups[1].Value;
            if (session.Place != "lobby") throw Refuse("invalid_request");
            if (mode == "firing_range" || RangeModes.Contains(mode) || ExplorationModes.Contains(mode)) Travel(session, mode, Server.Hex(8));
            else if (mode == DuelMode) { if (!DuelWaiting.Contains(session)) DuelWaiting.Add(session); }
            else throw Refuse("invalid_request");
            session.Playlist = playlist;
            if (DuelWaiting.Count < 2) return;
            // Two waiting players make a match: both travel to the duel server.
            var match = DuelWaiting.Take(2).ToList(); var instance = Server.Hex(8);
            foreach (var player in match) { Travel(player, DuelPlace, instance); player.Duel = match; }
        }

        static void Travel(Session session, string place, string instance)
        {
            LeaveDuel(session);
            session.Place = place; session.Instance = instance;
        }

        static void LeaveDuel(Session session)
        {
            DuelWaiting.Remove(session);
            if (session.Duel != null) session.Duel.Remove(session);
            session.Duel = null;
        }

        /// <summary>Back to the lobby; a running room whose members are all back is over.</summary>
        static void Return(Session session)
        {
            LeaveDuel(session);
            if (session.Place != "lobby") Travel(session, "lobby", Server.Hex(8));
            var room = session.Room;
            if (room != null && room.Running && room.Members.All(m => m.Place == "lobby")) room.Running = false;
        }

        static object State(Session session)
        {
            var room = session.Room;
            bool duelRoom = room != null && room.Running && room.Mode.StartsWith("duel_", StringComparison.Ordinal) && session.Place == DuelPlace;
            var scores = (session.Duel ?? (duelRoom ? room.Members.Where(m => m.Team != Layout(room)[2]).ToList() : new List<Session>()))
                .Select((player, i) => new Dictionary<string, object> { { "id", i + 1 }, { "kills", 0 }, { "name", player.Account.Name } }).ToArray();
            return new Dictionary<string, object>
            {
                { "destination", session.Place }, { "gatewayReady", true }, { "gatewayInstance", session.Instance },
                { "partyState", new Dictionary<string, object> { { "me", session.Uid }, { "playlist", session.Playlist }, { "members", Server.PartyMembers(session.Account)
                    .Select(a => new Dictionary<string, object> { { "uid", a.Uid() }, { "ready", DuelWaiting.Any(s => s.Account.Id == a.Id) }, { "name", a.Name } }).ToArray() } } },
                { "privateMatch", room == null ? null : RoomState(room, session) }, { "privateRoomProtocol", RoomProtocol },
                { "firingRangeRules", Rules(session.Account) }, { "explorationModes", ExplorationModes }, { "rangeModes", RangeModes },
                { "duelQueueEnabled", true },
                { "duelQueue", DuelWaiting.Contains(session) ? new Dictionary<string, object> { { "running", false }, { "waiting", DuelWaiting.Count }, { "needed", 2 } }
                    : session.Duel != null ? new Dictionary<string, object> { { "running", true }, { "waiting", 2 }, { "needed", 2 }, { "loadout", session.Loadout } } : null },
                { "duelScores", scores },
            };
        }

        static Dictionary<string, object> Rules(Account account)
        {
            if (!RangeRules.TryGetValue(account.Id, out var rules))
                RangeRules[account.Id] = rules = new Dictionary<string, object> { { "mouseAim", false }, { "mouseSteps", 0L }, { "controllerSteps", null } };
            return rules;
        }

        /// <summary>Squad size, team count, observer team and player capacity, as the launcher's RoomLayout reads them.</summary>
        static int[] Layout(Room room)
        {
            if (room.Mode.StartsWith("br_", StringComparison.Ordinal)) return new[] { room.SquadSize, 60 / room.SquadSize, 31, 60 };
            bool duel = room.Mode.StartsWith("duel_", StringComparison.Ordinal);
            if (duel && room.Protocol == 2) return new[] { 1, 12, 13, 12 };
            return new[] { 0, 2, 3, duel && room.Mode != DuelMode ? 6 : room.Mode.StartsWith("btdm_", StringComparison.Ordinal) ? 12 : 8 };
        }

        static object RoomState(Room room, Session viewer)
        {
            var layout = Layout(room);
            return new Dictionary<string, object>
            {
                { "code", room.Code }, { "mode", room.Mode }, { "roomProtocol", room.Protocol }, { "running", room.Running }, { "host", room.Host == viewer },
                { "squadSize", layout[0] }, { "teamCount", layout[1] }, { "observerTeam", layout[2] }, { "capacity", layout[3] },
                { "maxSpectators", Spectators }, { "observersAllowed", true },
                { "members", room.Members.Select(m => new Dictionary<string, object> { { "uid", m.Uid }, { "name", m.Account.Name }, { "me", m == viewer },
                    { "host", m == room.Host }, { "team", m.Team }, { "ready", m.Ready } }).ToArray() },
                { "teamNames", room.TeamNames }, { "rules", room.Rules }, { "loadout", viewer.Loadout },
            };
        }

        static void Private(Session session, string kind, object value)
        {
            var room = session.Room;
            var request = value as Dictionary<string, object>;
            if (kind == "private_create" || kind == "private_join")
            {
                bool create = kind == "private_create";
                string code = create ? null : (value as string ?? Text(request, "code") ?? "").Trim().ToUpperInvariant();
                int protocol = Number(request, "roomProtocol") == 2 ? 2 : 1;
                if (room != null) { if (room.Code == code) return; throw Refuse("private_already_joined"); }
                if (session.Place != "lobby") throw Refuse("private_not_in_lobby");
                if (create)
                {
                    do code = new string(Enumerable.Range(0, 8).Select(_ => CodeLetters[Bytes(1)[0] % CodeLetters.Length]).ToArray()); while (Rooms.ContainsKey(code));
                    Rooms[code] = room = new Room { Code = code, Mode = PrivateModes[0], Protocol = protocol, Host = session };
                }
                else if (!Rooms.TryGetValue(code, out room)) throw Refuse("private_invalid_code");
                else if (room.Protocol != protocol) throw Refuse("private_protocol_mismatch");
                else if (room.Running) throw Refuse("private_in_progress");
                else if (room.Members.Count >= Layout(room)[3] + Spectators) throw Refuse("private_full");
                room.Members.Add(session); session.Room = room; session.Team = 0; session.Ready = false;
                return;
            }
            if (room == null) { if (kind == "private_leave") return; throw Refuse("private_invalid_member"); }
            var layout = Layout(room);
            bool host = room.Host == session;
            if (kind == "private_leave") Leave(session);
            else if (kind == "private_ready") session.Ready = value is bool ready ? ready : throw Refuse("invalid_request");
            else if (kind == "private_team") Move(room, session, Number(value));
            else if (!host) throw Refuse("private_host_only");
            else if (kind == "private_start") StartMatch(room);
            else if (kind == "private_cancel")
            {
                if (!room.Running) return;
                room.Running = false;
                foreach (var member in room.Members.Where(m => m.Place != "lobby")) Travel(member, "lobby", Server.Hex(8));
            }
            else if (kind == "private_kick")
            {
                var member = room.Members.FirstOrDefault(m => m.Uid == value as string && m != session) ?? throw Refuse("private_invalid_member");
                Leave(member);
            }
            else if (room.Running) throw Refuse("private_in_progress");
            else if (kind == "private_move")
                Move(room, room.Members.FirstOrDefault(m => m.Uid == Text(request, "uid")) ?? throw Refuse("private_invalid_member"), Number(request, "team") ?? -1);
            else if (kind == "private_mode" || kind == "private_squad_size")
            {
                if (kind == "private_mode") room.Mode = PrivateModes.FirstOrDefault(m => m == value as string) ?? throw Refuse("invalid_request");
                else if (layout[0] < 2 || room.Protocol != 2 || Number(value) != 2 && Number(value) != 3) throw Refuse("private_invalid_rule");
                else room.SquadSize = (int)Number(value);
                // A new format reorganizes the teams: everyone is unassigned again.
                foreach (var member in room.Members) { member.Team = 0; member.Ready = false; }
                foreach (var team in room.TeamNames.Keys.Where(t => int.Parse(t) > Layout(room)[1]).ToList()) room.TeamNames.Remove(team);
            }
            else if (kind == "private_team_name")
            {
                long team = Number(request, "team") ?? 0; string name = (Text(request, "name") ?? "").Trim();
                if (team < 1 || team > layout[1] || name.Count(c => !char.IsLowSurrogate(c)) > 32 || Encoding.UTF8.GetByteCount(name) > 40 || name.Any(char.IsControl))
                    throw Refuse("private_invalid_rule");
                if (name.Length == 0) room.TeamNames.Remove(team.ToString()); else room.TeamNames[team.ToString()] = name;
            }
            else if (kind == "private_rule") Rule(room, request);
            else throw Refuse("invalid_request");
        }

        static void Leave(Session session)
        {
            var room = session.Room;
            room.Members.Remove(session);
            session.Room = null; session.Team = 0; session.Ready = false;
            if (room.Host == session) room.Host = room.Members.FirstOrDefault();
            if (room.Members.Count == 0) Rooms.Remove(room.Code);
        }

        static void Move(Room room, Session member, long? team)
        {
            var layout = Layout(room);
            if (room.Running) throw Refuse("private_in_progress");
            if (team == null || team != 0 && team != layout[2] && (team < 1 || team > layout[1])) throw Refuse("invalid_request");
            int seats = team == 0 ? int.MaxValue : team == layout[2] ? Spectators : layout[0] > 0 ? layout[0] : layout[3] / 2;
            if (member.Team != team && room.Members.Count(m => m.Team == team) >= seats) throw Refuse("private_team_full");
            member.Team = (int)team;
        }

        /// <summary>Everyone but the host ready, all in the lobby, two teams with players; squad rooms seat the unassigned.</summary>
        static void StartMatch(Room room)
        {
            var layout = Layout(room);
            if (room.Running) throw Refuse("private_in_progress");
            if (room.Members.Any(m => m.Place != "lobby")) throw Refuse("private_not_in_lobby");
            var teams = room.Members.ToDictionary(m => m, m => m.Team);
            if (room.Mode.StartsWith("br_", StringComparison.Ordinal))
                foreach (var member in room.Members.Where(m => m.Team == 0))
                    teams[member] = Enumerable.Range(1, layout[1]).FirstOrDefault(t => teams.Values.Count(x => x == t) < layout[0]);
            if (room.Members.Any(m => m != room.Host && !m.Ready || teams[m] == 0)) throw Refuse("private_not_ready");
            if (teams.Values.Where(t => t != layout[2]).Distinct().Count() < 2) throw Refuse("private_needs_teams");
            string place = Destination(room.Mode);
            if (Rooms.Values.Any(r => r != room && r.Running && Destination(r.Mode) == place)) throw Refuse("private_busy");
            room.Running = true;
            string instance = Server.Hex(8);
            foreach (var member in room.Members) { member.Team = teams[member]; Travel(member, place, instance); }
        }

        /// <summary>Duels and the custom TDM map play on the duel server; other modes on their own.</summary>
        static string Destination(string mode)
        {
            return mode.StartsWith("duel_", StringComparison.Ordinal) || mode == "tdm_cinder_quarry" ? DuelPlace : "private_" + mode;
        }

        static void Rule(Room room, Dictionary<string, object> rule)
        {
            string kind = Text(rule, "kind"), id = Text(rule, "ref");
            var weights = (Dictionary<string, object>)room.Rules["itemWeights"];
            var banned = (List<string>)room.Rules["bannedLegends"];
            var legends = (Dictionary<string, object>)Catalog["legends"];
            if (kind == "aim") Aim(room.Rules, rule, "private_invalid_rule");
            else if (kind == "legend" && legends.ContainsKey(id ?? "") && Get(rule, "value") is bool ban)
            {
                if (!ban) banned.Remove(id);
                else if (banned.Contains(id)) return;
                else if (banned.Count + 1 >= legends.Count) throw Refuse("private_invalid_rule");
                else banned.Add(id);
            }
            else if (kind == "item" && ((Dictionary<string, object>)Catalog["items"]).ContainsKey(id ?? "") && Number(rule, "value") is long weight && weight >= 0 && weight <= 1000)
            {
                if (weight == 100) weights.Remove(id); else weights[id] = weight;
            }
            else throw Refuse("private_invalid_rule");
        }

        /// <summary>An aim rule {mouse, mouseSteps 0..40, value: controller steps 0..40 or null for the mode default}.</summary>
        static void Aim(Dictionary<string, object> rules, Dictionary<string, object> rule, string error)
        {
            long? steps = Number(rule, "mouseSteps"), controller = Number(rule, "value");
            if (Text(rule, "kind") != "aim" || !(Get(rule, "mouse") is bool mouse) || steps < 0 || steps > 40 || steps == null ||
                controller < 0 || controller > 40 || controller == null && Get(rule, "value") != null) throw Refuse(error);
            rules["mouseAim"] = mouse; rules["mouseSteps"] = steps; rules["controllerSteps"] = controller;
        }

        /// <summary>{slot, weapon: ref or "" for the mode default, optic?}, in a weapon-choice room or a queued duel.</summary>
        static void Loadout(Session session, Dictionary<string, object> pick)
        {
            var mode = session.Room?.Mode ?? "";
            if (session.Duel == null && !(mode.StartsWith("tdm_", StringComparison.Ordinal) || mode.StartsWith("btdm_", StringComparison.Ordinal) || mode.StartsWith("duel_", StringComparison.Ordinal)))
                throw Refuse("private_rules_unavailable");
            string slot = Text(pick, "slot"), weapon = Text(pick, "weapon"), optic = Text(pick, "optic");
            var entry = ((object[])Catalog["weaponChoices"]).Cast<Dictionary<string, object>>().SelectMany(g => (object[])g["weapons"])
                .Cast<Dictionary<string, object>>().FirstOrDefault(w => (string)w["ref"] == weapon);
            if (slot != "primary" && slot != "secondary" || weapon != "" && entry == null || optic != null && (entry == null || !((string[])entry["optics"]).Contains(optic)))
                throw Refuse("private_invalid_rule");
            session.Loadout.Remove(slot); session.Loadout.Remove(slot + "Optic");
            if (weapon != "") session.Loadout[slot] = weapon;
            if (optic != null) session.Loadout[slot + "Optic"] = optic;
        }

        static Dictionary<string, object> BuildCatalog()
        {
            var optics = new[] { "optic_cq_hcog_classic=1x HCOG Classic", "optic_cq_holosight=1x Holo", "optic_cq_hcog_bruiser=2x HCOG Bruiser", "optic_ranged_hcog=3x HCOG Ranger", "optic_sniper=6x Sniper" }
                .Select(o => o.Split('=')).ToArray();
            // Category: weapon ref=name list; the ranged category holds both marksman and sniper weapons.
            var groups = new Dictionary<string, string>
            {
                { "assault", "mp_weapon_rspn101=R-301,mp_weapon_vinson=Flatline,mp_weapon_hemlok=Hemlok,mp_weapon_energy_ar=Havoc" },
                { "smg", "mp_weapon_r97=R-99,mp_weapon_alternator_smg=Alternator,mp_weapon_volt_smg=Volt,mp_weapon_car=C.A.R." },
                { "lmg", "mp_weapon_lmg=Spitfire,mp_weapon_esaw=Devotion,mp_weapon_lstar=L-STAR" },
                { "shotgun", "mp_weapon_shotgun=EVA-8,mp_weapon_mastiff=Mastiff,mp_weapon_energy_shotgun=Peacekeeper" },
                { "range", "mp_weapon_g2=G7 Scout,mp_weapon_3030=30-30 Repeater,mp_weapon_dmr=Longbow,mp_weapon_sentinel=Sentinel" },
                { "pistol", "mp_weapon_semipistol=P2020,mp_weapon_autopistol=RE-45,mp_weapon_wingman=Wingman" },
            };
            return new Dictionary<string, object>
            {
                { "items", new Dictionary<string, object> { { "health_pickup_health_small", "health" }, { "health_pickup_health_large", "health" }, { "health_pickup_combo_small", "shield" },
                    { "health_pickup_combo_large", "shield" }, { "armor_pickup_lv1", "armor" }, { "helmet_pickup_lv1", "helmet" }, { "mp_weapon_frag_grenade", "ordnance" } } },
                { "itemNames", new Dictionary<string, object> { { "health_pickup_health_small", "Syringe" }, { "health_pickup_health_large", "Med Kit" }, { "health_pickup_combo_small", "Shield Cell" },
                    { "health_pickup_combo_large", "Shield Battery" }, { "armor_pickup_lv1", "Body Shield" }, { "helmet_pickup_lv1", "Helmet" }, { "mp_weapon_frag_grenade", "Frag Grenade" } } },
                { "legends", new Dictionary<string, object> { { "bangalore", "Bangalore" }, { "bloodhound", "Bloodhound" }, { "gibraltar", "Gibraltar" }, { "lifeline", "Lifeline" },
                    { "pathfinder", "Pathfinder" }, { "wraith", "Wraith" } } },
                { "weaponChoices", groups.Select(g => (object)new Dictionary<string, object> { { "id", g.Key }, { "weapons", g.Value.Split(',').Select(w => w.Split('=')).Select(w =>
                    {
                        // Close-range weapons take the 1x-2x sights, the ranged ones 2x-6x, pistols 1x.
                        var allowed = g.Key == "range" ? optics.Skip(2) : g.Key == "pistol" ? optics.Take(2) : optics.Take(3);
                        return (object)new Dictionary<string, object> { { "ref", w[0] }, { "name", w[1] }, { "optics", allowed.Select(o => o[0]).ToArray() }, { "defaultOptic", allowed.First()[0] } };
                    }).ToArray() } }).ToArray() },
                { "opticChoices", optics.Select(o => new Dictionary<string, object> { { "ref", o[0] }, { "name", o[1] }, { "icon", "rui/pilot_loadout/mods/" + o[0] } }).ToArray() },
            };
        }

        /// <summary>The NativeDiagnostics upload {runId, traceId, gameVersion, events}: each event with an id and kind is accepted once and printed.</summary>
        static object Diagnose(Account account, Dictionary<string, object> body)
        {
            var events = Get(body, "events") as object[];
            if (events == null || events.Length == 0) throw Refuse("invalid_diagnostics");
            string trace = Text(body, "traceId");
            if (trace == null || !Regex.IsMatch(trace, "^[0-9a-f]{32}$")) trace = Server.Hex(16);
            var accepted = new List<string>();
            foreach (var item in events.OfType<Dictionary<string, object>>())
            {
                string id = Text(item, "eventId"), kind = Text(item, "kind");
                if (id == null || !Regex.IsMatch(id, "^[0-9a-f]{32}$") || string.IsNullOrEmpty(kind)) continue;
                if (Diagnostics.Add(id))
                    lock (Console.Out) Console.WriteLine("diagnostic " + trace + " " + account.Id + " " + Text(body, "gameVersion") + " " + kind + " " + Text(item, "severity") + " " + (Text(item, "message") ?? "").Replace('\n', ' '));
                accepted.Add(id);
            }
            return new Dictionary<string, object> { { "accepted", accepted }, { "traceId", trace }, { "serverTimeMs", Now() } };
        }

        static object Get(Dictionary<string, object> d, string key) { return d != null && d.TryGetValue(key, out var v) ? v : null; }
        static string Text(Dictionary<string, object> d, string key) { return Get(d, key) as string; }
        static long? Number(Dictionary<string, object> d, string key) { return Number(Get(d, key)); }
        /// <summary>A whole JSON number, or a string of digits (the game sends team numbers as text).</summary>
        static long? Number(object v)
        {
            if (v is int i) return i;
            if (v is long l) return l;
            if (v is decimal m && m == Math.Floor(m)) return (long)m;
            return v is string s && long.TryParse(s, out var n) ? n : (long?)null;
        }
        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        static byte[] Bytes(int count) { var bytes = new byte[count]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); return bytes; }
    }
}
