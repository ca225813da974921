/*
 * Prepares a locally installed game client to join a reserved server. Prepare checks the
 * reservation, picks a language, clears old command files, empties the bootstrap log under the
 * client's platform folder and builds the start info. After the process starts, Connect reads the
 * log as it grows, writes the connect commands and lobby script once the client reports its inbox
 * ready, and returns when a sign-on line appears. ApplyVideoConfig, RememberDisplay and
 * RestoreDisplay edit the per-user videoconfig file found by VideoConfigPath and keep side files
 * so the earlier values can be written back. These file helpers replace files through a temporary
 * copy and report a status string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WellaTia
{
    internal static class NativeGame
    {
        /// <summary>
        /// Returns 0 on success; the string it hands back must be freed with CoTaskMemFree, which
        /// VideoConfigPath does in a finally block.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

        public const string DuelMode = "duel_thunderdome";
        /// <summary>
        /// Playlist token form "-af_&lt;mode&gt;-0", which LobbyPresetScript adds when the duel
        /// queue is enabled.
        /// </summary>
        public const string DuelTile = "-af_duel_thunderdome-0";
        /// <summary>
        /// LobbyPresetScript adds a mode from this list only when the reservation's rangeModes
        /// names it. IsFiringRangePlace also accepts these names.
        /// </summary>
        public static readonly string[] RangeModeNames =
        {
            "firing_range_classic"
        };
        /// <summary>
        /// Order here, not the reservation's order, sets the order of the tokens in the lobby
        /// script.
        /// </summary>
        public static readonly string[] ExplorationModeNames =
        {
            "explore_kings_canyon", "explore_worlds_edge", "explore_olympus",
            "explore_storm_point", "explore_broken_moon", "explore_e_district"
        };
        /// <summary>
        /// Always the first token of the visible-playlist string, whatever the reservation holds.
        /// </summary>
        static readonly string[] LobbyBaseModes =
        {
            "-af_firing_range-0"
        };
        /// <summary>
        /// Pairs of [key, value] written as "setting.&lt;key&gt;" lines in videoconfig for the
        /// "light" preset.
        /// </summary>
        public static readonly string[][] LightVideoConfig =
        {
            new [] { "csm_enabled", "0" }, new [] { "r_lod_switch_scale", "0" },
            new [] { "cl_particle_fallback_base", "4" },
            new [] { "cl_particle_fallback_multiplier", "3" },
            new [] { "cl_ragdoll_maxcount", "0" }, new [] { "cl_gib_allow", "0" },
            new [] { "mat_picmip", "4" }, new [] { "stream_memory", "0" }
        };
        /// <summary>
        /// The first eight pairs equal LightVideoConfig; the rest go further for "ultra".
        /// </summary>
        public static readonly string[][] UltraVideoConfig =
        {
            new [] { "csm_enabled", "0" }, new [] { "r_lod_switch_scale", "0" },
            new [] { "cl_particle_fallback_base", "4" },
            new [] { "cl_particle_fallback_multiplier", "3" },
            new [] { "cl_ragdoll_maxcount", "0" }, new [] { "cl_gib_allow", "0" },
            new [] { "mat_picmip", "4" }, new [] { "stream_memory", "0" },
            new [] { "mat_forceaniso", "1" }, new [] { "mat_mip_linear", "0" },
            new [] { "particle_cpu_level", "0" }, new [] { "r_createmodeldecals", "0" },
            new [] { "r_decals", "0" }, new [] { "cl_ragdoll_self_collision", "0" },
            new [] { "shadow_enable", "0" }, new [] { "shadow_depth_dimen_min", "0" },
            new [] { "shadow_depth_upres_factor_max", "0" },
            new [] { "shadow_maxdynamic", "0" }, new [] { "volumetric_lighting", "0" },
            new [] { "volumetric_fog", "0" }, new [] { "ssao_quality", "0" },
            new [] { "csm_coverage", "1" }, new [] { "csm_cascade_res", "512" },
            new [] { "mat_antialias_mode", "12" }, new [] { "dvs_enable", "1" },
            new [] { "dvs_gpuframetime_min", "3000" },
            new [] { "dvs_gpuframetime_max", "3300" }
        };
        /// <summary>
        /// Union of both presets' keys, each listed once: 27 keys, since all 8 light keys are among
        /// the 27 ultra keys. ApplyVideoConfig backs up and restores exactly these keys, so a key
        /// added to either preset is covered automatically.
        /// </summary>
        static readonly string[] ManagedVideoKeys = LightVideoConfig.Concat(UltraVideoConfig)
            .Select(kv => kv[0]).Distinct().ToArray();
        /// <summary>
        /// RememberDisplay needs all four of these keys present, each with a value of 1 to 5
        /// digits.
        /// </summary>
        public static readonly string[] DisplayVideoKeys =
        {
            "defaultres", "defaultresheight", "fullscreen", "nowindowborder"
        };
        /// <summary>
        /// Used for every read and write of videoconfig and its side files, so a file is rewritten
        /// with the same encoding it was read with.
        /// </summary>
        static readonly Encoding Bytes = Encoding.GetEncoding(28591);
        /// <summary>
        /// Command-line form of the light preset. The leading space lets it be appended straight
        /// after the other start arguments.
        /// </summary>
        public const string LightGraphicsArguments = " +cl_particle_fallback_base 4 +cl_particle_fallback_multiplier 3 +cl_ragdoll_maxcount 0 +cl_gib_allow 0 +r_lod_switch_scale 0 +csm_enabled 0 +mat_picmip 4 +stream_memory 0";
        /// <summary>
        /// The extra post-process switch is passed only here and has no entry in UltraVideoConfig.
        /// </summary>
        public const string UltraGraphicsArguments = LightGraphicsArguments + " +mat_postprocess_enable 0";

        public static bool IsNative(string executable)
        {
            // Only the file name is compared, ignoring case and directory, so
            // "D:\x\S30_LAUNCHER.EXE" counts as native.
            return string.Equals(Path.GetFileName(executable), "s30_launcher.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the reservation and returns newline-separated console commands. Any invalid field
        /// throws a LauncherException instead of returning partial text.
        /// </summary>
        public static string ConnectCommands(Dictionary<string, object> reservation)
        {
            var name = Json.Str(reservation, "name");
            var nucleus = Json.Str(reservation, "nucleusId");
            // A missing endpoint becomes "", which splits into one part and then fails the
            // ep.Length check.
            var endpoint = Json.Str(reservation, "endpoint") ?? "";
            var ep = endpoint.Split(':');
            IPAddress ip;
            int port;
            // The name must be non-blank, at most 48 characters and 127 UTF-8 bytes, and free of
            // control characters, DEL, double quotes, semicolons and backslashes, because it is
            // placed inside double quotes in the command text.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 48 ||
                System.Text.Encoding.UTF8.GetByteCount(name) > 127 ||
                Regex.IsMatch(name, "[\\x00-\\x1f\\x7f\";\\\\]"))
                throw new LauncherException("invalid_native_name", null);
            ulong nid;
            if (!ulong.TryParse(nucleus, out nid) || nid == 0 ||
                !Regex.IsMatch(nucleus, "^[0-9]+$") || ep.Length != 2 ||
                !IPAddress.TryParse(ep[0], out ip) ||
                ip.AddressFamily != AddressFamily.InterNetwork ||
                !int.TryParse(ep[1], out port) || port < 1 || port > 65535 ||
                endpoint != ip?.ToString() + ":" + port)
                throw new LauncherException("invalid_manifest", null);
            // For lobby reservations, apexflow_ui_run is placed before connect.
            var launcherPreset = Json.Bool(reservation, "lobby") == true ? "apexflow_ui_run\n" : "";
            return "cl_precache_root_lgnd_skins 1\nnucleus_id " + nucleus + "\nname \"" + name + "\"\n" +
                launcherPreset + "connect " + endpoint + "\n";
        }

        public static bool IsFiringRangePlace(string place)
        {
            // Matches the plain place "firing_range" or any name in RangeModeNames.
            return place == "firing_range" || RangeModeNames.Contains(place);
        }

        /// <summary>
        /// Missing arrays count as empty, and entries that are not strings are dropped. Only names
        /// found in the static lists produce tokens, so arbitrary reservation text never enters the
        /// script.
        /// </summary>
        public static string LobbyPresetScript(Dictionary<string, object> reservation)
        {
            var exploration = new HashSet<string>((Json.Arr(reservation, "explorationModes") ?? Array.Empty<object>())
                .OfType<string>(), StringComparer.Ordinal);
            var ranges = new HashSet<string>((Json.Arr(reservation, "rangeModes") ?? Array.Empty<object>())
                .OfType<string>(), StringComparer.Ordinal);
            // Example: rangeModes ["firing_range_classic"], duelQueueEnabled true,
            // explorationModes ["explore_olympus", "x"] gives "-af_firing_range-0
            // -af_firing_range_classic-0 -af_duel_thunderdome-0 -af_explore_olympus-0".
            var tokens = LobbyBaseModes
                .Concat(RangeModeNames.Where(ranges.Contains).Select(m => "-af_" + m + "-0"))
                .Concat(Json.Bool(reservation, "duelQueueEnabled") == true ? new[] { DuelTile } : new string[0])
                .Concat(ExplorationModeNames.Where(exploration.Contains).Select(m => "-af_" + m + "-0"));
            // If the script fails inside the client, the catch block logs
            // native-lobby-preset-error through a client command.
            return "try {\n" +
                "SetConVarString( \"match_visiblePlaylists\", \"" + string.Join(" ", tokens) + "\" )\n" +
                "ForceRefreshVisiblePlaylists()\n" +
                "} catch (afLauncherUiError) { ClientCommand(\"apexflow_log native-lobby-preset-error\") }\n";
        }

        /// <summary>
        /// Does nothing unless lobby is true. Connect calls it before writing the command file.
        /// </summary>
        static void WriteLobbyPreset(string platform, Dictionary<string, object> reservation)
        {
            if (Json.Bool(reservation, "lobby") != true) return;
            File.WriteAllText(Path.Combine(platform, "apexflow_ui_script.txt"),
                LobbyPresetScript(reservation), new UTF8Encoding(false));
        }

        public static string Language(string root, string preference)
        {
            // Japanese counts as installed only when both the localization pak and the audio file
            // exist.
            bool hasJapanese =
                File.Exists(Path.Combine(root, "paks", "Win64", "localization_japanese.rpak")) &&
                File.Exists(Path.Combine(root, "audio", "ship", "general_japanese.mstr"));
            // An explicit "japanese" request without the data throws, so it never falls back
            // silently.
            if (preference == "japanese" && !hasJapanese)
                throw new LauncherException("japanese_data_missing", null);
            if (preference == "japanese") return "japanese";
            // Any other preference, such as "auto", picks Japanese only when the data exists and
            // the UI culture's two-letter code is "ja". For example, an ja-JP UI with the data
            // gives japanese, and an en-US UI gives english.
            if (preference == "english" || !hasJapanese ||
                CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ja")
                return "english";
            return "japanese";
        }

        public static bool IsGraphicsPreset(string value)
        {
            // "standard" is a valid preset that adds no arguments and restores the saved values.
            return value == "standard" || value == "light" || value == "ultra";
        }

        public static string GraphicsArguments(string graphics)
        {
            return graphics == "ultra" ? UltraGraphicsArguments :
                graphics == "light" ? LightGraphicsArguments : "";
        }

        static string[][] PresetVideoConfig(string graphics)
        {
            // An empty array, for standard or unknown input, tells ApplyVideoConfig to restore the
            // saved values rather than apply a preset.
            return graphics == "ultra" ? UltraVideoConfig :
                graphics == "light" ? LightVideoConfig : new string[0][];
        }

        /// <summary>
        /// Returns null when the known-folder lookup fails or anything throws. The memory is freed
        /// even if Path.Combine throws.
        /// </summary>
        public static string VideoConfigPath()
        {
            IntPtr path;
            try
            {
                if (SHGetKnownFolderPath(new Guid("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4"),
                    0, IntPtr.Zero, out path) != 0) return null;
                try { return Path.Combine(Marshal.PtrToStringUni(path), "Respawn", "Apex_fnf", "local", "videoconfig.txt"); }
                finally { Marshal.FreeCoTaskMem(path); }
            }
            catch { return null; }
        }

        static string SettingPattern(string key)
        {
            // Group 1 is the quoted key, the whitespace and the opening quote; group 2 is the
            // value, which holds no quotes or line breaks; group 3 is the closing quote. The quote
            // after the key stops "csm_enabled" from matching "csm_enabled_x".
            return "(\"setting\\." + Regex.Escape(key) + "\"[ \\t]+\")([^\"\\r\\n]*)(\")";
        }

        public static string ReadSetting(string text, string key)
        {
            // Returns only the first occurrence, or null when the key is absent.
            var m = Regex.Match(text, SettingPattern(key));
            return m.Success ? m.Groups[2].Value : null;
        }

        public static string SetSetting(string text, string key, string value)
        {
            var regex = new Regex(SettingPattern(key));
            if (regex.IsMatch(text))
            {
                // Changes only the first match's value and keeps the original spacing.
                return regex.Replace(text, m => m.Groups[1].Value + value + m.Groups[3].Value, 1);
            }
            // An absent key is added as a new line just before the last '}'. For example, "...}"
            // becomes "...\t\"setting.k\"\t\t\"v\"\n}". Text with no '}' is returned unchanged.
            var end = text.LastIndexOf('}');
            return end < 0 ? text : text.Substring(0, end) + "\t\"setting." + key + "\"\t\t\"" + value + "\"\n" + text.Substring(end);
        }

        public static string RemoveSetting(string text, string key)
        {
            // Removes every matching line together with its line ending. A final line with no
            // newline after it does not match.
            return Regex.Replace(text, "^[ \\t]*\"setting\\." + Regex.Escape(key) + "\"[ \\t]+\"[^\"\\r\\n]*\"[ \\t]*\\r?\\n", "", RegexOptions.Multiline);
        }

        /// <summary>
        /// The ".apexflow-standard" backup holds the user's original values for ManagedVideoKeys as
        /// "key&lt;TAB&gt;value" lines, or a bare "key" when the setting was absent. The result is
        /// the preset name, "restored" or a "skipped: ..." status.
        /// </summary>
        public static string ApplyVideoConfig(string path, string graphics)
        {
            try
            {
                if (path == null || !File.Exists(path)) return "skipped: no videoconfig";
                var backup = path + ".apexflow-standard";
                var text = File.ReadAllText(path, Bytes);
                var requested = PresetVideoConfig(graphics);
                // A standard request with no backup has nothing to undo.
                if (requested.Length == 0 && !File.Exists(backup)) return "skipped: standard";
                var saved = new List<KeyValuePair<string, string>>();
                if (File.Exists(backup))
                {
                    foreach (var raw in File.ReadAllText(backup, Bytes).Split('\n'))
                    {
                        if (raw.Length == 0) continue;
                        var t = raw.IndexOf('\t');
                        var key = t < 0 ? raw : raw.Substring(0, t);
                        // Only the first entry for each managed key is used; other lines are
                        // ignored.
                        if (ManagedVideoKeys.Contains(key) &&
                            !saved.Any(kv => kv.Key == key))
                            saved.Add(new KeyValuePair<string, string>(
                                key, t < 0 ? null : raw.Substring(t + 1)));
                    }
                }
                // Only keys missing from the backup are read from the current file. Existing
                // backup entries are kept, so switching from light to ultra never saves light
                // values as the originals.
                if (requested.Length != 0)
                {
                    var missing = ManagedVideoKeys.Where(k =>
                        !saved.Any(kv => kv.Key == k)).ToArray();
                    if (missing.Length != 0)
                    {
                        foreach (var key in missing)
                            saved.Add(new KeyValuePair<string, string>(key, ReadSetting(text, key)));
                        var backupText = new StringBuilder();
                        foreach (var kv in saved)
                        {
                            backupText.Append(kv.Key);
                            if (kv.Value != null) backupText.Append('\t').Append(kv.Value);
                            backupText.Append('\n');
                        }
                        // Written to a temporary file and copied over, so the backup is never left
                        // half written.
                        File.WriteAllText(backup + ".tmp", backupText.ToString(), Bytes);
                        File.Copy(backup + ".tmp", backup, true);
                        File.Delete(backup + ".tmp");
                    }
                }
                // Managed keys that the new preset does not set go back to their originals. A key
                // that was absent at first is removed again. For example, switching ultra to light
                // restores shadow_enable.
                foreach (var kv in saved)
                    if (!requested.Any(p => p[0] == kv.Key))
                        text = kv.Value == null ? RemoveSetting(text, kv.Key) :
                            SetSetting(text, kv.Key, kv.Value);
                // Preset values are applied last, so they win over the restored values.
                foreach (var pair in requested)
                    text = SetSetting(text, pair[0], pair[1]);
                File.WriteAllText(path + ".apexflow-tmp", text, Bytes);
                File.Copy(path + ".apexflow-tmp", path, true);
                File.Delete(path + ".apexflow-tmp");
                if (requested.Length == 0)
                {
                    // Deleting the backup after a restore makes the next preset run capture fresh
                    // originals.
                    File.Delete(backup);
                    return "restored";
                }
                return graphics;
            }
            catch (Exception exc) { return "skipped: " + exc.GetType().Name; }
        }

        /// <summary>
        /// Same temp-write, copy and delete steps, with the temporary file placed next to the
        /// target.
        /// </summary>
        static void ReplaceFile(string path, string text)
        {
            File.WriteAllText(path + ".apexflow-tmp", text, Bytes);
            File.Copy(path + ".apexflow-tmp", path, true);
            File.Delete(path + ".apexflow-tmp");
        }

        /// <summary>
        /// Saves the four display settings to ".apexflow-display" as all or nothing. If any value
        /// is missing or not 1 to 5 digits, nothing is written and any older file stays.
        /// </summary>
        public static string RememberDisplay(string path)
        {
            try
            {
                if (path == null || !File.Exists(path)) return "skipped: no videoconfig";
                var text = File.ReadAllText(path, Bytes);
                var backup = new StringBuilder();
                foreach (var key in DisplayVideoKeys)
                {
                    var value = ReadSetting(text, key);
                    if (value == null || !Regex.IsMatch(value, "^[0-9]{1,5}$"))
                        return "skipped: incomplete";
                    backup.Append(key).Append('\t').Append(value).Append('\n');
                }
                ReplaceFile(path + ".apexflow-display", backup.ToString());
                return "remembered";
            }
            catch (Exception exc) { return "skipped: " + exc.GetType().Name; }
        }

        public static string RestoreDisplay(string path)
        {
            try
            {
                var backup = path + ".apexflow-display";
                if (path == null || !File.Exists(path)) return "skipped: no videoconfig";
                if (!File.Exists(backup)) return "skipped: nothing remembered";
                var text = File.ReadAllText(path, Bytes);
                var restored = text;
                // Lines with no tab or an empty key are skipped. Only known display keys with 1 to
                // 5 digit values are applied.
                foreach (var raw in File.ReadAllText(backup, Bytes).Split('\n'))
                {
                    var tab = raw.IndexOf('\t');
                    if (tab <= 0) continue;
                    var key = raw.Substring(0, tab);
                    var value = raw.Substring(tab + 1);
                    if (DisplayVideoKeys.Contains(key) &&
                        Regex.IsMatch(value, "^[0-9]{1,5}$"))
                        restored = SetSetting(restored, key, value);
                }
                // The file is rewritten only when something actually changed.
                if (restored == text) return "unchanged";
                ReplaceFile(path, restored);
                return "restored";
            }
            catch (Exception exc) { return "skipped: " + exc.GetType().Name; }
        }

        /// <summary>
        /// Polls once a second, up to 120 times, for the game process running from root, and raises
        /// the first match to High priority. Processes whose module can't be read are skipped by
        /// the empty catch.
        /// </summary>
        public static async Task RaiseGamePriority(string root, Process launcher)
        {
            // Trailing separators are trimmed on both sides, so "C:\Game\" and "C:\Game" compare
            // equal.
            var dir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            for (int i = 0; i < 120; i++)
            {
                foreach (var proc in Process.GetProcessesByName("r5apex_dx12"))
                {
                    try
                    {
                        if (string.Equals(Path.GetDirectoryName(proc.MainModule.FileName).TrimEnd(Path.DirectorySeparatorChar), dir,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            proc.PriorityClass = ProcessPriorityClass.High;
                            return;
                        }
                    }
                    catch { }
                    finally { proc.Dispose(); }
                }
                // Stops early when the launcher has exited, but only after 30 polls, which gives
                // the game about 30 seconds to appear.
                try { if (launcher.HasExited && i > 30) break; } catch { }
                await Task.Delay(1000);
            }
        }

        public static ProcessStartInfo Prepare(string executable, Dictionary<string, object> reservation, string preference = "auto", string graphics = "standard")
        {
            // Called only to check the reservation, so bad data throws before any file is touched.
            ConnectCommands(reservation);
            var root = Path.GetDirectoryName(executable);
            var language = Language(root, preference);
            var platform = Path.Combine(root, "platform");
            var logDir = Path.Combine(platform, "logs");
            Directory.CreateDirectory(logDir);
            // Removes stale command files, so Connect's File.Move has a free destination and no
            // earlier command gets picked up.
            foreach (var name in new[] { "s30_command.txt", "s30_command.txt.tmp" })
                File.Delete(Path.Combine(platform, name));
            var log = Path.Combine(logDir, "s30_bootstrap.log");
            // Keeps the last run's log, then empties the log so Connect reads this run's lines
            // from offset 0.
            if (File.Exists(log)) File.Copy(log, log + ".previous", true);
            File.WriteAllText(log, "", new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(platform, "s30_server.txt"), Json.Str(reservation, "endpoint") + "\n",
                new UTF8Encoding(false));
            var info = new ProcessStartInfo(executable,
                "-offline -noorigin -novid -windowed -nodiscord -dev -console +cl_precache_root_lgnd_skins 1 +miles_language " + language +
                GraphicsArguments(graphics))
            { UseShellExecute = false, WorkingDirectory = root, CreateNoWindow = true };
            // The variables start as a copy of this process's environment, so keys that must stay
            // unset are removed explicitly.
            info.EnvironmentVariables["S30_LOCAL_PLAINTEXT"] = "1";
            info.EnvironmentVariables["S30_LOCAL_CONTENT"] = "1";
            info.EnvironmentVariables["S30_PROPERTY_CODEC_PROBE"] = "1";
            info.EnvironmentVariables.Remove("S30_BOOT_STOP_AT_MAIN");
            if (Json.Bool(reservation, "lobby") == true) info.EnvironmentVariables["S30_PRIVATE_LOBBY"] = "1";
            else info.EnvironmentVariables.Remove("S30_PRIVATE_LOBBY");
            info.EnvironmentVariables.Remove("S30_PERSISTENCE_NAME_SURVEY");
            info.EnvironmentVariables["APEXFLOW_GAME_LANGUAGE"] = language;
            return info;
        }

        /// <summary>
        /// Checks the log every 250 ms for up to 120 seconds. It throws if the game exits or the
        /// time runs out, and returns after the sign-on line appears once the commands have been
        /// sent.
        /// </summary>
        public static async Task Connect(Process process, Dictionary<string, object> reservation)
        {
            var root = Path.GetDirectoryName(process.StartInfo.FileName);
            var platform = Path.Combine(root, "platform");
            var log = Path.Combine(platform, "logs", "s30_bootstrap.log");
            var until = DateTime.UtcNow.AddSeconds(120);
            bool sent = false;
            long offset = 0;
            var tail = "";
            while (DateTime.UtcNow < until)
            {
                if (process.HasExited) throw new LauncherException("game_start_failed", null);
                using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Reads only bytes added since the last pass. Clamping keeps a shorter file
                    // from pushing the position past its end.
                    stream.Position = Math.Min(offset, stream.Length);
                    // leaveOpen is set so the stream's Position is still readable after the reader
                    // is disposed.
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                        tail += reader.ReadToEnd();
                    offset = stream.Position;
                }
                if (!sent && tail.Contains("local inbox ready"))
                {
                    WriteLobbyPreset(platform, reservation);
                    var command = Path.Combine(platform, "s30_command.txt");
                    File.WriteAllText(command + ".tmp", ConnectCommands(reservation), new UTF8Encoding(false));
                    // The file is written as a temporary copy and then moved, so the client only
                    // ever sees the complete command file.
                    File.Move(command + ".tmp", command);
                    sent = true;
                }
                if (sent && tail.Contains("[signon] result=1 state=8")) return;
                // Keeps the last 65536 characters, so the text stays bounded while a marker split
                // across two reads is still found.
                if (tail.Length > 65536) tail = tail.Substring(tail.Length - 65536);
                await Task.Delay(250);
            }
            throw new LauncherException("game_connect_timeout", null);
        }
    }
}
