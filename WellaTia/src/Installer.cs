/*
 * Validates release manifests, keeps an install journal under a hidden state directory, and
 * installs, repairs and uninstalls release files chunk by chunk. Install reads the previous state
 * and maps every chunk hash to its places in the previous release's files. It skips files already
 * complete, then runs a bounded worker pool over files and, inside each, over chunks. Each chunk
 * comes from the partial file, from a previous file, or from Client, and is written into a
 * `.download` file that is then swapped over the live file. The state file is always rewritten
 * through a temp file, and Repair and Uninstall read it back to find the installed files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WellaTia {
/// <summary>
/// All methods are static; everything that persists lives on disk in the state file, and the only
/// shared in-memory object is Client's HttpClient.
/// </summary>
internal static class Installer {
    /// <summary>
    /// Pack ids read back from the state file are filtered with this same pattern.
    /// </summary>
    private static readonly Regex PackId = new Regex("^[a-z]{1,16}$");
    /// <summary>
    /// Exactly 64 lowercase hex digits, the form Sha256 returns, so hashes can be compared as plain
    /// strings without case folding.
    /// </summary>
    private static readonly Regex Hex = new Regex("^[0-9a-f]{64}$");
    /// <summary>
    /// Each part is 0 or one to five digits with no leading zero, so every part fits an int;
    /// "1.02.3" and "1.2" are rejected.
    /// </summary>
    private static readonly Regex VersionRe = new Regex(@"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})$");
    /// <summary>
    /// A launch argument is a dash followed by 1 to 64 letters, digits or = . _ - characters, so it
    /// never holds spaces or quotes.
    /// </summary>
    private static readonly Regex Arg = new Regex(@"^-[A-Za-z0-9=._-]{1,64}$");
    /// <summary>
    /// SafeRelative refuses manifest paths whose first segment is this name, and Uninstall's sweep
    /// skips it until the final recursive delete.
    /// </summary>
    public const string StateDir = ".wellatia";

    /// <summary>
    /// Null gives false instead of reaching the regex.
    /// </summary>
    public static bool ValidVersion(string v) { return v != null && VersionRe.IsMatch(v); }

    /// <summary>
    /// Both arguments must already pass ValidVersion, or int.Parse or the fixed three-part loop
    /// throws. Parts compare numerically: for "1.10.0" against "1.9.5" the loop stops at the second
    /// part, 10 &gt; 9, and returns 1, where string order would give the opposite answer.
    /// </summary>
    public static int CompareVersions(string a, string b) {
        int[] pa = a.Split('.').Select(int.Parse).ToArray(), pb = b.Split('.').Select(int.Parse).ToArray();
        for (int i = 0; i < 3; i++) if (pa[i] != pb[i]) return pa[i] < pb[i] ? -1 : 1;
        return 0;
    }

    /// <summary>
    /// Only the first length bytes are hashed; the result is 64 lowercase hex characters, matching
    /// the Hex pattern.
    /// </summary>
    public static string Sha256(byte[] data, int length) {
        using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data, 0, length).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Accepts only forward-slash relative paths with no backslash, colon, leading slash, control
    /// or wildcard character. Every segment must be non-empty, not "." or "..", and must not end in
    /// a dot or space. For example, "a//b" fails on its empty segment.
    /// </summary>
    private static bool SafeRelative(string value) {
        if (string.IsNullOrEmpty(value) || value.Length > 400 || value.Contains('\\') || value.Contains(':')
            || value.StartsWith("/") || Regex.IsMatch(value, @"[\x00-\x1f<>""|?*]")) return false;
        var parts = value.Split('/');
        return parts.All(p => p.Length > 0 && p != "." && p != ".." && !p.EndsWith(".") && !p.EndsWith(" "))
            && !string.Equals(parts[0], StateDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every field is checked before anything is built, and any violation throws the same
    /// invalid_manifest error. A file's chunk count must equal its size divided by chunkSize,
    /// rounded up. For example, 5,000,000 bytes with a 1,048,576-byte chunk size gives (5,000,000 +
    /// 1,048,575) / 1,048,576 = 5 chunks, and a size of 0 needs an empty chunk list.
    /// </summary>
    public static Manifest ParseManifest(Dictionary<string, object> m) {
        var bad = new LauncherException("invalid_manifest");
        if (m == null || Json.Long(m, "format") != 1 || !ValidVersion(Json.Str(m, "version"))) throw bad;
        long chunkSize = Json.Long(m, "chunkSize") ?? 0;
        var files = Json.Arr(m, "files");
        var launch = Json.Obj(m, "launch");
        // The chunk size is kept between 1 MiB and 256 MiB, so the int cast when the Manifest is
        // built cannot overflow.
        if (chunkSize < 1024 * 1024 || chunkSize > 256L * 1024 * 1024 || files == null || files.Length > 100000 || launch == null) throw bad;
        string exec = Json.Str(launch, "executable");
        var args = Json.Arr(launch, "args");
        // The executable goes through the same path rules as files, and every argument must be a
        // string matching Arg.
        if (!SafeRelative(exec) || args == null || !args.All(a => a is string s && Arg.IsMatch(s))) throw bad;
        var manifest = new Manifest { Version = Json.Str(m, "version"), ChunkSize = (int)chunkSize, Executable = exec, Args = args.Cast<string>().ToArray(), Files = new List<FileEntry>() };
        // Case-insensitive, so two paths differing only in case count as duplicates, matching
        // Windows file names.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in files) {
            var f = o as Dictionary<string, object>;
            string path = Json.Str(f, "path");
            long? size = Json.Long(f, "size");
            var chunks = Json.Arr(f, "chunks");
            if (!SafeRelative(path) || !seen.Add(path) || size == null || size < 0 || chunks == null || chunks.Length != (size + chunkSize - 1) / chunkSize || !chunks.All(c => c is string s && Hex.IsMatch(s))) throw bad;
            var entry = new FileEntry { Path = path, Size = size.Value, Chunks = chunks.Cast<string>().ToArray() };
            string pack = Json.Str(f, "pack"); var b = Json.Obj(f, "base");
            // A file counts as a pack file if it names a pack or has a "base" key. The pack id and
            // a base size with a chunk list must then both be valid, and the executable itself may
            // not be a pack file.
            if (pack != null || f.ContainsKey("base")) {
                long? bs = Json.Long(b, "size"); var bc = Json.Arr(b, "chunks");
                // The base chunk count is checked against the base size with the same rounded-up
                // rule and the same chunk size.
                if (pack == null || !PackId.IsMatch(pack) || bs == null || bs < 0 || bc == null || bc.Length != (bs + chunkSize - 1) / chunkSize || !bc.All(x => x is string s && Hex.IsMatch(s)) || path == exec) throw bad;
                entry.Pack = pack; entry.BaseSize = bs.Value; entry.BaseChunks = bc.Cast<string>().ToArray();
            }
            // TotalBytes sums every file, pack files included; Repair uses it as its progress
            // total.
            manifest.Files.Add(entry); manifest.TotalBytes += size.Value;
        }
        // The executable must also be one of the listed files.
        if (!seen.Contains(exec)) throw bad;
        return manifest;
    }

    /// <summary>
    /// Manifest is the last fully installed release. A non-null PendingVersion marks an unfinished
    /// install, and Completed holds the paths finished for that version. A null Packs means no pack
    /// choice was recorded.
    /// </summary>
    class State { public Manifest Manifest; public List<string> Packs; public string PendingVersion; public HashSet<string> Completed = new HashSet<string>(); }
    private static string StatePath(string dir) { return Path.Combine(dir, StateDir, "install.json"); }

    /// <summary>
    /// Any failure gives null, exactly like having no install: a missing file, unreadable JSON, a
    /// stored manifest that fails ParseManifest, or a non-string pack or completed entry.
    /// </summary>
    private static State ReadState(string dir) {
        try {
            var o = Json.Object(File.ReadAllText(StatePath(dir)));
            var s = new State { Manifest = Json.Obj(o, "manifest") != null ? ParseManifest(Json.Obj(o, "manifest")) : null };
            var packs = Json.Arr(o, "packs");
            // Pack ids that do not match PackId are dropped instead of failing the read.
            if (packs != null) s.Packs = Enumerable.Cast<string>(packs).Where(p => PackId.IsMatch(p)).ToList();
            var p = Json.Obj(o, "pending");
            if (p != null) { s.PendingVersion = Json.Str(p, "version"); foreach (var c in Json.Arr(p, "completed") ?? new object[0]) s.Completed.Add((string)c); }
            // State holding neither an installed manifest nor a pending version counts as no
            // install.
            return s.Manifest == null && s.PendingVersion == null ? null : s;
        } catch { return null; }
    }

    /// <summary>
    /// The state is written to a ".tmp" file first and then moved over the real one, so an
    /// interruption leaves either the old or the new complete file.
    /// </summary>
    private static void WriteState(string dir, State s) {
        var path = StatePath(dir);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var o = new Dictionary<string, object>();
        if (s.Manifest != null) o["manifest"] = s.Manifest.ToJson();
        if (s.Packs != null) o["packs"] = s.Packs.ToArray();
        // "pending" and "installedAt" never appear together; the timestamp is written only when no
        // transaction is open.
        if (s.PendingVersion != null) o["pending"] = new Dictionary<string, object> { ["version"] = s.PendingVersion, ["completed"] = s.Completed.ToArray() };
        else o["installedAt"] = DateTime.UtcNow.ToString("o");
        File.WriteAllText(path + ".tmp", Json.Write(o));
        // File.Replace needs an existing destination, so the very first write uses File.Move
        // instead.
        if (File.Exists(path)) File.Replace(path + ".tmp", path, null); else File.Move(path + ".tmp", path);
    }

    /// <summary>
    /// Null when nothing is installed, or when only a pending transaction exists with no installed
    /// manifest.
    /// </summary>
    public static string InstalledVersion(string dir) {
        return ReadState(dir)?.Manifest?.Version;
    }

    /// <summary>
    /// True when a release is installed and either no pack list was recorded or the recorded list
    /// contains this pack.
    /// </summary>
    public static bool HasPack(string dir, string pack) {
        var s = ReadState(dir); return s?.Manifest != null && (s.Packs == null || s.Packs.Contains(pack));
    }

    /// <summary>
    /// LaunchArgs defaults to an empty array so callers can enumerate it without a null check.
    /// </summary>
    public class Status { public bool Installed, UpdateAvailable; public string Version, Pending, Latest, Executable; public List<string> Packs; public string[] LaunchArgs = new string[0]; }

    /// <summary>
    /// With no state only Latest is filled. UpdateAvailable is taken from latest.UpdateRequired,
    /// which Check already clears when the installed version is newer. Executable becomes an
    /// absolute path through Target, which throws invalid_manifest if the stored path resolves
    /// outside dir.
    /// </summary>
    public static Status GetStatus(string dir, LatestInfo latest) {
        var s = ReadState(dir);
        if (s == null) return new Status { Latest = latest?.Version };
        return new Status { Installed = s.Manifest != null, Version = s.Manifest?.Version, Pending = s.PendingVersion,
            Latest = latest?.Version, UpdateAvailable = latest != null && latest.UpdateRequired,
            Executable = s.Manifest != null ? Target(dir, s.Manifest.Executable) : null,
            LaunchArgs = s.Manifest?.Args ?? new string[0], Packs = s.Packs };
    }

    /// <summary>
    /// The root gets exactly one trailing directory separator, so "C:\Games" cannot prefix-match
    /// "C:\GamesX\...". The combined path is fully resolved before the check. For example, root
    /// "C:\Games\" with "bin/app.exe" gives "C:\Games\bin\app.exe".
    /// </summary>
    private static string Target(string dir, string rel) {
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new LauncherException("invalid_manifest");
        return full;
    }

    public static long FreeBytes(string dir) {
        // The install directory may not exist yet, so the path is walked up to its nearest
        // existing ancestor, and the free space of that ancestor's drive is returned.
        string d = Path.GetFullPath(dir);
        while (!Directory.Exists(d) && Path.GetDirectoryName(d) != null) d = Path.GetDirectoryName(d);
        return new DriveInfo(Path.GetPathRoot(d)).AvailableFreeSpace;
    }

    // A small fixed pool: a huge file list never means a huge number of tasks.
    private static async Task Pool<T>(IList<T> items, int limit, Func<T, Task> worker, CancellationToken cancel) {
        // Each worker claims the next item by atomically incrementing index. The first exception
        // is kept in failed, which also stops every worker from claiming more items. Only
        // min(limit, count) workers start, and an empty list starts none.
        int index = -1; Exception failed = null;
        var tasks = Enumerable.Range(0, Math.Min(limit, items.Count)).Select(_ => Task.Run(async () => {
            while (failed == null) {
                // Cancellation is checked only before claiming an item, so an item already running
                // finishes or fails on its own.
                if (cancel.IsCancellationRequested) throw new LauncherException("cancelled");
                int i = Interlocked.Increment(ref index); if (i >= items.Count) return;
                // Only the first error is recorded; rethrowing ends this worker.
                try { await worker(items[i]).ConfigureAwait(false); } catch (Exception e) { failed = failed ?? e; throw; }
            }
        })).ToArray();
        // Task.WhenAll would surface some task's exception. The catch instead rethrows the first
        // recorded worker error, or "cancelled" when workers stopped because of the token.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch { throw failed ?? new LauncherException("cancelled"); } // only failed/cancel stop the pool
    }

    /// <summary>
    /// Maps an IOException to "file_in_use" when it is a sharing violation, and anything else,
    /// including null, to "write_failed", with the relative path attached.
    /// </summary>
    private static LauncherException FileError(IOException error, string rel) {
        const int sharing = 0x0000FFFF & unchecked((int)0x80070020); // ERROR_SHARING_VIOLATION
        // Only the low 16 bits of HResult, the Win32 error code, are compared.
        return new LauncherException((error != null && (error.HResult & 0xFFFF) == (sharing & 0xFFFF)) ? "file_in_use" : "write_failed", rel);
    }

    /// <summary>
    /// Setting the position and the read or write that follows happen under one lock, so concurrent
    /// workers never move each other's file position.
    /// </summary>
    private class Locked : IDisposable { // one stream shared by concurrent chunk workers
        private readonly FileStream stream;
        private readonly object gate = new object();
        /// <summary>
        /// Lets Read return null after Dispose instead of throwing, while other workers may still
        /// hold a reference.
        /// </summary>
        private bool disposed;
        public Locked(FileStream s) { stream = s; }

        public long Length { get { lock (gate) return stream.Length; } }

        // Null when the span is not completely on disk or the handle is closed.
        public byte[] Read(long offset, int length) {
            // The buffer is allocated outside the lock to keep the locked section short.
            var buffer = new byte[length];
            lock (gate) {
                // A span that reaches past the current length returns null, and callers treat that
                // the same as a hash mismatch.
                if (disposed || offset + length > stream.Length) return null;
                stream.Position = offset;
                for (int read = 0; read < length; ) {
                    int n = stream.Read(buffer, read, length - read);
                    // A zero-byte read means end of stream, so a short span also returns null.
                    if (n == 0) return null;
                    read += n;
                }
            }
            return buffer;
        }

        public void Write(long offset, byte[] data) { lock (gate) { stream.Position = offset; stream.Write(data, 0, data.Length); } }
        public void SetLength(long length) { lock (gate) stream.SetLength(length); }
        /// <summary>
        /// Flush(true) writes through to disk, not only out of the .NET buffer.
        /// </summary>
        public void Flush() { lock (gate) stream.Flush(true); }
        /// <summary>
        /// disposed is set under the same lock that Read takes, so no read runs while the stream is
        /// being disposed.
        /// </summary>
        public void Dispose() { lock (gate) { disposed = true; stream.Dispose(); } }
    }

    public class Client { // download client, also used by Repair
        /// <summary>
        /// One HttpClient serves all instances. Redirects are not followed, so a 3xx response ends
        /// as download_failed. There is no overall timeout because each attempt gets its own
        /// 120-second token.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string baseUrl;
        /// <summary>
        /// Called once per attempt, with true only on a retry after a 401, so the callback can
        /// supply a fresh token.
        /// </summary>
        private readonly Func<bool, Task<string>> token;
        private readonly CancellationToken cancel;
        public Client(string baseUrl, Func<bool, Task<string>> token, CancellationToken cancel = default(CancellationToken)) {
            // The trailing slash is trimmed so baseUrl + "/" + rel holds exactly one slash.
            this.baseUrl = baseUrl.TrimEnd('/'); this.token = token; this.cancel = cancel;
        }

        /// <summary>
        /// Retries in two ways. Thrown errors, including a per-attempt timeout, are retried up to
        /// five times with delays of 500, 1000, 2000, 4000 and 8000 ms, and the sixth failure
        /// throws network_error. A 5xx status gets the same backoff. A 401 is retried once with a
        /// refreshed token: 401 then 401 again gives "unauthorized".
        /// </summary>
        private async Task<byte[]> Get(string rel) {
            int lastStatus = 0;
            for (int attempt = 0; ; attempt++) {
                if (cancel.IsCancellationRequested) throw new LauncherException("cancelled");
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                    // The timeout is linked to the caller's token. When only the timeout fires,
                    // the catch sees the caller's token still clear and retries.
                    timeout.CancelAfter(TimeSpan.FromSeconds(120));
                    try {
                        using (var r = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/" + rel)) {
                            r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await token(attempt > 0 && lastStatus == 401).ConfigureAwait(false));
                            r.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                            using (var resp = await Http.SendAsync(r, timeout.Token).ConfigureAwait(false)) {
                                lastStatus = (int)resp.StatusCode;
                                // The body is read only on success. Otherwise the response is
                                // disposed and the status decides below.
                                if (resp.IsSuccessStatusCode) return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            }
                        }
                    } catch (LauncherException) { throw; }
                      catch (Exception e) { if (cancel.IsCancellationRequested) throw new LauncherException("cancelled"); if (attempt >= 5) throw new LauncherException("network_error", e.Message); await Task.Delay(500 << attempt, cancel).ContinueWith(_ => {}).ConfigureAwait(false); continue; }
                }
                // Only the first attempt may be repeated for a 401.
                if (lastStatus == 401 && attempt < 1) continue;
                // ContinueWith swallows the cancellation of the delay itself, so a cancel is
                // reported as "cancelled" at the top of the next pass.
                if (lastStatus >= 500 && attempt < 5) { await Task.Delay(500 << attempt, cancel).ContinueWith(_ => {}).ConfigureAwait(false); continue; }
                // 401 and 403 map to unauthorized, 404 to release_not_found, and every other
                // status to download_failed, with the status code as detail.
                throw new LauncherException(lastStatus == 401 || lastStatus == 403 ? "unauthorized" : (lastStatus == 404 ? "release_not_found" : "download_failed"), lastStatus.ToString());
            }
        }

        /// <summary>
        /// True only when installed is non-empty, parses, and is strictly greater. For example,
        /// installed "2.0.0" against published "1.9.0" gives true, and Check then clears
        /// UpdateRequired.
        /// </summary>
        public static bool IsNewerVersion(string installed, string published) {
            try { return !string.IsNullOrEmpty(installed) && new Version(installed) > new Version(published); }
            catch (Exception) { return false; } // versions are validated, so this means the installed one is not parseable
        }

        /// <summary>
        /// A null installed version is sent as an empty, escaped query value. The manifest path
        /// must be exactly "releases/&lt;latest&gt;.json", so the manifest fetched later is always
        /// the one named after the reported version.
        /// </summary>
        public async Task<LatestInfo> Check(string installed) {
            Dictionary<string, object> o;
            // A FormatException while parsing the response is reported as invalid_manifest, and
            // other errors pass through.
            try { o = Json.Object(Encoding.UTF8.GetString(await Get("api/check?version=" + Uri.EscapeDataString(installed ?? "")).ConfigureAwait(false))); }
            catch (FormatException) { throw new LauncherException("invalid_manifest"); }
            string latest = Json.Str(o, "latest"), manifest = Json.Str(o, "manifest"); bool? required = Json.Bool(o, "updateRequired");
            if (!Installer.ValidVersion(latest) || manifest != "releases/" + latest + ".json" || required == null) throw new LauncherException("invalid_manifest");
            var l = Json.Obj(o, "launcher");
            // UpdateRequired holds only when the server requires it and the local version is not
            // already newer. TotalBytes falls back to 0, and an invalid launcher version becomes
            // null.
            return new LatestInfo { Version = latest, Manifest = manifest, UpdateRequired = required.Value && !IsNewerVersion(installed, latest), TotalBytes = Json.Long(o, "totalBytes") ?? 0,
                LauncherVersion = Installer.ValidVersion(Json.Str(l, "version")) ? Json.Str(l, "version") : null, LauncherPath = Json.Str(l, "path") };
        }

        /// <summary>
        /// After full validation, the manifest's own version must also equal the version Check
        /// reported.
        /// </summary>
        public async Task<Manifest> GetManifest(LatestInfo latest) {
            Manifest m;
            try { m = Installer.ParseManifest(Json.Object(Encoding.UTF8.GetString(await Get(latest.Manifest).ConfigureAwait(false)))); }
            catch (FormatException) { throw new LauncherException("invalid_manifest"); }
            if (m.Version != latest.Version) throw new LauncherException("invalid_manifest");
            return m;
        }

        /// <summary>
        /// Chunks are fetched from a directory named after the hash's first two characters. A body
        /// whose length or SHA-256 differs throws corrupt_download, and Get does not retry it.
        /// </summary>
        public async Task<byte[]> Chunk(string hash, int length) {
            byte[] data = await Get("chunks/" + hash.Substring(0, 2) + "/" + hash).ConfigureAwait(false);
            if (data.Length != length || Installer.Sha256(data, data.Length) != hash) throw new LauncherException("corrupt_download");
            return data;
        }
    }

    /// <summary>
    /// Files run in a pool of min(4, concurrency), and each file runs its own chunk pool of
    /// concurrency. With the default of 4, up to 4 × 4 = 16 chunk jobs can run at once. A null
    /// packs means no pack choice is recorded.
    /// </summary>
    public static async Task Install(string dir, Client client, Manifest manifest, Action<Progress> onProgress, CancellationToken cancel, int concurrency = 4, ICollection<string> packs = null) {
        // In-place installation: the user picks exactly the directory and that
        // is all we write — no leftover or temp files anywhere else. The files
        // on disk are the checkpoint: on (any) start we hash each file and skip
        // what already matches, so an interrupted or updating download resumes
        // instead of starting over. The state file records only progress
        // metadata; an interrupted run has nothing pending to finish because the
        // per-file hash checks are the checkpoint. A non-null PendingVersion
        // marks a transaction so Repair can still recover an interrupted one.
        var recorded = packs == null || manifest.PackIds.Count == 0 ? null
            : manifest.PackIds.Where(packs.Contains).ToList();
        // recorded, computed just above from the unresolved manifest, is null when no packs were
        // chosen or the manifest has none. It is stored in the state only after success.
        manifest = manifest.Resolve(packs);
        // Target and the state path need the full path, and the directory must exist before free
        // space is measured and the journal is written.
        dir = Path.GetFullPath(dir); Directory.CreateDirectory(dir);
        // With no readable state, previous stays null and no local data can be reused.
        var state = ReadState(dir) ?? new State();
        var previous = state.Manifest; // sizes+chunks the local files are known

        // A different target version starts a new transaction; otherwise the
        // journal is kept and, more importantly, the files themselves are
        // checked, so work already on disk is not downloaded again.
        // An interrupted install may have replaced files that its journal does not name, so then
        // no file is taken as unchanged from the previous release without hashing.
        bool interrupted = state.PendingVersion != null;
        if (state.PendingVersion != manifest.Version) { state.PendingVersion = manifest.Version; state.Completed.Clear(); }

        // Which layout the existing (possibly just-updated) files are in, so a
        // delta update can reuse unchanged data stored at its old offsets.
        var old = (previous?.Files ?? new List<FileEntry>()).ToDictionary(f => f.Path);
        // Maps each chunk hash to every (path, offset, length) where it occurred in the previous
        // release, using that release's chunk size. For example, with 4 MiB chunks a 10 MiB file's
        // third chunk sits at offset 8 MiB with length 10 − 8 = 2 MiB. Lengths are compared again
        // before reuse because the chunk size may have changed.
        var sources = new Dictionary<string, List<(string path, long offset, int length)>>();
        foreach (var f in previous?.Files ?? new List<FileEntry>())
            for (int i = 0; i < f.Chunks.Length; i++) {
                List<(string, long, int)> where;
                if (!sources.TryGetValue(f.Chunks[i], out where)) sources[f.Chunks[i]] = where = new List<(string, long, int)>();
                where.Add((f.Path, (long)i * previous.ChunkSize, (int)Math.Min(previous.ChunkSize, f.Size - (long)i * previous.ChunkSize)));
            }

        // Up to 4 workers write one file at a time. Whatever is already on disk
        // (each file may be partially written by earlier runs) is hashed and
        // skipped, so every start makes forward progress.
        var todo = new List<FileEntry>();
        // Files that need no work are filtered out before the space check and the pool.
        foreach (var f in manifest.Files) {
            string file = Target(dir, f.Path);
            // Already finished in this transaction and of the right length: skipped without
            // re-hashing.
            if (state.Completed.Contains(f.Path) && File.Exists(file) && new FileInfo(file).Length == f.Size) continue;
            FileEntry oldEntry;
            // Unchanged since the previous release (same size, chunk size and chunk list), of the
            // right length on disk and with no interrupted install before: marked complete without
            // hashing.
            if (!interrupted && old.TryGetValue(f.Path, out oldEntry) && oldEntry.Size == f.Size && previous.ChunkSize == manifest.ChunkSize && oldEntry.Chunks.SequenceEqual(f.Chunks) && File.Exists(file) && new FileInfo(file).Length == f.Size) { state.Completed.Add(f.Path); continue; }
            todo.Add(f);
        }

        // The space check leaves out what partial downloads already hold.
        long needed = todo.Sum(f => f.Size);
        long free = FreeBytes(dir);
        // A partial ".download" counts against what is still missing. For example, a 100 MiB file
        // with a 60 MiB partial adds 40 MiB, while needed still counts the full 100 MiB as the
        // progress total.
        long missing = todo.Sum(f => {
            string partial = Target(dir, f.Path) + ".download";
            return Math.Max(0L, f.Size - (File.Exists(partial) ? new FileInfo(partial).Length : 0L));
        });
        // A margin of 256 MiB beyond the missing bytes is required.
        if (free < missing + 256L * 1024 * 1024) throw new LauncherException("disk_full", new Dictionary<string, object> { ["needed"] = missing, ["free"] = free });

        // Written before any chunk work, so the pending version and the Completed set are on disk
        // if the run is interrupted.
        WriteState(dir, state);
        long done = 0, downloaded = 0; var clock = Stopwatch.StartNew();
        // Clock time of the last journal write, used to space the writes during the pool.
        long journalAt = 0;
        // Progress goes out on every completed chunk with no cap.
        Action<string> report = (file) => onProgress?.Invoke(new Progress { Phase = "install", File = file, Done = Interlocked.Read(ref done), Total = needed, Downloaded = Interlocked.Read(ref downloaded), Elapsed = clock.Elapsed.TotalSeconds });
        // An initial report with Done at 0 goes out before any file starts.
        report(null);
        var handles = new Dictionary<string, Locked>(StringComparer.OrdinalIgnoreCase); // read handles to the previous files, opened on demand
        // Failed opens are cached as null, so a missing previous file is not reopened for every
        // chunk. The share flags let other handles write or delete the file while this read handle
        // stays open.
        Func<string, Locked> Handle = rel => {
            lock (handles) {
                Locked h;
                if (handles.TryGetValue(rel, out h)) return h;
                try { h = new Locked(new FileStream(Target(dir, rel), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)); }
                catch { h = null; }
                handles[rel] = h;
                return h;
            }
        };
        try {
        await Pool(todo, Math.Min(4, concurrency), async f => {
            string file = Target(dir, f.Path), partial = file + ".download";
            // Parent directories are created per file because the manifest paths can be nested.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The chunks are written into `.download` and renamed over the live
            // file only once complete: the running instance keeps its old
            // binary open until the new one is ready, so nearly the whole
            // install runs against the app the user actually has.
            using (var output = new Locked(new FileStream(partial, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))) {
                // The partial is resized to the final size but keeps its bytes, so chunks written
                // by an earlier run can be re-hashed and skipped.
                if (output.Length != f.Size) output.SetLength(f.Size);
                // One (hash, offset, length) per chunk, where only the last may be short. For
                // example, 2.5 MiB at 1 MiB chunks gives lengths 1, 1 and 0.5 MiB at offsets 0, 1
                // and 2 MiB.
                await Pool(f.Chunks.Select((hash, i) => (hash, (long)i * manifest.ChunkSize, (int)Math.Min(manifest.ChunkSize, f.Size - (long)i * manifest.ChunkSize))).ToList(), concurrency, async c => {
                    // A chunk already right at its offset needs no download and
                    // no copy. Otherwise the previous version's same file is
                    // checked first so that only the delta is fetched over the
                    // network; both are hash-verified before use.
                    var data = output.Read(c.Item2, c.Item3);
                    // Counts toward done but not toward downloaded.
                    if (data != null && Sha256(data, c.Item3) == c.Item1) {
                        Interlocked.Add(ref done, c.Item3); report(f.Path); return;
                    }
                    // Cleared so rejected local bytes are never written.
                    data = null;
                    List<(string, long, int)> srcs;
                    if (sources.TryGetValue(c.Item1, out srcs))
                        foreach (var src in srcs) {
                            // Only a span of the same length can match, because the previous chunk
                            // size may differ.
                            if (src.Item3 != c.Item3) continue;
                            // A null handle (the file could not be opened) or a short read just
                            // moves on to the next source.
                            var got = Handle(src.Item1)?.Read(src.Item2, src.Item3);
                            if (got != null && Sha256(got, c.Item3) == c.Item1) { data = got; break; }
                        }
                    if (data == null) {
                        data = await client.Chunk(c.Item1, c.Item3).ConfigureAwait(false);
                        // downloaded counts only network bytes, while done counts every verified
                        // chunk.
                        Interlocked.Add(ref downloaded, c.Item3);
                    }
                    output.Write(c.Item2, data);
                    Interlocked.Add(ref done, c.Item3);
                    report(f.Path);
                }, cancel).ConfigureAwait(false);
                // The partial is flushed to disk before its handle closes and it replaces the live
                // file.
                output.Flush();
                }
                // The cached read handle on this path's previous file is closed before replacing
                // it. Later lookups of this path open the new file and hash-verify it like any
                // other source.
                lock (handles) {
                    Locked prev;
                    if (handles.TryGetValue(f.Path, out prev)) { if (prev != null) prev.Dispose(); handles.Remove(f.Path); }
                }
                // File.Replace needs an existing destination, so a newly added file is moved into
                // place instead.
                try { if (File.Exists(file)) File.Replace(partial, file, null); else File.Move(partial, file); }
                catch (IOException error) { throw FileError(error, f.Path); }
                catch (UnauthorizedAccessException) { throw new LauncherException("file_in_use", f.Path); }
                // The lock guards the non-thread-safe Completed set and the throttle, allowing at
                // most one journal write per 1.5 s. Files finishing at 0.4 s and 1.0 s write
                // nothing, and one finishing at 1.6 s writes and sets journalAt to 1600 ms.
                lock (state) {
                    state.Completed.Add(f.Path);
                    if (clock.ElapsedMilliseconds - journalAt >= 1500) { WriteState(dir, state); journalAt = clock.ElapsedMilliseconds; }
                }
        }, cancel).ConfigureAwait(false);
        } finally { // a failed or cancelled run must never pin the target for the next attempt
            // Null entries are failed opens and have nothing to dispose.
            lock (handles) { foreach (var h in handles.Values) if (h != null) h.Dispose(); }
            // PendingVersion is still set here, so this write keeps the open transaction and its
            // Completed set for the next run or for Repair.
            lock (state) WriteState(dir, state); // final cursors, even if a file failed
        }

        // Anything previously installed that the new release no longer ships.
        var keep = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Paths shipped by the previous release but absent from the new one, compared without
        // case, are deleted.
        foreach (var f in previous?.Files ?? new List<FileEntry>())
            if (!keep.Contains(f.Path)) File.Delete(Target(dir, f.Path));

        // The new state has no PendingVersion, so WriteState stamps installedAt and the Completed
        // set is dropped.
        WriteState(dir, new State { Manifest = manifest, Packs = recorded }); // success
        // Prunes directories emptied by the deletions above.
        RemoveEmptyDirs(dir, dir);
        // The final report uses the plain totals because every worker has finished.
        onProgress?.Invoke(new Progress { Phase = "done", Done = done, Total = needed, Downloaded = downloaded, Elapsed = clock.Elapsed.TotalSeconds });
    }

    // Verifies every file byte by byte and re-fetches only damaged spans.
    public static async Task<int> Repair(string dir, Client client, Action<Progress> onProgress, CancellationToken cancel, int concurrency = 4) {
        // Files are handled one at a time, with their chunks in a pool. A missing file is created
        // and a wrong length is corrected, then every chunk is hashed in place. Mismatches are
        // fetched and written straight into the live file, with no ".download". Returns the number
        // of chunks replaced.
        dir = Path.GetFullPath(dir);
        // A state with only a pending transaction has no manifest and counts as not installed.
        var state = ReadState(dir); var manifest = state?.Manifest ?? throw new LauncherException("not_installed");
        // The files go back to this manifest, so an open install's finished files are checked
        // again when it resumes.
        if (state.Completed.Count > 0) { state.Completed.Clear(); WriteState(dir, state); }
        // total is the full release size because every byte is verified.
        long total = manifest.TotalBytes, done = 0, downloaded = 0; int repaired = 0; var clock = Stopwatch.StartNew();
        foreach (var f in manifest.Files) {
            string file = Target(dir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Locked handle;
            // OpenOrCreate recreates a deleted file. A file that cannot be opened for writing maps
            // to file_in_use or write_failed.
            try { handle = new Locked(new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)); }
            catch (IOException error) { throw FileError(error, f.Path); }
            catch (UnauthorizedAccessException) { throw new LauncherException("file_in_use", f.Path); }
            using (handle) {
                if (handle.Length != f.Size) handle.SetLength(f.Size);
                var spans = f.Chunks.Select((hash, i) => (hash, (long)i * manifest.ChunkSize, (int)Math.Min(manifest.ChunkSize, f.Size - (long)i * manifest.ChunkSize))).ToList();
                await Pool(spans, concurrency, async c => {
                    var local = handle.Read(c.Item2, c.Item3);
                    // A chunk that is short or fails its hash is re-fetched. repaired counts
                    // chunks, not files.
                    if (local == null || Sha256(local, c.Item3) != c.Item1) { var data = await client.Chunk(c.Item1, c.Item3).ConfigureAwait(false); handle.Write(c.Item2, data); Interlocked.Add(ref downloaded, c.Item3); Interlocked.Increment(ref repaired); }
                    Interlocked.Add(ref done, c.Item3);
                    onProgress?.Invoke(new Progress { Phase = "repair", File = f.Path, Done = Interlocked.Read(ref done), Total = total, Downloaded = Interlocked.Read(ref downloaded), Elapsed = clock.Elapsed.TotalSeconds });
                }, cancel).ConfigureAwait(false);
                // Written through to disk before the next file is opened.
                handle.Flush();
            }
        }
        onProgress?.Invoke(new Progress { Phase = "done", Done = done, Total = total, Downloaded = downloaded, Elapsed = clock.Elapsed.TotalSeconds });
        // Zero means every chunk already matched.
        return repaired;
    }

    /// <summary>
    /// Depth-first, so a parent left empty after its children are removed is removed too. The root
    /// itself is always kept, and errors are ignored.
    /// </summary>
    private static void RemoveEmptyDirs(string dir, string root) {
        string[] children;
        try { children = Directory.GetDirectories(dir); } catch { return; }
        foreach (var c in children) RemoveEmptyDirs(c, root);
        if (!string.Equals(dir, root, StringComparison.OrdinalIgnoreCase) && !Directory.EnumerateFileSystemEntries(dir).Any())
            try { Directory.Delete(dir); } catch { }
    }

    /// <summary>
    /// Deletes the manifest's files and their ".download" partials, then sweeps other ".download"
    /// files outside the state directory. It removes the state directory and empty folders, and
    /// removes dir itself only if empty. Files not named in the manifest are kept.
    /// </summary>
    public static void Uninstall(string dir) {
        dir = Path.GetFullPath(dir);
        // A pending-only state has no manifest, so the per-file loop does nothing, but the sweep
        // and the state removal still run.
        var state = ReadState(dir) ?? throw new LauncherException("not_installed");
        foreach (var f in state.Manifest?.Files ?? new List<FileEntry>()) {
            string file = Target(dir, f.Path);
            // Deleting a file that does not exist does not throw, so missing files are fine.
            try { File.Delete(file); File.Delete(file + ".download"); }
            catch (IOException error) { throw FileError(error, f.Path); }
            catch (UnauthorizedAccessException) { throw new LauncherException("file_in_use", f.Path); }
        }
        // sweep downloads left under other (old layout) directories
        foreach (var f in Directory.EnumerateFiles(dir, "*.download", SearchOption.AllDirectories).ToList())
            if (!f.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar).StartsWith(StateDir + Path.DirectorySeparatorChar)) File.Delete(f);
        // The state directory goes last, so if an earlier delete throws, the state remains for
        // another attempt.
        Directory.Delete(Path.Combine(dir, StateDir), true);
        RemoveEmptyDirs(dir, dir);
        // A failure to delete the now-empty directory is ignored.
        if (!Directory.EnumerateFileSystemEntries(dir).Any()) try { Directory.Delete(dir); } catch { }
    }
}
}
