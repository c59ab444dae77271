/*
 * Reads, summarizes, prunes and exports local crash report folders under Logs/Crashes, each named
 * crash- followed by groups of 8, 9, 10 and 6 digits and holding report.json plus optional
 * evidence files. Latest chooses the newest folder whose report.json is small, schema 1 and of a
 * known kind, and Summary and Export act only on that choice. Latest, Trim and Export open the
 * folder's capture.lock before touching it, so a folder still locked by a writer is skipped, kept
 * or refused. CaptureHealth separately checks storage, the helper binary and a game-written health
 * record against the live tracked session. Most public methods catch errors and return a message,
 * null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace TimeSplitters.Launcher
{
    public static class CrashReports
    {
        public static bool ExtendedForNextLaunch;

        // Read-only capture-capability signal. It verifies only first-party capture
        // evidence (session/health identity, Logs/Crashes directory) plus the helper
        // binary. It is not proof of a native crash or freeze. Any parse/IO/permission
        // error degrades to an unverified message instead of throwing.
        public static string CaptureHealth(string root)
        {
            // Every unexpected exception below, including an invalid session record thrown from
            // GameSessions.Read, ends in the generic unverified message of the outer catch.
            try
            {
                // A missing game executable returns before any probe file is created.
                string game = Core.PathIn(root, LauncherPlatform.GamePath(root));
                if (!File.Exists(game))
                    return "Capture health: Game not installed.";
                // Verify report storage is writable: the probe must be written,
                // flushed and closed before success can be reported.
                string logs = Core.PathIn(root, "Logs/Crashes");
                // A random name keeps concurrent checks apart; with FileMode.CreateNew an existing
                // name throws and is reported as unavailable storage.
                string probeName = Path.GetRandomFileName();
                try
                {
                    Directory.CreateDirectory(logs);
                    string probePath = Core.PathIn(root, "Logs/Crashes/" + probeName);
                    // DeleteOnClose removes the probe when the using block ends, and Flush(true)
                    // forces the byte to disk so a full or read-only volume fails here instead of
                    // later.
                    using (FileStream probe = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write,
                                                             FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                        probe.WriteByte(0);
                        probe.Flush(true);
                    }
                }
                catch
                {
                    return "Capture health: Report storage unavailable. Capture may fail; check folder permissions and free space.";
                }
                // The helper is looked for beside the game executable, not under root.
                string helper = Path.Combine(Path.GetDirectoryName(game), "tsfp_crash_helper.exe");
                if (!File.Exists(helper))
                    return "Capture health: Crash helper missing. Native crash and freeze capture unavailable; session summaries may still work.";
                // Null here means no active record with a recorded game process that is still the
                // same running process.
                Dictionary<string, object> session = GameSessions.CaptureSession(root);
                if (session == null)
                    return "Capture health: Report storage writable; no tracked game running. Native support is verified when a game starts.";
                string healthPath = Core.PathIn(root, "Logs/Crashes/capture-health.json");
                if (!File.Exists(healthPath))
                    return "Capture health: Unverified: this game has not confirmed capture support. Older builds may not support health reporting.";
                // The 2048-byte cap is checked before the file is read.
                if (new FileInfo(healthPath).Length > 2048)
                    return "Capture health: Unverified: health record is invalid.";
                Dictionary<string, object> health = Json.Object(File.ReadAllText(healthPath));
                // All three fields are compared as strings, so the health record must echo the
                // session ID and the game PID exactly as the session record holds them.
                if (Json.String(health, "schema") != "1" ||
                    Json.String(health, "session_id") != Json.String(session, "session_id") ||
                    Json.String(health, "pid") != Json.String(session, "game_pid"))
                    return "Capture health: Unverified: no matching health record for this game session.";
                // Bounded freshness check: the record must be at most 15 seconds old,
                // and one more than 2 seconds in the future is treated as stale or
                // clock-skewed rather than trusted.
                DateTime lastWrite = File.GetLastWriteTimeUtc(healthPath);
                DateTime now = DateTime.UtcNow;
                // Worked example with now at 12:00:00: a last write at 12:00:03 is rejected as
                // future, one at 11:59:44 is 16 seconds old and rejected, one at 11:59:50 passes.
                if (lastWrite > now.AddSeconds(2) || (now - lastWrite) > TimeSpan.FromSeconds(15))
                    return "Capture health: Degraded: capture helper heartbeat is stale. New reports may not be captured.";
                int helperPid;
                long sessionGameTicks;
                // game_started_ticks is the UTC start time in ticks stored by
                // GameSessions.Identity; helper_pid must be a positive integer.
                if (!int.TryParse(Json.String(health, "helper_pid"), out helperPid) || helperPid <= 0 ||
                    !long.TryParse(Json.String(session, "game_started_ticks"), out sessionGameTicks))
                    return "Capture health: Unverified: health record is invalid.";
                // Verify the helper is alive and belongs to this session, not merely
                // that the health file is recent or that some process has the helper's PID.
                // Count it only when it started at/after the recorded game's own start
                // instant, so a PID reused after the helper exits never matches.
                try
                {
                    using (Process helperProc = Process.GetProcessById(helperPid))
                    {
                        DateTime helperStart = helperProc.StartTime.ToUniversalTime();
                        // A process that started after the health file was last written cannot
                        // have written it, so a later start also counts as a different process
                        // holding a reused PID.
                        if (helperProc.HasExited || helperStart.Ticks < sessionGameTicks || helperStart > lastWrite)
                            return "Capture health: Degraded: the recorded capture helper is no longer running.";
                    }
                }
                catch
                {
                    // GetProcessById throws when no process has that PID, and StartTime can throw
                    // when the process is inaccessible; both land here.
                    return "Capture health: Degraded: capture helper identity could not be confirmed.";
                }
                object armedValue;
                // The value must already be a bool in the parsed dictionary; a missing key or any
                // other type, such as a string, is rejected.
                if (!health.TryGetValue("armed", out armedValue) || !(armedValue is bool))
                    return "Capture health: Unverified: health record is invalid.";
                bool armedFreeze = (bool)armedValue;
                return "Capture health: Helper responding; report storage writable. " +
                       (armedFreeze ? "Freeze monitoring armed (normal focus/modal grace applies)." : "Waiting for guest startup or game shutting down.");
            }
            catch
            {
                return "Capture health: Unverified: session or health information unavailable. Existing reports are retained.";
            }
        }

        // Bounded, validated discovery of the newest completed report. Looks at
        // no more than 128 report folders, never walks recursively, and never
        // deletes or overwrites anything.
        public static string Latest(string root)
        {
            try
            {
                string logs = Core.PathIn(root, "Logs/Crashes");
                if (!Directory.Exists(logs)) return null;
                // Fixed-width digit groups make descending name order newest first for matching
                // names. Take(128) runs before the name filter, so folders with other names also
                // use up the 128.
                foreach (string folder in Directory.EnumerateDirectories(logs).OrderByDescending(Path.GetFileName).Take(128))
                {
                    string name = Path.GetFileName(folder);
                    // Names that fail the pattern are skipped without any path being built from
                    // them.
                    if (!Regex.IsMatch(name, "^crash-\\d{8}-\\d{9}-\\d{10}-\\d{6}$")) continue;
                    try
                    {
                        string path = Core.PathIn(root, "Logs/Crashes/" + name + "/report.json");
                        // An oversized or missing report.json moves on to the next older folder.
                        if (!File.Exists(path) || new FileInfo(path).Length > 8192) continue;
                        // FileShare.None fails while GameSessions.Report holds the lock during
                        // writing, and FileMode.Open fails when capture.lock is absent; either way
                        // the exception skips this folder.
                        using (FileStream guard = new FileStream(Core.PathIn(root, "Logs/Crashes/" + name + "/capture.lock"),
                                                                 FileMode.Open, FileAccess.Read, FileShare.None)) { }
                        Dictionary<string, object> report = Json.Object(File.ReadAllText(path));
                        string kind = Json.String(report, "kind");
                        // A missing schema key throws and skips the folder; otherwise only schema
                        // 1 with one of the three kinds is accepted.
                        if (Convert.ToInt32(report["schema"]) == 1 && (kind == "unhandled_exception" || kind == "suspected_hang" || kind == "unexpected_exit"))
                            return name;
                    }
                    catch
                    {
                        // Another helper may still be writing this report.
                    }
                }
            }
            catch { }
            return null;
        }

        public static string Folder(string root, string name)
        {
            // The pattern allows only letters, digits and hyphens, so no separator or dot segment
            // can reach the joined path.
            Core.Require(name != null && Regex.IsMatch(name, "^crash-\\d{8}-\\d{9}-\\d{10}-\\d{6}$"), "Invalid crash report.");
            return Core.PathIn(root, "Logs/Crashes/" + name);
        }

        /// <summary>
        /// Fixed file set shared by Export, which zips these in this order, and Trim, which deletes
        /// only these plus capture.lock.
        /// </summary>
        private static readonly string[] Names = new[] { "report.txt", "report.json", "crash.dmp", "game-log-tail.txt", "native-stack.txt", "breadcrumbs.txt", "guest-memory.bin", "model-tree.bin", "diagnostics.json", "model-history.txt", "allocation-history.txt" };

        /// <summary>
        /// Builds the trailing evidence lines Summary appends to native and exception reports.
        /// </summary>
        private static string Evidence(string root, string name)
        {
            // Validates the requested name; returned text uses only fixed file names.
            Folder(root, name);
            string guestCapture = "";
            string diag = Core.PathIn(root, "Logs/Crashes/" + name + "/diagnostics.json");
            // diagnostics.json is optional and capped at 8192 bytes; any parse error replaces all
            // notes with the single unreadable line.
            if (File.Exists(diag) && new FileInfo(diag).Length <= 8192)
            {
                try
                {
                    Dictionary<string, object> diagnostics = Json.Object(File.ReadAllText(diag));
                    // This assignment must come first, because it uses = and would otherwise
                    // discard the notes appended below.
                    if (Json.String(diagnostics, "guest_capture_status") == "process-memory-access-denied")
                        guestCapture = "\nMemory detail unavailable: macOS denied process access.";
                    // Context notes (extended mode / cached registers); never diagnosis.
                    if (Equals(diagnostics.ContainsKey("extended") ? diagnostics["extended"] : null, true))
                        guestCapture += "\nCapture mode: extended.";
                    if (Equals(diagnostics.ContainsKey("guest_is_cached") ? diagnostics["guest_is_cached"] : null, true))
                        guestCapture += "\nGuest registers are cached from the last completed frame.";
                }
                catch { guestCapture = "\nCapture details unreadable; original files retained."; }
            }
            // Only existence is checked; each line reads either included or not captured.
            Func<string, string> available = file => File.Exists(Core.PathIn(root, "Logs/Crashes/" + name + "/" + file)) ? "included" : "not captured";
            return "\nRecent events: " + available("breadcrumbs.txt") + "\nGuest memory: " + available("guest-memory.bin") +
                   "\nModel traversal: " + available("model-history.txt") + guestCapture +
                   "\nRoot cause: not automatically determined.\nExport report ZIP to share these files. Nothing uploads automatically.";
        }

        /// <summary>
        /// Describes only the report Latest selects, in one of three layouts: unexpected exit,
        /// native signal or hang on macos-arm64 and linux-x64, or Windows-style exception code and
        /// minidump.
        /// </summary>
        public static string Summary(string root)
        {
            try
            {
                string name = Latest(root);
                if (name == null) return "No completed crash report found.";
                // Latest has already checked this report.json's size, schema and kind.
                Dictionary<string, object> report = Json.Object(File.ReadAllText(Path.Combine(Folder(root, name), "report.json")));
                if (Json.String(report, "kind") == "unexpected_exit")
                {
                    string reason = Json.String(report, "reason");
                    long exitCode;
                    // Example: exit_code 3 gives Exit code: 3; 5000000000 parses as a long but
                    // exceeds int.MaxValue, and any other reason or an unparsable code gives the
                    // unknown-cause line.
                    string detail = reason == "nonzero_exit" && long.TryParse(Json.String(report, "exit_code"), out exitCode) && exitCode >= int.MinValue && exitCode <= int.MaxValue
                        ? "Exit code: " + exitCode.ToString(CultureInfo.InvariantCulture)
                        : "A normal exit was not recorded; the cause is unknown.";
                    return name + "\nType: Unexpected exit\n" + detail + "\nMinidump: not captured for this session\nAn interrupted launcher, forced closure or reboot can also leave an unfinished session.";
                }
                string exception = Json.String(report, "exception_code");
                string sha256 = Json.String(report, "executable_sha256");
                string platform = Json.String(report, "platform");
                // Native platforms report a signal and native context instead of an exception code
                // and minidump.
                if (platform == "macos-arm64" || platform == "linux-x64")
                {
                    string typeLine = Json.String(report, "kind") == "suspected_hang" ? "Suspected hang (the game was left running)"
                                      : "Fatal native signal " + Json.String(report, "signal");
                    return name + "\nType: " + typeLine +
                           "\nNative context: " + (report.ContainsKey("native_capture_saved") && Equals(report["native_capture_saved"], true) ? "saved" : "unavailable") +
                           "\nExecutable SHA-256: " + (Regex.IsMatch(sha256, "^[0-9a-f]{64}$") ? sha256 : "unavailable") + Evidence(root, name);
                }
                // Exception codes must be 0x plus eight hex digits of either case; anything else
                // becomes unknown.
                if (!Regex.IsMatch(exception, "^0x[0-9A-Fa-f]{8}$")) exception = "unknown";
                if (!Regex.IsMatch(sha256, "^[0-9a-f]{64}$")) sha256 = "unavailable";
                string kindLine = Json.String(report, "kind") == "suspected_hang" ? "\nType: Suspected hang (the game was left running)"
                                      : "\nException: " + exception;
                return name + kindLine +
                       "\nMinidump: " + (report.ContainsKey("dump_saved") && Equals(report["dump_saved"], true) ? "saved" : "unavailable; summary retained") +
                       "\nExecutable SHA-256: " + sha256 + Evidence(root, name);
            }
            catch { return "Crash reports unavailable; files retained."; }
        }

        public static bool IsHang(string root, string name)
        {
            // Null returns false before Folder, which would reject it.
            if (name == null) return false;
            try
            {
                // Folder throws on an invalid name, and FileInfo.Length throws on a missing file;
                // the catch turns both into false.
                string reportPath = Core.PathIn(root, "Logs/Crashes/" + Path.GetFileName(Folder(root, name)) + "/report.json");
                // The name is validated by Folder before any path is built.
                // A missing/bad report keeps normal behavior.
                if (new FileInfo(reportPath).Length > 8192) return false;
                // A hang report is the one kind for which Export allows a running game.
                return Json.String(Json.Object(File.ReadAllText(reportPath)), "kind") == "suspected_hang";
            }
            catch { return false; }
        }
        /// <summary>
        /// Unlike IsHang, a null name reaches Folder, fails validation and returns false through
        /// the catch.
        /// </summary>
        public static bool IsUnexpectedExit(string root, string name)
        {
            try { string reportPath = Core.PathIn(root, "Logs/Crashes/" + Path.GetFileName(Folder(root, name)) + "/report.json"); return new FileInfo(reportPath).Length <= 8192 && Json.String(Json.Object(File.ReadAllText(reportPath)), "kind") == "unexpected_exit"; }
            catch { return false; }
        }

        // Keep the five newest reports and the given one. Never remove a report
        // folder holding files outside the known set.
        internal static void Trim(string root, string keep)
        {
            try {
                string[] folders = Directory.EnumerateDirectories(Core.PathIn(root, "Logs/Crashes")).OrderByDescending(Path.GetFileName).ToArray();
                // old counts only pattern-matching folders, newest first, so the first five are
                // kept; keep survives at any position. Example: with seven reports and keep as the
                // oldest, only the sixth is removed.
                for (int i = 0, old = 0; i < folders.Length; i++) {
                    string name = Path.GetFileName(folders[i]);
                    if (!Regex.IsMatch(name, "^crash-\\d{8}-\\d{9}-\\d{10}-\\d{6}$") || ++old <= 5 || name == keep) continue;
                    try {
                        string folder = Folder(root, name);
                        // Any other file or subdirectory, including an unknown one, leaves the
                        // whole folder in place.
                        if (Directory.EnumerateFileSystemEntries(folder).Any(path => !Names.Contains(Path.GetFileName(path)) && Path.GetFileName(path) != "capture.lock")) continue;
                        string lockPath = Core.PathIn(root, "Logs/Crashes/" + name + "/capture.lock");
                        // FileShare.None fails while a writer holds the lock, and FileMode.Open
                        // fails without a lock file; both keep the folder. File.Delete does not
                        // throw for listed files that were never captured.
                        using (FileStream guard = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            foreach (string file in Names) File.Delete(Core.PathIn(root, "Logs/Crashes/" + name + "/" + file));
                        // The lock file goes only after its handle closes; the non-recursive
                        // directory delete fails if anything remains, and the catch keeps that
                        // folder.
                        File.Delete(lockPath); Directory.Delete(folder);
                    } catch { }
                }
            } catch { }
        }

        // The game may be running with this window still open; a hung game is
        // the one case where exporting is allowed while it still runs.
        public static void Export(string root, string name, string destination)
        {
            // The name is validated before any other check or path use.
            string folder = Folder(root, name);
            Core.Require(IsHang(root, name) || !Core.GameRunning(), "Close the game before exporting a crash report.");
            // Only the report Latest currently selects may be exported, so an older or changed
            // selection requires a refresh.
            Core.Require(Latest(root) == name, "Refresh diagnostics before exporting this report.");
            // The temp file sits beside the destination so the final move stays on one volume.
            string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(destination)), Path.GetRandomFileName());
            try
            {
                // Hold Logs/Crashes/<report>/capture.lock while exporting so no
                // writer can replace files mid-ZIP; each entry is size-capped.
                using (new FileStream(Path.Combine(folder, "capture.lock"), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
                    {
                        foreach (string file in Names)
                        {
                            string path = Core.PathIn(root, "Logs/Crashes/" + name + "/" + file);
                            if (!File.Exists(path)) continue;
                            // Per-file caps: guest-memory.bin 1 MiB, model-tree.bin and
                            // game-log-tail.txt 64 KiB, crash.dmp 16 MiB, native-stack.txt 256
                            // KiB, every other file 8 KiB.
                            long maximum = file == "guest-memory.bin" ? 1048576 : file == "model-tree.bin" ? 65536 : file == "crash.dmp" ? 16777216 : file == "native-stack.txt" ? 262144 : file == "game-log-tail.txt" ? 65536 : 8192;
                            using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                // One oversized file aborts the whole export, and the finally
                                // block deletes the partial ZIP.
                                Core.Require(source.Length <= maximum, "Crash report file exceeds its size limit.");
                                using (Stream target = archive.CreateEntry(file, CompressionLevel.Fastest).Open()) source.CopyTo(target);
                            }
                        }
                    }
                }
                // File.Move without an overwrite flag throws when the destination exists; the temp
                // ZIP is then deleted.
                File.Move(temp, destination);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
