/*
 * Resolves which account and download servers to use, rewriting saved settings that still hold
 * retired addresses. It also keeps one login per account server in a file encrypted with Windows
 * DPAPI for the current user. UpgradeOrigins maps the saved server values through AccountServer
 * and DownloadServer and rewrites the settings file only when something changes. Save and Load
 * both name the file with FileFor, so a login is found again only under the exact server string it
 * was saved with. Load also falls back to a file written under the retired account address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WellaTia
{
    internal static class Credentials
    {
        public const string AccountOrigin  = "https://account.evlanix.example";
        public const string DownloadOrigin = "https://download.evlanix.example";
        private const string OldAccount = "https://apex.evlanix.example";
        /// <summary>
        /// An empty or null value, or the retired address compared case-insensitively after
        /// trimming trailing slashes, yields AccountOrigin. Any other saved value is returned
        /// untouched, trailing slash included.
        /// </summary>
        public static string AccountServer(string saved)
        {
            return !string.IsNullOrEmpty(saved) &&
                !string.Equals(saved.TrimEnd('/'), OldAccount, StringComparison.OrdinalIgnoreCase) ? saved : AccountOrigin;
        }
        /// <summary>
        /// Same rule as AccountServer: empty, null or the one retired address (case and trailing
        /// slashes ignored) maps to DownloadOrigin, and anything else is kept as saved.
        /// </summary>
        public static string DownloadServer(string saved)
        {
            return !string.IsNullOrEmpty(saved) &&
                !string.Equals(saved.TrimEnd('/'), "http://203.0.113.26:8090", StringComparison.OrdinalIgnoreCase) ? saved : DownloadOrigin;
        }
        public static void UpgradeOrigins(string path, Dictionary<string, object> settings)
        {
            if (settings == null) return;
            string account = AccountServer(Json.Str(settings, "server"));
            string download = DownloadServer(Json.Str(settings, "downloads"));
            // Returns early when both values came back unchanged and neither admin key is present,
            // so an already current settings file is never rewritten.
            if (account == Json.Str(settings, "server") &&
                download == Json.Str(settings, "downloads") &&
                !settings.ContainsKey("adminAim") &&
                !settings.ContainsKey("adminWall")) return;
            Dictionary<string, object> next = new Dictionary<string, object>(settings);
            next["server"] = account; next["downloads"] = download;
            next.Remove("adminAim"); next.Remove("adminWall");
            // Writes to a uniquely named file beside the target and swaps it in with File.Replace,
            // so the settings file is never left half written; the finally block deletes the
            // temporary file if the swap did not consume it.
            string temp = path + ".web-" + Guid.NewGuid().ToString("N");
            try { File.WriteAllText(temp, Json.Write(next), new UTF8Encoding(false)); File.Replace(temp, path, null); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static string LocalAppData
        {
            get { return Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }
        public static string UserDir
        {
            get { return Path.Combine(LocalAppData, "ApexExplorer"); }
        }
        /// <summary>
        /// The file name is the lowercase hex MD5 of the server string, 32 characters plus .bin.
        /// Each distinct string, even one differing only by a trailing slash, therefore gets its
        /// own file.
        /// </summary>
        public static string FileFor(string server)
        {
            using (MD5 md5 = MD5.Create())
                return Path.Combine(UserDir, "Saved", "Accounts",
                    string.Concat(md5.ComputeHash(Encoding.GetEncoding("ISO-8859-1").GetBytes(server)).Select(b => b.ToString("x2"))) + ".bin");
        }
        public static (string accountId, string credential)? Load(string server)
        {
            // Only the exact AccountOrigin string with no file of its own reads the file saved
            // under the retired address.
            if (server == AccountOrigin && !File.Exists(FileFor(server))) return ReadExact(OldAccount);
            return ReadExact(server);
        }
        static (string accountId, string credential)? ReadExact(string server)
        {
            try
            {
                Dictionary<string, object> saved = Json.Object(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FileFor(server)), null, DataProtectionScope.CurrentUser)));
                // Rejects a file whose stored server differs from the requested one or that lacks
                // either field; any read, decrypt or parse failure also ends in null via the
                // catch.
                return Json.Str(saved, "server") == server && Json.Str(saved, "accountId") != null && Json.Str(saved, "credential") != null ?
                    (Json.Str(saved, "accountId"), Json.Str(saved, "credential")) : ((string, string)?)null;
            }
            catch { return null; }
        }
        public static void Save(string server, string accountId, string credential)
        {
            byte[] data;
            // A DPAPI encryption failure surfaces as a LauncherException with code
            // secure_storage_unavailable, before anything touches the disk.
            try { data = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object> { { "server", server }, { "accountId", accountId }, { "credential", credential } })), null, DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { throw new LauncherException("secure_storage_unavailable"); }
            string file = FileFor(server);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The data goes to a .tmp sibling first and is then replaced or moved into place, so
            // an existing login survives a failed write.
            File.WriteAllBytes(file + ".tmp", data);
            if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
            else File.Move(file + ".tmp", file);
        }
    }
}
