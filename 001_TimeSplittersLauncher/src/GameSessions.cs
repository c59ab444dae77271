/*
 * Tracks one game launch at a time in .launcher/game-session.json so a game that ends without the
 * launcher seeing a clean exit still becomes a crash report later. Begin writes an active record
 * with the launcher's identity, Started adds the game's, and Complete, CancelLaunch or Recover
 * move the state to clean, unexpected, launch_failed or reported. A process identity is a PID plus
 * its UTC start time in ticks, so a reused PID is not mistaken for the original. Unexpected
 * outcomes go through Report, which either adopts a matching game-written exception report or
 * writes an unexpected_exit folder under capture.lock that CrashReports then reads and trims.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TimeSplitters.Launcher
{
    // Local exit record. The game writes its own exception marker; this record
    // detects games that disappear without one (Force Quit, kill, power loss,
    // or a launcher exit while the game is running). Nothing leaves the PC.
    public static class GameSessions
    {
        /// <summary>
        /// Relative to root; every read and write of the session record goes through this path.
        /// </summary>
        private const string Record = ".launcher/game-session.json";
        private static string PathFor(string root) { return Core.PathIn(root, Record); }

        // Absence is the normal state; any other problem keeps the file for
        // inspection instead of deleting or rewriting it.
        private static Dictionary<string, object> Read(string root)
        {
            // Callers other than CaptureHealth let these Require failures propagate, so an invalid
            // record stops Begin and Recover instead of being overwritten.
            string path = PathFor(root);
            if (!File.Exists(path)) return null;
            Core.Require(new FileInfo(path).Length <= 8192, "Oversized game session record; file retained.");
            Dictionary<string, object> data = Json.Object(File.ReadAllText(path));
            Core.Require(Convert.ToInt32(data["schema"]) == 1 && Regex.IsMatch(Json.String(data, "session_id"), "^[a-f0-9]{32}$"),
                         "Invalid game session record; file retained.");
            Core.Require(new[] { "active", "clean", "unexpected", "reported", "launch_failed" }.Contains(Json.String(data, "state")),
                         "Invalid game session state; file retained.");
            DateTimeOffset moment;
            // started_utc must parse in round-trip o format, and log_tag must use the same digit
            // layout Begin accepts.
            Core.Require(DateTimeOffset.TryParseExact(Json.String(data, "started_utc"), "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out moment) &&
                         Regex.IsMatch(Json.String(data, "log_tag"), "^\\d{8}-\\d{6}-\\d{3}$") &&
                         Number(data, "launcher_pid") > 0 && Number(data, "launcher_pid") <= int.MaxValue &&
                         Number(data, "launcher_started_ticks") > 0,
                         "Invalid game session identity; file retained.");
            // Game identity is checked only for active records that already have game_pid; before
            // Started the key is absent.
            if (Active(data) && data.ContainsKey("game_pid")) Core.Require(Number(data, "game_pid") > 0 && Number(data, "game_pid") <= int.MaxValue && Number(data, "game_started_ticks") > 0,
                         "Invalid game process identity; file retained.");
            return data;
        }
        private static void Save(string root, Dictionary<string, object> data) { Write(root, Record, Json.Encode(data)); }
        private static void Write(string root, string relative, string text)
        {
            string path = Core.PathIn(root, relative);
            // The temp file goes in the target's directory: for .launcher/game-session.json the
            // prefix is .launcher/, and a path without a slash gives an empty prefix, putting the
            // temp file at root.
            string temp = Core.PathIn(root, relative.Substring(0, relative.LastIndexOf('/') + 1) + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try {
                // WriteThrough with Flush(true) puts the BOM-less UTF-8 bytes on disk before the
                // replace, so the target holds either the old or the complete new text.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // The finally block removes the temp file only when the replace or move did not
                // consume it.
                if (File.Exists(path)) Core.AtomicReplace(temp, path);
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // Returns the active record only while its recorded game process is
        // still the same running process.
        internal static Dictionary<string, object> CaptureSession(string root)
        {
            // Read can throw on an invalid record; CaptureHealth catches that.
            Dictionary<string, object> data = Read(root);
            if (!Active(data) || Number(data, "game_pid") <= 0) return null;
            try {
                // Read has already bounded an active record's game_pid to int range, so the cast
                // cannot overflow.
                using (Process process = Process.GetProcessById((int)Number(data, "game_pid")))
                    return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == Number(data, "game_started_ticks") ? data : null;
            } catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (Win32Exception) { return data; }
        }
        private static bool Active(Dictionary<string, object> data) { return data != null && Json.String(data, "state") == "active"; }
        /// <summary>
        /// Missing or non-integer values become 0, which callers treat as absent.
        /// </summary>
        private static long Number(Dictionary<string, object> data, string key)
        {
            long number;
            return long.TryParse(Json.String(data, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
        private static bool MayBeAlive(Dictionary<string, object> data, string prefix)
        {
            // prefix is game or launcher, matching the keys Identity writes.
            long pid = Number(data, prefix + "_pid"), ticks = Number(data, prefix + "_started_ticks");
            if (pid <= 0 || pid > int.MaxValue || ticks <= 0) return false;
            try {
                using (Process process = Process.GetProcessById((int)pid))
                    return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == ticks;
            } catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            // The PID exists but its creation time cannot be inspected, for
            // example because the launcher lacks a required OS privilege.
            // Do not replace that authoritative active state with a crash.
            catch (Win32Exception) { return true; }
        }
        private static void Identity(Dictionary<string, object> data, string prefix, Process process)
        {
            data[prefix + "_pid"] = process.Id;
            // Ticks are stored as an invariant string, and Number parses them back.
            data[prefix + "_started_ticks"] = process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        }
        // Starts a new active session record tied to the given log tag and
        // returns its session ID.
        public static string Begin(string root, string logTag)
        {
            // An invalid record throws here and blocks a new launch until it is dealt with.
            Dictionary<string, object> old = Read(root);
            // One abnormal record is enough evidence to halt a repeat
            // launch sequence. Clear or report it before trying again.
            Core.Require(!(Active(old) || (old != null && Json.String(old, "state") == "unexpected")),
                         "Previous game session still needs recovery.");
            Core.Require(Regex.IsMatch(logTag, "^\\d{8}-\\d{6}-\\d{3}$"), "Invalid session log ID.");
            // previous_report records the newest report before this launch, so Report will not
            // attribute that older report to this session.
            Dictionary<string, object> data = new Dictionary<string, object> {
                { "schema", 1 }, { "session_id", Guid.NewGuid().ToString("N") }, { "state", "active" },
                { "started_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                { "log_tag", logTag },
                { "previous_report", CrashReports.Latest(root) },
                { "build_manifest_sha256", Core.GameBuildHash(root) } };
            Process self = Process.GetCurrentProcess();
            // The current-process handle is disposed even if reading its start time throws.
            try { Identity(data, "launcher", self); } finally { if (self != null) self.Dispose(); }
            Save(root, data);
            return Json.String(data, "session_id");
        }
        public static void Started(string root, string id, Process game)
        {
            Dictionary<string, object> data = Read(root);
            // A record replaced by another launch or already removed is left untouched.
            if (data == null || Json.String(data, "session_id") != id) return;
            Identity(data, "game", game);
            Save(root, data);
        }
        // A launch that is cancelled before the game starts does not say
        // anything about the previously uncleared game session.
        public static void CancelLaunch(string root, string id)
        {
            Dictionary<string, object> data = Read(root);
            if (data == null || Json.String(data, "session_id") != id) return;
            data["state"] = "launch_failed";
            Save(root, data);
        }
        public static string Complete(string root, string id, Process game)
        {
            Dictionary<string, object> data = Read(root);
            if (data == null || Json.String(data, "session_id") != id) return null;
            // ExitCode is only readable after exit; a running game throws here before anything is
            // saved.
            Core.Require(game.HasExited, "Cannot finish a running game session.");
            data["game_pid"] = game.Id;
            data["exit_code"] = game.ExitCode;
            // Exit code 0 is clean and produces no report; any other code is saved as unexpected
            // before Report runs.
            data["state"] = game.ExitCode == 0 ? "clean" : "unexpected";
            data["reason"] = game.ExitCode == 0 ? "normal_exit" : "nonzero_exit";
            Save(root, data);
            return game.ExitCode == 0 ? null : Report(root, data);
        }
        // A user can close the launcher or close/Force Quit the game without
        // exiting cleanly. Report once the game process is gone, even if the
        // launcher that started it is no longer running.
        public static string Recover(string root)
        {
            Dictionary<string, object> data = Read(root);
            if (data == null) return null;
            if (Active(data))
            {
                if (MayBeAlive(data, "game")) return null;
                // Without a recorded game PID, a live launcher or any running
                // game means the session may not have ended yet.
                if (Number(data, "game_pid") == 0 && (MayBeAlive(data, "launcher") || Core.GameRunning())) return null;
                data["state"] = "unexpected";
                data["reason"] = "unobserved_exit";
                Save(root, data);
            }
            // An unexpected state left when an earlier Report failed is retried here.
            return Json.String(data, "state") == "unexpected" ? Report(root, data) : null;
        }
        // A game-written exception report is only attributed to this session
        // when its PID matches the recorded game process.
        private static string Report(string root, Dictionary<string, object> data)
        {
            // A game-written report counts only if it is newer than previous_report, is an
            // unhandled exception and names the nonzero recorded game PID.
            string crash = CrashReports.Latest(root);
            if (crash != null && crash != Json.String(data, "previous_report")) {
                string reportPath = Core.PathIn(root, "Logs/Crashes/" + crash + "/report.json");
                Dictionary<string, object> crashReport = Json.Object(File.ReadAllText(reportPath));
                if (Json.String(crashReport, "kind") == "unhandled_exception" &&
                    Number(crashReport, "pid") == Number(data, "game_pid") && Number(data, "game_pid") > 0) {
                    data["state"] = "reported";
                    Save(root, data);
                    return crash;
                }
            }
            // The ID is generated once and saved before the folder is written, so a retry after a
            // failure reuses the same folder.
            if (Json.String(data, "report_id").Length == 0) {
                using (Process self = Process.GetCurrentProcess()) {
                    // Format: 8 and 9 digits from the UTC time, the launcher PID padded to 10
                    // digits, and 100000 plus a random value mod 900000, always six digits from
                    // 100000 to 999999, which fits the pattern Folder checks.
                    data["report_id"] = "crash-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture)
                                        + "-" + self.Id.ToString("D10", CultureInfo.InvariantCulture)
                                        + "-" + (100000 + BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0) % 900000)
                                          .ToString(CultureInfo.InvariantCulture);
                }
                Save(root, data);
            }
            string name = Json.String(data, "report_id");
            string folder = CrashReports.Folder(root, name);
            Directory.CreateDirectory(folder);
            // An exporter must not observe a partially written report.
            using (FileStream guard = new FileStream(Core.PathIn(root, "Logs/Crashes/" + name + "/capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                string reason = Json.String(data, "reason");
                Core.Require(reason == "nonzero_exit" || reason == "unobserved_exit", "Invalid session outcome.");
                string summary = reason == "nonzero_exit"
                    ? "The game exited with a nonzero exit code."
                    : "The previous game session ended without the launcher recording a normal exit.";
                // schema 1 and kind unexpected_exit let Latest select this report; exit_code is
                // null for an unobserved exit.
                Dictionary<string, object> details = new Dictionary<string, object> {
                    { "schema", 1 }, { "kind", "unexpected_exit" }, { "dump_saved", false }, { "exception_code", null },
                    { "session_id", Json.String(data, "session_id") }, { "started_utc", Json.String(data, "started_utc") },
                    { "detected_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                    { "pid", Number(data, "game_pid") }, { "reason", reason }, { "exit_code", reason == "nonzero_exit" ? (object)Number(data, "exit_code") : null },
                    { "build_manifest_sha256", ValidHash(Json.String(data, "build_manifest_sha256")) } };
                string text = "TimeSplitters unexpected game exit\n" + summary + "\nNo crash dump was captured for this session.\nThis record does not establish a crash cause. Forced closure, a reboot, or interrupted launcher monitoring can leave an unfinished session.\n" +
                              (reason == "nonzero_exit" ? "Exit code: " + Number(data, "exit_code").ToString(CultureInfo.InvariantCulture) + "\n" : "") +
                              "Nothing was uploaded. Review the report and any log excerpt before sharing.\n";
                Write(root, "Logs/Crashes/" + name + "/report.txt", text);
                CopyLog(root, name, Json.String(data, "log_tag"));
                // report.json is written last, after the text summary and log tail.
                Write(root, "Logs/Crashes/" + name + "/report.json", Json.Encode(details));
            }
            // The record becomes reported only after the folder is complete; if an earlier step
            // throws, it stays unexpected for Recover.
            data["state"] = "reported";
            Save(root, data);
            // Passing the new name keeps it even when it falls outside the five newest.
            CrashReports.Trim(root, name);
            return name;
        }
        /// <summary>
        /// Anything but 64 lowercase hex digits is stored as null.
        /// </summary>
        private static string ValidHash(string hash) { return Regex.IsMatch(hash, "^[a-f0-9]{64}$") ? hash : null; }
        // A malformed log tag simply omits the log tail.
        private static void CopyLog(string root, string name, string tag)
        {
            if (!Regex.IsMatch(tag, "^\\d{8}-\\d{6}-\\d{3}$")) return;
            try {
                // FileShare.ReadWrite allows reading a log another process still holds open for
                // writing.
                using (FileStream source = new FileStream(Core.PathIn(root, LauncherPlatform.SessionLog(tag)),
                                                         FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    // Worked example: a 100000-byte log starts at offset 34464; a 1000-byte log
                    // starts at 0.
                    source.Position = Math.Max(0, source.Length - 65536);
                    // FileMode.Create overwrites an earlier tail, and the 65536-byte buffer
                    // matches the cap Export applies to game-log-tail.txt.
                    using (FileStream target = new FileStream(Core.PathIn(root, "Logs/Crashes/" + name + "/game-log-tail.txt"), FileMode.Create, FileAccess.Write, FileShare.None)) {
                        byte[] buffer = new byte[65536];
                        int length = source.Read(buffer, 0, buffer.Length);
                        target.Write(buffer, 0, length);
                    }
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
