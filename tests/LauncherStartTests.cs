/*
 * Starts the launcher with a launcher.json that points both its server and its downloads at a
 * local port where nothing listens. It then checks that the launcher's page server returns the
 * page and a 404 for an unknown path. It also checks that the bridge's "overview" call still
 * reports the launcher version, the settings and that no game is running, even though no server
 * can be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace WellaTia.Tests
{
    public class LauncherStartTests
    {
        [Fact]
        public void ServesThePageAndAnswersOverviewThroughTheBridge()
        {
            // The same folder is passed to Start as both profile and data folder; the finally
            // block deletes it even when an assertion fails, and ignores an IOException so that
            // error cannot hide the test's own result.
            string profile = TestPaths.Temp("launcher-start");
            Directory.CreateDirectory(profile);
            // Nothing listens there, so the server calls fail at once.
            string closed = "http://127.0.0.1:" + LauncherHost.FreePort();
            // Both keys name the same closed origin, so no account or download request can succeed
            // and the overview reply has to come from local state.
            File.WriteAllText(Path.Combine(profile, "launcher.json"), "{\"server\":\"" + closed + "\",\"downloads\":\"" + closed + "\"}");
            try
            {
                using (var launcher = LauncherHost.Start(profile, profile))
                using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
                {
                    Assert.Equal(HttpStatusCode.OK, http.GetAsync(launcher.PageUrl).Result.StatusCode);
                    // Resolving "/missing.txt" against the page URL keeps its host and port and
                    // replaces only the path, so the 404 comes from the same server that returned
                    // the page.
                    Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(new Uri(new Uri(launcher.PageUrl), "/missing.txt")).Result.StatusCode);

                    var overview = (Dictionary<string, object>)launcher.Call("overview");
                    Assert.Equal("0.6.48", ((Dictionary<string, object>)overview["launcher"])["version"]);
                    // The server setting read back through the bridge is exactly the string
                    // written to launcher.json above.
                    Assert.Equal(closed, ((Dictionary<string, object>)overview["settings"])["server"]);
                    Assert.Equal(false, overview["gameRunning"]);
                }
            }
            finally { try { Directory.Delete(profile, true); } catch (IOException) { } }
        }
    }
}
