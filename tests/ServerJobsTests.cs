/*
 * Drives one end-to-end run of a launcher session against a local server built from a release
 * folder on disk. The test prepares that folder, starts the server and then the launcher, which
 * reads a profile pointing at the server. It then walks the account through registering, naming,
 * refreshing its session, installing, issuing an invite and accepting a friend request. `Post`
 * plays a second player's launcher by calling the server's HTTP API directly with a bearer token.
 * Each stage checks both the launcher's reply dictionaries and the request lines the server
 * logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace WellaTia.Tests
{
    public class ServerJobsTests
    {
        /// <summary>
        /// Proxies are turned off so every request goes straight to the loopback server, whatever
        /// proxy the environment configures.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false });

        /// <summary>Another player's launcher, speaking to the stand-in as MainForm.Call does.</summary>
        private static Dictionary<string, object> Post(ServerHost server, string route, object body, string token = null)
        {
            // The body is serialized to JSON as given, so anonymous objects become JSON objects
            // with their property names.
            var request = new HttpRequestMessage(HttpMethod.Post, server.Origin + route)
            { Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json") };
            // Only authenticated routes need the token; registration is sent without one.
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The status code is not checked, so an error reply is still parsed; a reply that is
            // not a JSON object fails the cast instead.
            using (var response = Http.SendAsync(request).Result)
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Reads a nested reply object, such as the account inside a reply; a missing key throws
        /// rather than returning null.
        /// </summary>
        private static Dictionary<string, object> Obj(object o, string key) { return (Dictionary<string, object>)((Dictionary<string, object>)o)[key]; }

        /// <summary>
        /// Each stage depends on the account and session left by the one before it, so the asserts
        /// must stay in this order.
        /// </summary>
        [Fact]
        public void LauncherRegistersRefreshesInstallsAndReadsSocial()
        {
            var root = TestPaths.Temp("server-jobs");
            var release = Path.Combine(root, "data", "releases", "1.0.0");
            // A fixed seed gives the same 2,500,000 bytes on every run, so the installed file can
            // be compared byte for byte.
            var app = new byte[2500000];
            new Random(7).NextBytes(app);
            Directory.CreateDirectory(Path.Combine(release, "files", "bin"));
            Directory.CreateDirectory(Path.Combine(release, "files", "tex"));
            Directory.CreateDirectory(Path.Combine(release, "packs", "hd", "tex"));
            File.WriteAllBytes(Path.Combine(release, "files", "bin", "app.exe"), app);
            File.WriteAllText(Path.Combine(release, "files", "tex", "stone.pak"), "light stone");
            File.WriteAllText(Path.Combine(release, "packs", "hd", "tex", "stone.pak"), "full stone, all of it");
            // The executable path is relative to the files folder, matching where app.exe was
            // written.
            File.WriteAllText(Path.Combine(release, "launch.json"), "{\"executable\":\"bin/app.exe\",\"args\":[\"-windowed\"]}");
            var profile = Path.Combine(root, "profile");
            var game = Path.Combine(root, "game");
            Directory.CreateDirectory(profile);
            try
            {
                // The data folder is served with "first-invite" as the only invite that exists at
                // start.
                using (var server = ServerHost.Start(Path.Combine(root, "data"), "first-invite"))
                {
                    // The profile can only be written here, once the server's origin is known, and
                    // it must be in place before the launcher starts.
                    File.WriteAllText(Path.Combine(profile, "launcher.json"), new JavaScriptSerializer().Serialize(
                        new Dictionary<string, object> { { "server", server.Origin }, { "downloads", server.Origin }, { "installDir", game } }));
                    using (var launcher = LauncherHost.Start(profile, Path.Combine(root, "local")))
                    {
                        // A profile with no stored credential reports the session error
                        // "not_registered".
                        Assert.Equal("not_registered", ((Dictionary<string, object>)launcher.Call("overview"))["sessionError"]);

                        // Register with the first invite and no name: the account asks for one, and
                        // setName makes it an admin named Alice.
                        var unnamed = (Dictionary<string, object>)launcher.Call("register", new Dictionary<string, object> { { "code", " first-invite " }, { "name", "" } });
                        Assert.Null(unnamed["account"]);
                        Assert.Equal("needs_name", ((Dictionary<string, object>)launcher.Call("overview"))["sessionError"]);
                        var registered = (Dictionary<string, object>)launcher.Call("setName", "Alice");
                        Assert.Equal("Alice", Obj(registered, "account")["name"]);
                        Assert.Equal(true, Obj(registered, "account")["admin"]);
                        Assert.Equal("1.0.0", Obj(registered, "status")["latest"]);
                        // Output holds one "METHOD path status" line per request the server
                        // handled.
                        Assert.Contains("POST /api/launcher/register 200", server.Output);
                        Assert.Equal(true, Obj(registered, "settings")["hdOffered"]);

                        // A fresh launcher session for the stored credential.
                        var refreshed = (Dictionary<string, object>)launcher.Call("overview");
                        Assert.False(refreshed.ContainsKey("sessionError"));
                        Assert.Equal("Alice", Obj(refreshed, "account")["name"]);
                        Assert.Contains("POST /api/launcher/session 200", server.Output);

                        // Install the release made from the folder above (without the hd pack).
                        var installed = (Dictionary<string, object>)launcher.Call("install");
                        Assert.Equal(true, Obj(installed, "status")["installed"]);
                        Assert.Equal("1.0.0", Obj(installed, "status")["version"]);
                        Assert.Equal(app, File.ReadAllBytes(Path.Combine(game, "bin", "app.exe")));
                        Assert.Equal("light stone", File.ReadAllText(Path.Combine(game, "tex", "stone.pak")));
                        Assert.Contains("GET /releases/1.0.0.json 200", server.Output);
                        // Lines are trimmed before matching to drop carriage returns; the count
                        // covers every chunk request logged so far, so each chunk must have been
                        // fetched exactly once.
                        Assert.Equal(4, server.Output.Split('\n').Count(l => l.StartsWith("GET /chunks/") && l.TrimEnd().EndsWith(" 200")));

                        // Bob joins with an invite Alice issued and asks her to be friends.
                        var issued = (Dictionary<string, object>)launcher.Call("issueInvites", new Dictionary<string, object> { { "count", 1 }, { "days", 7 }, { "label", "bob" } });
                        // JSON arrays come back as object[], so the first invite's code is read
                        // through two casts.
                        var code = (string)((Dictionary<string, object>)((object[])issued["invites"])[0])["code"];
                        // The anonymous property named code takes its value from the local
                        // variable of the same name.
                        var bob = Post(server, "/api/launcher/register", new { code, name = "Bob", launcherVersion = "0.6.48", protocol = 1 });
                        // A request made by the second player stays pending, so it reports
                        // accepted false.
                        Assert.Equal(false, Post(server, "/api/launcher/friends/request", new { name = "alice" }, (string)bob["token"])["accepted"]);
                        var social = (Dictionary<string, object>)launcher.Call("social");
                        Assert.Equal("Bob", ((Dictionary<string, object>)((object[])social["incoming"]).Single())["name"]);

                        // The reply carries the updated friends array, checked here only for its
                        // type.
                        Assert.Equal(true, ((Dictionary<string, object>)launcher.Call("friendAccept", (string)bob["accountId"]))["friends"] is object[]);
                        var friend = (Dictionary<string, object>)((object[])((Dictionary<string, object>)launcher.Call("social"))["friends"]).Single();
                        Assert.Equal("Bob", friend["name"]);
                        Assert.Equal(true, friend["online"]);
                        Assert.Contains("GET /api/launcher/social 200", server.Output);
                        Assert.Contains("POST /api/launcher/friends/accept 200", server.Output);
                    }
                }
            }
            finally { try { Directory.Delete(root, true); } catch (IOException) { } }
        }
    }
}
