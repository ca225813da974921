/*
 * Part of the server stand-in: accounts, sessions, invites, social (friends and parties), the
 * launcher update route and the web sign-in site. Accounts, invites and sessions are kept in plain
 * JSON files under <data>/state/; parties, party invites and web tickets live in memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace StubServer
{
    internal sealed class Account
    {
        public string Id, Credential, Name, Token, DownloadToken;
        public bool Admin;
        public long Expires;
        /// <summary>Ids of friends, and of accounts whose friend request to this one is pending.</summary>
        public List<string> Friends = new List<string>(), Incoming = new List<string>();
        /// <summary>
        /// The numeric uid the game knows this account by: the first 13 hex digits of the SHA-256
        /// of its id, plus 1, as NativeLobby.FriendNativeUid derives one.
        /// </summary>
        public string Uid()
        {
            using (var sha = SHA256.Create())
                return (Convert.ToUInt64(string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Id)).Select(b => b.ToString("x2"))).Substring(0, 13), 16) + 1).ToString();
        }
    }

    internal sealed class Invite
    {
        public string Id, Code, Label, UsedBy, CreatedBy;
        public bool Admin, Revoked;
        public long Created, Expires;
    }

    internal sealed class Session { public string Account, Kind; public long Expires; }

    internal sealed class Party { public string Id, Leader; public List<string> Members = new List<string>();
        /// <summary>Invited account id to the id of the member who invited it.</summary>
        public Dictionary<string, string> Invited = new Dictionary<string, string>(); }

    internal static partial class Server
    {
        const long SessionSeconds = 3600;
        const int FriendLimit = 100, PartyLimit = 3;
        static List<Account> accounts = new List<Account>();
        static List<Invite> invites = new List<Invite>();
        /// <summary>Token to session; "api" tokens are the Bearer of account routes, "download" ones of the download server.</summary>
        static Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        static readonly List<Party> parties = new List<Party>();
        static readonly HashSet<string> seenChallenges = new HashSet<string>();
        static readonly Dictionary<string, string> webTickets = new Dictionary<string, string>();
        /// <summary>Set by the play part: true while the account holds a play reservation.</summary>
        public static Func<Account, bool> Playing = a => false;

        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        public static string Hex(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        static string StatePath(string name) { return Path.Combine(DataDir, "state", name); }

        static T Load<T>(string name, T fallback)
        {
            var path = StatePath(name);
            return File.Exists(path) ? new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(File.ReadAllText(path)) : fallback;
        }

        static void Save()
        {
            Directory.CreateDirectory(StatePath(""));
            foreach (var file in new Dictionary<string, object> { { "accounts.json", accounts }, { "invites.json", invites }, { "sessions.json", sessions } })
            {
                File.WriteAllText(StatePath(file.Key + ".tmp"), Write(file.Value));
                if (File.Exists(StatePath(file.Key))) File.Delete(StatePath(file.Key));
                File.Move(StatePath(file.Key + ".tmp"), StatePath(file.Key));
            }
        }

        static void StartAccounts(string firstInvite)
        {
            accounts = Load("accounts.json", accounts);
            invites = Load("invites.json", invites);
            sessions = Load("sessions.json", sessions);
            // The first code makes an admin; it is added once, so a restart does not bring it back.
            if (!invites.Any(i => i.Code == firstInvite))
                invites.Add(new Invite { Id = Hex(6), Code = firstInvite, Label = "first", Admin = true, Created = Now(), Expires = 0 });
            Save();

            Route("POST /api/launcher/register", Register);
            Route("POST /api/launcher/session", SessionRoute);
            Route("GET /api/launcher/update", r => LauncherUpdateInfo());
            Route("POST /api/login/seen", r =>
            {
                var challenge = Str(r, "challenge");
                if (!Regex.IsMatch(challenge, "^[0-9a-f]{64}$")) return Reply.Error(400, "invalid_request");
                seenChallenges.Add(challenge);
                return Reply.Ok(new Dictionary<string, object> { { "seen", true } });
            });
            Authed("POST /api/launcher/web-ticket", (r, me) =>
            {
                var challenge = Str(r, "challenge");
                if (!Regex.IsMatch(challenge, "^[0-9a-f]{64}$")) return Reply.Error(400, "invalid_request");
                var code = (Convert.ToUInt64(Hex(7), 16) % 100000000).ToString("D8");
                webTickets[challenge] = code;
                Console.WriteLine("web-ticket " + me.Name + " " + code + (seenChallenges.Contains(challenge) ? "" : " (challenge not seen by the site)"));
                return Reply.Ok(new Dictionary<string, object> { { "code", code }, { "expires", Now() + 180 } });
            });
            Authed("GET /api/launcher/invites", (r, me) => !me.Admin ? Reply.Error(403, "forbidden")
                : Reply.Ok(new Dictionary<string, object> { { "invites", invites.Select(InviteJson).ToArray() } }));
            Authed("POST /api/launcher/invites", IssueInvites);
            Authed("POST /api/launcher/invites/*", (r, me) =>
            {
                var m = Regex.Match(r.Rest, "^([0-9a-f]{12})/revoke$");
                if (!me.Admin) return Reply.Error(403, "forbidden");
                if (!m.Success) return Reply.Error(404, "not_found");
                var invite = invites.FirstOrDefault(i => i.Id == m.Groups[1].Value);
                if (invite == null) return Reply.Error(404, "not_found");
                invite.Revoked = true;
                Save();
                return Reply.Ok(InviteJson(invite));
            });
            Authed("GET /api/launcher/social", (r, me) => Reply.Ok(Social(me)));
            Authed("POST /api/launcher/users/search", Search);
            Authed("POST /api/launcher/friends/request", FriendRequest);
            Authed("POST /api/launcher/friends/accept", (r, me) =>
            {
                var other = ById(Str(r, "id"));
                if (other == null || !me.Incoming.Contains(other.Id)) return Reply.Error(404, "not_found");
                if (me.Friends.Count >= FriendLimit || other.Friends.Count >= FriendLimit) return Reply.Error(409, "too_many_friends");
                MakeFriends(me, other);
                return Reply.Ok(Social(me));
            });
            Authed("POST /api/launcher/friends/remove", (r, me) =>
            {
                // Ends a friendship, declines an incoming request or withdraws a sent one.
                var other = ById(Str(r, "id"));
                if (other == null) return Reply.Error(404, "not_found");
                me.Friends.Remove(other.Id); other.Friends.Remove(me.Id);
                me.Incoming.Remove(other.Id); other.Incoming.Remove(me.Id);
                Save();
                return Reply.Ok(Social(me));
            });
            Authed("POST /api/launcher/party/invite", (r, me) =>
            {
                var other = ById(Str(r, "id"));
                if (other == null || !me.Friends.Contains(other.Id)) return Reply.Error(404, "not_found");
                var party = PartyOf(me);
                if (party == null) parties.Add(party = new Party { Id = Hex(8), Leader = me.Id, Members = { me.Id } });
                if (party.Members.Contains(other.Id)) return Reply.Error(409, "already_in_party");
                if (party.Members.Count >= PartyLimit) return Reply.Error(409, "party_full");
                party.Invited[other.Id] = me.Id;
                return Reply.Ok(Social(me));
            });
            Authed("POST /api/launcher/party/join", (r, me) =>
            {
                var party = parties.FirstOrDefault(p => p.Id == Str(r, "party") && p.Invited.ContainsKey(me.Id));
                if (party == null) return Reply.Error(404, "not_found");
                if (party.Members.Count >= PartyLimit) return Reply.Error(409, "party_full");
                LeaveParty(me);
                party.Invited.Remove(me.Id);
                party.Members.Add(me.Id);
                return Reply.Ok(Social(me));
            });
            Authed("POST /api/launcher/party/decline", (r, me) =>
            {
                foreach (var p in parties.Where(p => p.Id == Str(r, "party"))) p.Invited.Remove(me.Id);
                return Reply.Ok(Social(me));
            });
            Authed("POST /api/launcher/party/kick", (r, me) =>
            {
                var party = PartyOf(me);
                var other = ById(Str(r, "id"));
                if (party == null || other == null || !party.Members.Contains(other.Id) && !party.Invited.ContainsKey(other.Id)) return Reply.Error(404, "not_found");
                if (party.Leader != me.Id) return Reply.Error(403, "not_leader");
                if (other == me) LeaveParty(me); else { party.Members.Remove(other.Id); party.Invited.Remove(other.Id); }
                return Reply.Ok(Social(me));
            });
            Authed("POST /api/launcher/party/leave", (r, me) => { LeaveParty(me); return Reply.Ok(Social(me)); });
        }

        /// <summary>Registers a route that wants "Bearer token" of a live session.</summary>
        static void Authed(string key, Func<Request, Account, Reply> handler)
        {
            Route(key, r =>
            {
                var me = ByToken(r.Token);
                return me == null ? Reply.Error(401, "unauthorized") : handler(r, me);
            });
        }

        /// <summary>The account whose session token is given and not expired, or null.</summary>
        public static Account ByToken(string token) { return SessionAccount(token, "api"); }

        /// <summary>The account whose download token is given and not expired, or null.</summary>
        public static Account ByDownloadToken(string token) { return SessionAccount(token, "download"); }

        static Account SessionAccount(string token, string kind)
        {
            Session s;
            return token != null && sessions.TryGetValue(token, out s) && s.Kind == kind && s.Expires > Now() ? ById(s.Account) : null;
        }

        public static Account ById(string id) { return accounts.FirstOrDefault(a => a.Id == id); }

        /// <summary>Online: a session that has not expired, or a play reservation.</summary>
        public static bool Online(Account a) { return sessions.Values.Any(s => s.Account == a.Id && s.Expires > Now()) || Playing(a); }

        static string Str(Request r, string key) { object v; return r.Body.TryGetValue(key, out v) ? v as string ?? "" : ""; }

        /// <summary>
        /// The launcher's own name rules: 1 to 24 characters after trimming (friend requests), and
        /// nothing the game refuses in a name (control characters, DEL, '"', ';', '\').
        /// </summary>
        static string ValidName(string name, Account self)
        {
            name = (name ?? "").Trim();
            if (name.Length < 1 || name.Length > 24 || Regex.IsMatch(name, "[\\x00-\\x1f\\x7f\";\\\\]")) return null;
            // Names find accounts for friend requests, so they are unique ignoring case.
            return accounts.Any(a => a != self && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) ? null : name;
        }

        static Reply Register(Request r)
        {
            var code = Str(r, "code").Trim();
            var invite = invites.FirstOrDefault(i => i.Code == code);
            if (code.Length == 0 || invite == null || invite.UsedBy != null || invite.Revoked || invite.Expires != 0 && invite.Expires < Now())
                return Reply.Error(403, "invalid_invite");
            string name = null;
            if (Str(r, "name").Trim().Length > 0 && (name = ValidName(Str(r, "name"), null)) == null) return Reply.Error(400, "invalid_name");
            var account = new Account { Id = Hex(12), Credential = Hex(32), Name = name, Admin = invite.Admin };
            accounts.Add(account);
            invite.UsedBy = account.Id;
            var reply = Issue(account, null);
            reply["credential"] = account.Credential;
            Save();
            return Reply.Ok(reply);
        }

        static Reply SessionRoute(Request r)
        {
            var account = ById(Str(r, "accountId"));
            if (account == null || account.Credential != Str(r, "credential")) return Reply.Error(401, "invalid_credential");
            string badName = null;
            if (r.Body.ContainsKey("name"))
            {
                // An invalid name leaves the stored one alone and answers needsName.
                var name = ValidName(Str(r, "name"), account);
                if (name != null) account.Name = name; else badName = Str(r, "name");
            }
            var reply = Issue(account, badName);
            Save();
            return Reply.Ok(reply);
        }

        /// <summary>
        /// A session reply. Without a name (or with a refused one) it carries needsName and no
        /// tokens; otherwise fresh tokens, which stay valid beside the earlier ones until they
        /// expire.
        /// </summary>
        static Dictionary<string, object> Issue(Account a, string badName)
        {
            var reply = new Dictionary<string, object> { { "accountId", a.Id }, { "name", a.Name }, { "admin", a.Admin } };
            if (a.Name == null || badName != null) { reply["needsName"] = true; return reply; }
            foreach (var old in sessions.Where(s => s.Value.Expires <= Now()).Select(s => s.Key).ToList()) sessions.Remove(old);
            a.Token = Hex(24); a.DownloadToken = Hex(24); a.Expires = Now() + SessionSeconds;
            sessions[a.Token] = new Session { Account = a.Id, Kind = "api", Expires = a.Expires };
            sessions[a.DownloadToken] = new Session { Account = a.Id, Kind = "download", Expires = a.Expires };
            reply["needsName"] = false;
            reply["token"] = a.Token; reply["downloadToken"] = a.DownloadToken; reply["expires"] = a.Expires;
            return reply;
        }

        static Dictionary<string, object> InviteJson(Invite i)
        {
            var user = i.UsedBy == null ? null : ById(i.UsedBy);
            return new Dictionary<string, object>
            {
                { "id", i.Id }, { "code", i.Code }, { "label", i.Label }, { "admin", i.Admin }, { "created", i.Created },
                { "expires", i.Expires == 0 ? (object)null : i.Expires }, { "revoked", i.Revoked },
                { "used", i.UsedBy != null }, { "usedBy", user == null ? null : user.Name ?? user.Id },
                { "status", i.UsedBy != null ? "used" : i.Revoked ? "revoked" : i.Expires != 0 && i.Expires < Now() ? "expired" : "open" },
            };
        }

        static Reply IssueInvites(Request r, Account me)
        {
            if (!me.Admin) return Reply.Error(403, "forbidden");
            long count = r.Body.ContainsKey("count") && r.Body["count"] is int ? (int)r.Body["count"] : -1;
            long days = r.Body.ContainsKey("days") && r.Body["days"] is int ? (int)r.Body["days"] : -1;
            var label = Str(r, "label").Trim();
            if (count < 1 || count > 50 || days < 1 || days > 365 || label.Length > 64) return Reply.Error(400, "invalid_request");
            var made = new List<Invite>();
            for (int n = 0; n < count; n++)
                made.Add(new Invite { Id = Hex(6), Code = Hex(8), Label = label, CreatedBy = me.Id, Created = Now(), Expires = Now() + days * 86400 });
            invites.AddRange(made);
            Save();
            return Reply.Ok(new Dictionary<string, object> { { "invites", made.Select(InviteJson).ToArray() } });
        }

        static Party PartyOf(Account a) { return parties.FirstOrDefault(p => p.Members.Contains(a.Id)); }

        static void LeaveParty(Account a)
        {
            var party = PartyOf(a);
            if (party == null) return;
            party.Members.Remove(a.Id);
            if (party.Members.Count == 0) parties.Remove(party);
            else if (party.Leader == a.Id) party.Leader = party.Members[0];
        }

        static void MakeFriends(Account a, Account b)
        {
            a.Incoming.Remove(b.Id); b.Incoming.Remove(a.Id);
            if (!a.Friends.Contains(b.Id)) a.Friends.Add(b.Id);
            if (!b.Friends.Contains(a.Id)) b.Friends.Add(a.Id);
            Save();
        }

        /// <summary>
        /// Friends (party: in the caller's party), party invites to the caller, friend requests to
        /// it, and its own party.
        /// </summary>
        static Dictionary<string, object> Social(Account me)
        {
            var party = PartyOf(me);
            Func<Account, Dictionary<string, object>> person = a => new Dictionary<string, object>
                { { "id", a.Id }, { "name", a.Name }, { "uid", a.Uid() }, { "online", Online(a) }, { "party", party != null && party.Members.Contains(a.Id) } };
            return new Dictionary<string, object>
            {
                { "friends", me.Friends.Select(ById).Where(a => a != null).Select(person).ToArray() },
                { "invites", parties.Where(p => p.Invited.ContainsKey(me.Id)).Select(p => new Dictionary<string, object>
                    { { "party", p.Id }, { "from", ById(p.Invited[me.Id]).Name } }).ToArray() },
                { "incoming", me.Incoming.Select(ById).Where(a => a != null).Select(a => new Dictionary<string, object> { { "id", a.Id }, { "name", a.Name } }).ToArray() },
                { "outgoing", accounts.Where(a => a.Incoming.Contains(me.Id)).Select(a => new Dictionary<string, object> { { "id", a.Id }, { "name", a.Name } }).ToArray() },
                { "party", party == null ? null : new Dictionary<string, object>
                    { { "id", party.Id }, { "leader", party.Leader },
                      { "members", party.Members.Select(ById).Select(person).ToArray() },
                      { "invited", party.Invited.Keys.Select(ById).Select(a => new Dictionary<string, object> { { "id", a.Id }, { "name", a.Name } }).ToArray() } } },
            };
        }

        static Reply Search(Request r, Account me)
        {
            var query = Str(r, "query").Trim();
            if (query.Length == 0) return Reply.Error(400, "invalid_request");
            var users = accounts.Where(a => a != me && a.Name != null && a.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(a => a.Name.Length).Take(20)
                .Select(a => new Dictionary<string, object> { { "id", a.Id }, { "name", a.Name },
                    { "status", me.Friends.Contains(a.Id) ? "friend" : a.Incoming.Contains(me.Id) ? "outgoing" : me.Incoming.Contains(a.Id) ? "incoming" : "none" } });
            return Reply.Ok(new Dictionary<string, object> { { "users", users.ToArray() } });
        }

        static Reply FriendRequest(Request r, Account me)
        {
            Account other;
            if (r.Body.ContainsKey("id")) other = ById(Str(r, "id"));
            else
            {
                var name = Str(r, "name").Trim();
                if (name.Length < 1 || name.Length > 24) return Reply.Error(400, "invalid_name");
                other = accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            if (other == null || other.Name == null) return Reply.Error(404, "not_found");
            if (other == me) return Reply.Error(400, "self");
            if (me.Friends.Contains(other.Id)) return Reply.Ok(new Dictionary<string, object> { { "accepted", true } });
            if (me.Friends.Count >= FriendLimit || other.Friends.Count >= FriendLimit) return Reply.Error(409, "too_many_friends");
            // A request to someone who already asked for this one makes them friends at once.
            if (me.Incoming.Contains(other.Id)) { MakeFriends(me, other); return Reply.Ok(new Dictionary<string, object> { { "accepted", true } }); }
            if (!other.Incoming.Contains(me.Id)) other.Incoming.Add(me.Id);
            Save();
            return Reply.Ok(new Dictionary<string, object> { { "accepted", false } });
        }

        static readonly Regex SetupName = new Regex(@"^(?:ApexFlowLauncher|ApexExplorerLauncher)_((?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4}))_Setup\.exe$");
        static readonly Dictionary<string, string> setupHashes = new Dictionary<string, string>();

        /// <summary>The newest setup file in data/launcher: file name, version, or null.</summary>
        static string[] NewestSetup()
        {
            var dir = Path.Combine(DataDir, "launcher");
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir).Select(Path.GetFileName).Select(f => new { f, m = SetupName.Match(f) })
                .Where(x => x.m.Success && new FileInfo(Path.Combine(dir, x.f)).Length > 0)
                .Select(x => new[] { x.f, x.m.Groups[1].Value })
                .OrderByDescending(x => new Version(x[1])).FirstOrDefault();
        }

        /// <summary>
        /// Describes the newest setup. With none, the reply is still one the launcher accepts:
        /// version 0.0.0, which is never newer than a launcher, and "available" false.
        /// </summary>
        static Reply LauncherUpdateInfo()
        {
            var setup = NewestSetup();
            if (setup == null)
                return Reply.Ok(new Dictionary<string, object> { { "version", "0.0.0" }, { "path", "launcher/ApexFlowLauncher_0.0.0_Setup.exe" },
                    { "sha256", new string('0', 64) }, { "size", 1 }, { "available", false } });
            var info = new FileInfo(Path.Combine(DataDir, "launcher", setup[0]));
            string key = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks, hash;
            if (!setupHashes.TryGetValue(key, out hash))
                using (var sha = SHA256.Create()) using (var s = info.OpenRead()) setupHashes[key] = hash = string.Concat(sha.ComputeHash(s).Select(b => b.ToString("x2")));
            return Reply.Ok(new Dictionary<string, object> { { "version", setup[1] }, { "path", "launcher/" + setup[0] },
                { "sha256", hash }, { "size", info.Length }, { "available", true } });
        }
    }
}
