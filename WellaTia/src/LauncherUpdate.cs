/*
 * Handles the launcher's self-update in three steps: Check, Download, then Handoff. Check asks the
 * account server for update details, and Parse validates them into a LauncherUpdateInfo. Download
 * fetches the setup file into the cache folder and uses Matches to verify its size and SHA-256.
 * Handoff receives the path that Download returned as its installer. It copies the helper into the
 * cache, writes a JSON request file and starts the helper. All requests go through one static
 * HttpClient with redirects disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace WellaTia {
/// <summary>
/// Holds update details that Parse has already validated; Download and Handoff rely on those
/// checks.
/// </summary>
internal sealed class LauncherUpdateInfo {
    public string Version;
    public string Path;
    public string Sha256;
    public long Size;
}

internal static class LauncherUpdate {
    /// <summary>
    /// With redirects off, a 3xx reply is not followed and fails the IsSuccessStatusCode checks.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };
    /// <summary>
    /// Allows only two file names, each with a version of three numeric parts of 1–5 digits, for
    /// example launcher/ApexFlowLauncher_1.4.12_Setup.exe.
    /// </summary>
    public static readonly Regex SetupPath = new Regex(@"^launcher/(?:ApexFlowLauncher|ApexExplorerLauncher)_[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}_Setup\.exe$");

    public static LauncherUpdateInfo Parse(Dictionary<string, object> data) {
        string version = data.Str("version");
        string path = data.Str("path");
        string hash = data.Str("sha256");
        long? size = data.Long("size");
        // The path must contain "_" + version + "_", so its file name carries the reported
        // version. The hash must be 64 lowercase hex digits, and the size must be between 1 and
        // 134217728 bytes (128 MiB).
        if (!Installer.ValidVersion(version) || path == null || !SetupPath.IsMatch(path) || !path.Contains(
                "_" + version + "_") || hash == null || !Regex.IsMatch(hash, "^[0-9a-f]{64}$") ||
            size == null || size <= 0 || size > 128L * 1024 * 1024)
            throw new LauncherException("invalid_launcher_update");
        return new LauncherUpdateInfo { Version = version, Path = path, Sha256 = hash, Size = size.Value };
    }

    public static async Task<LauncherUpdateInfo> Check(string accountServer, CancellationToken cancel = default(CancellationToken)) {
        Uri server; if (!Uri.TryCreate(accountServer, UriKind.Absolute, out server) || server.UserInfo != "" ||
            server.AbsolutePath != "/" || server.Query != "" || server.Fragment != "" ||
            server.Scheme != "https" && (server.Scheme != "http" || !server.IsLoopback)) throw new LauncherException("invalid_server");
        // The linked source cancels on the caller's token or after 15 seconds, whichever comes
        // first.
        using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(server, "/api/launcher/update"))) {
                // Sends no-cache so that a cached copy of an older reply is not served.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false)) {
                    if (!response.IsSuccessStatusCode) throw new LauncherException("launcher_update_unavailable");
                    // A body that is not a JSON object raises FormatException from Json.Object
                    // rather than a LauncherException.
                    return Parse(Json.Object(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
                }
            }
        }
    }

    /// <summary>
    /// The length is checked first so that a file of the wrong size is never hashed. The hex digest
    /// has its dashes removed and is lowercased to match the form Parse requires.
    /// </summary>
    public static bool Matches(string path, string expectedHash, long expectedSize) {
        if (!File.Exists(path) || new FileInfo(path).Length != expectedSize) return false;
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == expectedHash;
        }
    }

    public static async Task<string> Download(string downloads, LauncherUpdateInfo info, string cache,
                                        Action<Progress> progress, CancellationToken cancel) {
        // Trailing slashes are trimmed and one is appended, so any path segment is rejected.
        // Unlike Check, plain http is allowed for any host here.
        Uri root; if (!Uri.TryCreate(downloads.TrimEnd('/') + "/", UriKind.Absolute, out root) ||
            root.UserInfo != "" || root.AbsolutePath != "/" || root.Query != "" || root.Fragment != "" ||
            root.Scheme != "https" && root.Scheme != "http") throw new LauncherException("invalid_server");
        Directory.CreateDirectory(cache);
        string destination = Path.Combine(cache, "ApexFlowLauncher_Setup.exe");
        // A cached setup that already matches is returned without downloading again.
        if (Matches(destination, info.Sha256, info.Size)) return destination;
        string partial = destination + ".download";
        // Headers-only completion streams the body instead of buffering it, and info.Path is
        // resolved against the root.
        using (HttpResponseMessage response = await Http.GetAsync(new Uri(root, info.Path),
                   HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false)) {
            if (!response.IsSuccessStatusCode) throw new LauncherException("download_failed");
            // When Content-Length is present it must equal the expected size. When it is absent,
            // the running count below limits the download.
            if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength.Value != info.Size)
                throw new LauncherException("corrupt_download");
            Stopwatch clock = Stopwatch.StartNew();
            long done = 0;
            using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) {
                byte[] buffer = new byte[65536]; int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0) {
                    done += read;
                    // Stops as soon as the total passes the expected size, for example at 65536
                    // bytes when the size is 1000.
                    if (done > info.Size) throw new LauncherException("corrupt_download");
                    await output.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
                    if (progress != null) progress(new Progress {
                        Phase = "launcher", Done = done, Total = info.Size, Downloaded = done, Elapsed = clock.Elapsed.TotalSeconds
                    });
                }
                // Flushes through to disk before the file is closed and hashed again.
                output.Flush(true);
            }
        }
        // On a mismatch the partial file stays, and FileMode.Create overwrites it on the next
        // attempt.
        if (!Matches(partial, info.Sha256, info.Size)) throw new LauncherException("corrupt_download");
        // File.Replace needs an existing destination, so Move is used when there is none.
        if (File.Exists(destination)) File.Replace(partial, destination, null); else File.Move(partial, destination);
        return destination;
    }

    public static void Handoff(string installer, LauncherUpdateInfo info, string helperSource, string cache) {
        string helper = Path.Combine(cache, "ApexFlowUpdater.exe");
        File.Copy(helperSource, helper, true);
        // The helper's .config is copied as well, and File.Copy throws if it is absent beside
        // helperSource.
        File.Copy(helperSource + ".config", helper + ".config", true);
        string install = null;
        // The install folder is read from the current user's uninstall entry, with a per-user
        // Programs folder as the fallback.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ApexExplorerLauncher"))
            install = key == null ? null : key.GetValue("InstallLocation") as string;
        if (string.IsNullOrWhiteSpace(install))
            install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ApexFlowLauncher");
        Process parent = Process.GetCurrentProcess();
        Dictionary<string, object> request = new Dictionary<string, object>()
        {
            ["parentPid"] = parent.Id, ["parentStarted"] = parent.StartTime.ToUniversalTime().Ticks,
            ["installer"] = installer, ["sha256"] = info.Sha256, ["size"] = info.Size,
            ["version"] = info.Version,
            ["launcher"] = Path.Combine(Path.GetFullPath(install), "ApexFlowLauncher.exe")
        };
        string payload = Path.Combine(cache, "update-request.json");
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(payload, Json.Write(request), new UTF8Encoding(false));
        // The payload path is quoted so it passes as one argument even with spaces. The helper is
        // neither awaited nor watched.
        Process.Start(new ProcessStartInfo(helper, "\"" + payload + "\"") {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cache
        });
    }
}
}
