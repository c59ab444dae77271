/*
 * Keeps the launcher's own files current and hands off between processes during an update.
 * LauncherLog appends to a capped log file. SelfUpdate checks for a newer launcher within a time
 * limit, then downloads and unpacks it into a pending folder where every file is checked against
 * its manifest's hashes. It also installs that payload and tidies leftover staging after startup.
 * UpdateRestart waits for a parent process to exit, applies or rolls back a release under the
 * update lock, records the outcome and restarts the launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TimeSplitters.Launcher
{
    public static class LauncherLog
    {
        private static readonly object gate = new object();

        public static void Write(string root, string text)
        {
            // The lock serializes writers within this process, and the IO and access errors caught
            // below never reach the caller.
            lock (gate)
            {
                try
                {
                    var path = Core.PathIn(root, ".launcher/launcher.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Once the file passes 1 MiB it is emptied before the next line is added, not
                    // rotated.
                    if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024) File.WriteAllText(path, "");
                    File.AppendAllText(path, DateTime.UtcNow.ToString("u") + " " + text + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    public static class SelfUpdate
    {
        public static async Task<Release> CheckWithTimeout(ReleaseClient client, bool preview, TimeSpan limit, CancellationToken token)
        {
            // The linked source lets a timeout cancel the request without cancelling the caller's
            // token.
            using (var request = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var check = client.CheckLauncher(preview, request.Token);
                // The delay uses the caller's token, so caller cancellation also ends the wait;
                // that case throws as cancellation below instead of as a timeout.
                var delayed = Task.Delay(limit, token);
                var finished = await Task.WhenAny(check, delayed).ConfigureAwait(false);
                if (finished != check)
                {
                    request.Cancel();
                    // The abandoned check may still fail later, so its exception is observed here.
                    ObserveFailure(check);
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("Launcher update check timed out; opening the installed launcher.");
                }
                return await check.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reading Exception in a continuation that runs only on fault marks it observed, so
        /// TaskScheduler.UnobservedTaskException is not raised for it.
        /// </summary>
        private static void ObserveFailure(Task pending) =>
            pending.ContinueWith(task => { var ignored = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);

        public static bool PreviewChannel(string root)
        {
            var path = Core.PathIn(root, ".launcher/preferences.json");
            // Any failure to read or parse the preferences is logged and means no preview.
            try { return File.Exists(path) && Json.Flag(Json.Object(File.ReadAllText(path)), "launcher_preview"); }
            catch (Exception ex) { LauncherLog.Write(root, "Launcher preferences: " + ex.Message); return false; }
        }

        public static string InstalledVersion(string root)
        {
            var path = Core.PathIn(root, "Support/Launcher/manifest.json");
            if (!File.Exists(path)) return "";
            try
            {
                var version = Json.String(Json.Object(File.ReadAllText(path)), "version");
                // Parsed only to validate; an unparsable version is logged and reported as empty,
                // like a missing manifest.
                GameVersion.Parse(version);
                return version;
            }
            catch (Exception ex) { LauncherLog.Write(root, "Launcher manifest: " + ex.Message); return ""; }
        }

        internal static Dictionary<string, string> Manifest(string text, string expected)
        {
            var data = Json.Object(text);
            // The schema must be "1" and the version must equal the expected one, so a manifest
            // for another release is refused.
            Core.Require(Json.String(data, "schema") == "1" && Json.String(data, "version") == expected, "Launcher package version or schema mismatch.");
            GameVersion.Parse(expected);
            object raw;
            Core.Require(data.TryGetValue("files", out raw) && raw is Dictionary<string, object>, "Launcher file manifest is missing.");
            // Case-insensitive keys make two names that differ only in case count as a duplicate.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in (Dictionary<string, object>)raw)
            {
                Core.RequireSafePath(item.Key);
                // Only the two executables and names that LauncherPlatform.LauncherResource
                // accepts may appear.
                Core.Require((item.Key == "TimeSplitters Launcher.exe" || item.Key == "Bin/TimeSplitters.App.exe" ||
                              LauncherPlatform.LauncherResource(item.Key)) && !result.ContainsKey(item.Key), "Unexpected launcher package file.");
                var hash = Convert.ToString(item.Value);
                // Each checksum must be exactly 64 hexadecimal digits, in either case.
                Core.Require(Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$"), "Invalid launcher file checksum.");
                result.Add(item.Key, hash);
            }
            // Between 2 and 12 files, always including both executables.
            Core.Require(result.Count >= 2 && result.Count <= 12 && result.ContainsKey("TimeSplitters Launcher.exe") && result.ContainsKey("Bin/TimeSplitters.App.exe"), "Launcher package is incomplete.");
            return result;
        }

        public static bool Complete(string root)
        {
            try
            {
                var version = InstalledVersion(root);
                if (version.Length == 0) return false;
                var files = Manifest(File.ReadAllText(Core.PathIn(root, "Support/Launcher/manifest.json")), version);
                // True only when every manifest file exists and hashes to its recorded value; any
                // exception is logged and gives false.
                return files.All(pair => File.Exists(Core.PathIn(root, pair.Key)) && Core.Hash(Core.PathIn(root, pair.Key)).Equals(pair.Value, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { LauncherLog.Write(root, "Launcher file validation: " + ex.Message); return false; }
        }

        public static void CleanupAfterStartup(string root)
        {
            try
            {
                // Nothing is cleaned while the self-transaction folder exists or the installed
                // files fail verification.
                if (Directory.Exists(Core.PathIn(root, ".launcher/self-transaction")) || !Complete(root)) return;
                TryCleanup(root, ".launcher/self-rollback", true);
                var pending = Core.PathIn(root, ".launcher/self-pending");
                if (Directory.Exists(pending))
                {
                    var releasePath = Core.PathIn(pending, "release.json");
                    // Pending staging is stale when its release.json is missing or names a version
                    // no newer than the installed one. If that version can't be read, stale stays
                    // false and the folder is kept.
                    var stale = !File.Exists(releasePath);
                    if (!stale)
                    {
                        try { stale = GameVersion.Parse(Json.String(Json.Object(File.ReadAllText(releasePath)), "version")).CompareTo(GameVersion.Parse(InstalledVersion(root))) <= 0; }
                        catch (Exception ex) { LauncherLog.Write(root, "Launcher staging cleanup deferred: " + ex.Message); }
                    }
                    if (stale) TryCleanup(root, ".launcher/self-pending", true);
                }
                // The helper exe is deleted only once no pending staging remains.
                if (!Directory.Exists(pending)) TryCleanup(root, ".launcher/self-helper.exe", false);
                // The update helper goes only when neither the transaction nor the pending folder
                // exists.
                if (!Directory.Exists(Core.PathIn(root, ".launcher/transaction")) && !Directory.Exists(Core.PathIn(root, ".launcher/pending"))) TryCleanup(root, ".launcher/update-helper.exe", false);
            }
            catch (Exception ex) { LauncherLog.Write(root, "Launcher cleanup deferred: " + ex.Message); }
        }

        /// <summary>
        /// Failures are logged and skipped, so one locked item does not stop the other cleanups.
        /// </summary>
        private static void TryCleanup(string root, string relative, bool directory)
        {
            try
            {
                if (directory) Core.RemoveOwned(root, relative);
                else
                {
                    var path = Core.PathIn(root, relative);
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            catch (Exception ex) { LauncherLog.Write(root, "Launcher cleanup deferred for " + relative + ": " + ex.Message); }
        }

        public static List<Change> Unpack(string archive, string destination, string expected, CancellationToken token = default(CancellationToken))
        {
            token.ThrowIfCancellationRequested();
            Core.Require(!Directory.Exists(destination), "Launcher staging already exists.");
            using (var zip = ZipFile.OpenRead(archive))
            {
                Core.Require(zip.Entries.Count > 0 && zip.Entries.Count <= 12, "Unexpected launcher archive layout.");
                var manifests = zip.Entries.Where(entry => entry.FullName == "Support/Launcher/manifest.json").ToArray();
                // Exactly one manifest at its fixed path, at most 16384 bytes, is read before any
                // file is written.
                Core.Require(manifests.Length == 1 && manifests[0].Length <= 16384, "Launcher manifest is missing or too large.");
                string manifest;
                using (var reader = new StreamReader(manifests[0].Open())) manifest = reader.ReadToEnd();
                var hashes = Manifest(manifest, expected);
                var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                foreach (var entry in zip.Entries)
                {
                    Core.RequireSafePath(entry.FullName.TrimEnd('/'));
                    // Refuses link entries. The high 16 bits of the external attributes hold a
                    // Unix mode, where file type 0xA000 is a symbolic link, and 0x400 is the
                    // Windows reparse-point attribute.
                    Core.Require((entry.ExternalAttributes >> 16 & 0xF000) != 0xA000 && (entry.ExternalAttributes & 0x400) == 0, "Linked launcher archive entry.");
                    if (!entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        // Directory entries end in "/" and are only path-checked; files must be
                        // launcher files and unique.
                        Core.Require(Core.LauncherFile(entry.FullName) && files.Add(entry.FullName), "Unexpected or duplicate launcher archive file.");
                        total += entry.Length;
                        // Each file and the running total must stay within 32 MiB, counted by the
                        // uncompressed lengths the archive declares.
                        Core.Require(entry.Length <= 32 * 1024 * 1024 && total <= 32 * 1024 * 1024, "Expanded launcher package is too large.");
                    }
                }
                // The count equals the manifest's files plus the manifest itself. Any other entry
                // fails the hash lookup below, so a finished extraction holds exactly the listed
                // files.
                Core.Require(files.Count == hashes.Count + 1, "Launcher package files are missing.");
                // Asks for twice the expanded size plus 16 MiB: 10 MiB of files need 36 MiB next
                // to the archive.
                Core.CheckSpace(Path.GetDirectoryName(archive), total * 2 + 16 * 1024 * 1024);
                Directory.CreateDirectory(destination);
                foreach (var entry in zip.Entries.Where(entry => !entry.FullName.EndsWith("/", StringComparison.Ordinal)))
                {
                    token.ThrowIfCancellationRequested();
                    var target = Core.PathIn(destination, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    AntivirusErrors.At(target, () =>
                    {
                        // CreateNew refuses to overwrite, so an existing target fails instead of
                        // being replaced.
                        using (var input = entry.Open()) using (var output = new FileStream(target, FileMode.CreateNew))
                        {
                            var buffer = new byte[65536]; int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
                        }
                        // Each file is hashed right after it is written. The manifest has no hash
                        // of its own and is parsed again in ValidatePayload.
                        if (entry.FullName != "Support/Launcher/manifest.json")
                            Core.Require(Core.Hash(target).Equals(hashes[entry.FullName], StringComparison.OrdinalIgnoreCase), "Launcher file checksum mismatch.");
                    });
                }
                return ValidatePayload(destination, expected);
            }
        }

        private static List<Change> ValidatePayload(string payload, string expected)
        {
            // Every listed file is hashed again from the staged copy. InstallPending calls this
            // too, so a staged file changed since unpacking is refused before it is applied.
            var files = Manifest(File.ReadAllText(Core.PathIn(payload, "Support/Launcher/manifest.json")), expected);
            var changes = new List<Change>();
            foreach (var pair in files)
            {
                var path = Core.PathIn(payload, pair.Key);
                Core.Require(Core.Hash(path).Equals(pair.Value, StringComparison.OrdinalIgnoreCase), "Staged launcher file changed: " + pair.Key);
                changes.Add(new Change { Name = pair.Key, Source = path });
            }
            // The manifest is appended after all listed files.
            changes.Add(new Change { Name = "Support/Launcher/manifest.json", Source = Core.PathIn(payload, "Support/Launcher/manifest.json") });
            return changes;
        }

        public static async Task<bool> Prepare(string root, Release release, ReleaseClient client, IProgress<double> progress, CancellationToken token, bool repair = false)
        {
            if (release == null) return false;
            var installed = InstalledVersion(root);
            // Repair is allowed only for one fixed release tag.
            Core.Require(!repair || release.Tag == "1.6.2", "Repair requires the currently running launcher release.");
            // A normal update is skipped only when the installed launcher verifies and the release
            // is no newer, so a failing install is restaged even at the same version.
            if (!repair && installed.Length > 0 && Complete(root) &&
                GameVersion.Parse(release.Tag).CompareTo(GameVersion.Parse(installed)) <= 0) return false;
            // A release older than the installed one is never staged, repair or not.
            if (installed.Length > 0 && GameVersion.Parse(release.Tag).CompareTo(GameVersion.Parse(installed)) < 0)
                return false;
            Core.Require(!Core.GameRunning(), "Close the game before installing a launcher update.");
            // Asks for four times the download size plus 32 MiB.
            Core.CheckSpace(root, release.Size * 4 + 32 * 1024 * 1024);
            Core.Require(!repair || !Directory.Exists(Core.PathIn(root, ".launcher/self-pending")), "A launcher update is already staged. Restart the launcher before repairing.");
            // Any earlier staging is removed before the new download. A repair was refused above
            // if staging existed, so this never deletes a staged update during repair.
            Core.RemoveOwned(root, ".launcher/self-pending");
            var pending = Core.PathIn(root, ".launcher/self-pending");
            Directory.CreateDirectory(pending);
            try
            {
                var archive = Path.Combine(pending, "launcher.zip");
                // The last argument is a folder for partial-download state, forgotten once the
                // archive is unpacked.
                await client.Download(release, archive, progress, token, Core.PathIn(root, ".launcher/downloads/launcher")).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                await Task.Run(() => Unpack(archive, Path.Combine(pending, "payload"), release.Tag, token), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // release.json is written only after the payload verifies. CleanupAfterStartup
                // treats a folder without it as stale, and InstallPending reads the version from
                // it.
                Core.Write(Path.Combine(pending, "release.json"), Json.Encode(new { version = release.Tag }));
                File.Delete(archive);
                DownloadTransfer.Forget(Core.PathIn(root, ".launcher/downloads/launcher"));
                return true;
            }
            catch
            {
                // On failure, a repair's staging is discarded with errors ignored, while a normal
                // update removes the pending folder. Either way the original error is rethrown.
                if (repair)
                {
                    try { Core.DiscardRepairStaging(root, true); } catch { }
                }
                else { TryCleanup(root, ".launcher/self-pending", true); }
                throw;
            }
        }

        public static void InstallPending(string root)
        {
            var pending = Core.PathIn(root, ".launcher/self-pending");
            // Takes the version from release.json, which Prepare writes last.
            var version = Json.String(Json.Object(File.ReadAllText(Path.Combine(pending, "release.json"))), "version");
            var changes = ValidatePayload(Core.PathIn(pending, "payload"), version);
            // The pending folder is removed only after the changes are applied, so a failed apply
            // leaves it in place.
            Core.ApplyLauncher(root, changes, null);
            Core.RemoveOwned(root, ".launcher/self-pending");
        }

        public static void WaitForParent(int pid)
        {
            try
            {
                // Waits up to 30 seconds. GetProcessById throws ArgumentException when no such
                // process runs, which is taken as the parent having already exited.
                using (var parent = Process.GetProcessById(pid))
                    Core.Require(parent.WaitForExit(30000), "The previous launcher did not close.");
            }
            catch (ArgumentException) { }
        }

        public static string Quote(string value)
        {
            Core.Require(!value.Contains("\""), "Invalid quoted path.");
            // Doubles trailing backslashes so the closing quote is not read as escaped under
            // Windows argument parsing: C:\Games\ becomes "C:\Games\\". A path containing a quote
            // is refused.
            return "\"" + value + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";
        }

        public static void StartApplication(string root, int parent)
        {
            var app = Core.PathIn(root, "Bin/TimeSplitters.App.exe");
            Core.Require(File.Exists(app), "Launcher application files are missing: " + app + ". Extract the complete launcher ZIP into this folder and try again. Check antivirus quarantine/security history if the file disappeared.");
            AntivirusErrors.Start(new ProcessStartInfo(app, "--from-bootstrap " + parent) { WorkingDirectory = root, UseShellExecute = true });
        }
    }

    public static class UpdateRestart
    {
        public static int ApplyGame(string root, int parent, bool rollback, System.Action restart, System.Action<Exception> reportFailure = null)
        {
            // The parent process must exit before the update lock is taken.
            SelfUpdate.WaitForParent(parent);
            Exception failure = null;
            using (LauncherPlatform.AcquireUpdateLock(root))
            {
                try
                {
                    Core.Require(!Core.GameRunning(), "Close the game before changing the installed release.");
                    // Recover runs before either rollback or install, under the update lock.
                    Core.Recover(root);
                    if (rollback) Core.Rollback(root);
                    else Core.InstallPending(root);
                    Core.Write(Core.PathIn(root, ".launcher/last-result.txt"), rollback ? "Previous release restored." : "Release files installed and verified successfully.");
                }
                catch (Exception ex)
                {
                    failure = ex;
                    LauncherLog.Write(root, ex.ToString());
                    // Antivirus failures get the recovery panel's advice text; other failures keep
                    // their own message.
                    var message = AntivirusErrors.Find(ex) == null ? ex.Message : RecoveryInfo.From(ex, false).Message;
                    Core.Write(Core.PathIn(root, ".launcher/last-result.txt"), "Update failed: " + message + " Check launcher.log before retrying.");
                }
            }
            // Reporting and restarting happen only after the lock is released. Restart is skipped
            // when the launcher exe is missing.
            if (failure != null && reportFailure != null) reportFailure(failure);
            if (File.Exists(Core.PathIn(root, "TimeSplitters Launcher.exe"))) restart();
            // Returns 0 on success and 1 on failure.
            return failure == null ? 0 : 1;
        }
    }
}
