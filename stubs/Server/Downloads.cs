/*
 * Part of the server stand-in: the download server (api/check, releases, chunks, launcher setups).
 * Manifests and the chunk index are computed from the release folders in the data folder:
 *   releases/<x.y.z>/files/<path>     a release file (for a file of the hd pack: its base variant)
 *   releases/<x.y.z>/packs/hd/<path>  the full variant of a file in pack "hd"
 *   releases/<x.y.z>/launch.json      {"executable":"<path>","args":["-x"]}
 * A release is recomputed when its folder changes, so releases can be added while running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace StubServer
{
    internal static partial class Server
    {
        const int ChunkSize = 1024 * 1024;
        static readonly Regex ReleaseVersion = new Regex(@"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})$");

        sealed class ChunkAt { public string File; public long Offset; public int Length; }

        sealed class Release
        {
            public string Version, Signature, Error;
            public Dictionary<string, object> Manifest;
            public long TotalBytes;
            public Dictionary<string, ChunkAt> Chunks = new Dictionary<string, ChunkAt>();
        }

        static readonly Dictionary<string, Release> releases = new Dictionary<string, Release>();

        static void StartDownloads()
        {
            Route("GET /api/check", r => Downloading(r, () =>
            {
                var latest = Releases().OrderByDescending(x => new Version(x.Version)).FirstOrDefault();
                if (latest == null) return Reply.Error(404, "release_not_found");
                var installed = Uri.UnescapeDataString(Regex.Match(r.Query ?? "", @"[?&]version=([^&]*)").Groups[1].Value);
                var reply = new Dictionary<string, object>
                {
                    { "latest", latest.Version }, { "manifest", "releases/" + latest.Version + ".json" },
                    { "updateRequired", ReleaseVersion.IsMatch(installed) && new Version(installed) < new Version(latest.Version) },
                    { "totalBytes", latest.TotalBytes },
                };
                var setup = NewestSetup();
                if (setup != null) reply["launcher"] = new Dictionary<string, object> { { "version", setup[1] }, { "path", "launcher/" + setup[0] } };
                return Reply.Ok(reply);
            }));
            Route("GET /releases/*", r => Downloading(r, () =>
            {
                var release = Releases().FirstOrDefault(x => x.Version + ".json" == r.Rest);
                return release == null ? Reply.Error(404, "release_not_found") : Reply.Ok(release.Manifest);
            }));
            Route("GET /chunks/*", r => Downloading(r, () =>
            {
                var m = Regex.Match(r.Rest, "^([0-9a-f]{2})/([0-9a-f]{64})$");
                if (!m.Success || !m.Groups[2].Value.StartsWith(m.Groups[1].Value)) return Reply.Error(404, "not_found");
                var at = Releases().Select(x => { ChunkAt c; return x.Chunks.TryGetValue(m.Groups[2].Value, out c) ? c : null; }).FirstOrDefault(c => c != null);
                if (at == null) return Reply.Error(404, "not_found");
                var data = new byte[at.Length];
                using (var f = File.OpenRead(at.File)) { f.Position = at.Offset; int n = 0, got; while (n < data.Length && (got = f.Read(data, n, data.Length - n)) > 0) n += got; }
                return Reply.Data(data);
            }));
            // Launcher setups are served raw and without auth, as the launcher fetches them.
            Route("GET /launcher/*", r =>
            {
                var path = Path.Combine(DataDir, "launcher", r.Rest);
                return SetupName.IsMatch(r.Rest) && File.Exists(path) ? Reply.Data(File.ReadAllBytes(path)) : Reply.Error(404, "not_found");
            });
        }

        static Reply Downloading(Request r, Func<Reply> handler)
        {
            return ByDownloadToken(r.Token) == null ? Reply.Error(401, "unauthorized") : handler();
        }

        /// <summary>The usable releases, each recomputed when its folder has changed since last time.</summary>
        static List<Release> Releases()
        {
            var root = Path.Combine(DataDir, "releases");
            var found = Directory.Exists(root) ? Directory.GetDirectories(root).Select(Path.GetFileName).Where(v => ReleaseVersion.IsMatch(v)).ToList() : new List<string>();
            foreach (var gone in releases.Keys.Except(found).ToList()) releases.Remove(gone);
            foreach (var version in found)
            {
                var dir = Path.Combine(root, version);
                var signature = string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => new FileInfo(f)).Select(f => f.FullName + "|" + f.Length + "|" + f.LastWriteTimeUtc.Ticks));
                Release old;
                if (releases.TryGetValue(version, out old) && old.Signature == signature) continue;
                var release = Compute(version, dir);
                release.Signature = signature;
                releases[version] = release;
                Console.WriteLine("release " + version + (release.Error == null ? " " + ((object[])release.Manifest["files"]).Length + " files, " + release.TotalBytes + " bytes" : " skipped: " + release.Error));
            }
            return releases.Values.Where(x => x.Error == null).ToList();
        }

        static Release Compute(string version, string dir)
        {
            var release = new Release { Version = version };
            var launchPath = Path.Combine(dir, "launch.json");
            var launch = File.Exists(launchPath) ? Parse(File.ReadAllText(launchPath)) as Dictionary<string, object> : null;
            object exec, args;
            if (launch == null || !launch.TryGetValue("executable", out exec) || !(exec is string)) { release.Error = "launch.json has no executable"; return release; }
            if (!launch.TryGetValue("args", out args)) args = new object[0];
            var full = Relatives(Path.Combine(dir, "files"));
            var hd = Relatives(Path.Combine(dir, "packs", "hd"));
            var files = new List<object>();
            foreach (var rel in full.Keys.Where(k => !hd.ContainsKey(k)).OrderBy(k => k, StringComparer.Ordinal))
                files.Add(Describe(release, rel, full[rel]));
            foreach (var rel in hd.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                var entry = Describe(release, rel, hd[rel]);
                var b = full.ContainsKey(rel) ? Describe(release, rel, full[rel]) : new Dictionary<string, object> { { "size", 0L }, { "chunks", new string[0] } };
                entry["pack"] = "hd";
                entry["base"] = new Dictionary<string, object> { { "size", b["size"] }, { "chunks", b["chunks"] } };
                files.Add(entry);
            }
            if (!files.Any(f => (string)((Dictionary<string, object>)f)["path"] == (string)exec)) { release.Error = "the executable " + exec + " is not among files/"; return release; }
            release.TotalBytes = files.Sum(f => (long)((Dictionary<string, object>)f)["size"]);
            release.Manifest = new Dictionary<string, object>
            {
                { "format", 1 }, { "version", version }, { "chunkSize", ChunkSize },
                { "launch", new Dictionary<string, object> { { "executable", exec }, { "args", args } } },
                { "files", files.ToArray() },
            };
            return release;
        }

        /// <summary>Relative '/'-separated path to full path, for every file under dir.</summary>
        static Dictionary<string, string> Relatives(string dir)
        {
            var map = new Dictionary<string, string>();
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    map[f.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/')] = f;
            return map;
        }

        /// <summary>Hashes a file in 1 MiB slices and records where each slice can be read.</summary>
        static Dictionary<string, object> Describe(Release release, string rel, string file)
        {
            var chunks = new List<string>();
            long size;
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(file))
            {
                size = f.Length;
                var buffer = new byte[ChunkSize];
                for (long offset = 0; offset < size; offset += ChunkSize)
                {
                    int n = 0, got;
                    while (n < buffer.Length && (got = f.Read(buffer, n, buffer.Length - n)) > 0) n += got;
                    var hash = string.Concat(sha.ComputeHash(buffer, 0, n).Select(b => b.ToString("x2")));
                    chunks.Add(hash);
                    release.Chunks[hash] = new ChunkAt { File = file, Offset = offset, Length = n };
                }
            }
            return new Dictionary<string, object> { { "path", rel }, { "size", size }, { "chunks", chunks.ToArray() } };
        }
    }
}
