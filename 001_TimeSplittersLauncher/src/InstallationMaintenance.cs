/*
 * Reads the installed launcher and game versions, checks installed files against their manifests
 * by SHA-256, stages a repair download of the installed game version, and assembles a plain-text
 * diagnostics report with a matching GitHub issue draft. A typical path runs Verify first, then
 * PrepareGameRepair with the version that verification found, which refuses to continue if that
 * version has since changed. The report combines GraphicsWithTimeout output, the last verification
 * results, recent log errors and saved settings. The only shared state is the cached graphics
 * query, which is guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TimeSplitters.Launcher {
    public static class InstallationMaintenance {
        /// <summary>
        /// Guards graphicsQuery so that concurrent callers share one running query instead of each
        /// starting another.
        /// </summary>
        static readonly object graphicsGate = new object();
        static Task<string> graphicsQuery;
        /// <summary>
        /// Returns the "version" value from the launcher manifest or BUILD.json, but only if
        /// GameVersion.Parse accepts it. Manifests over 16 KiB (launcher) or 1 MiB (game) are
        /// rejected. Any failure returns "", which callers such as OrUnknown and Verify treat as
        /// unknown or not installed.
        /// </summary>
        public static string Version(string root, bool launcher) {
            try {
                string file = Core.PathIn(root, launcher ? Core.SelfManifest : "BUILD.json");
                Core.Require(new FileInfo(file).Length <= (launcher ? 16384 : 1048576), "Manifest too large.");
                string result = Json.String(Json.Object(File.ReadAllText(file)), "version"); GameVersion.Parse(result); return result;
            } catch { return ""; }
        }
        /// <summary>
        /// Reads the file in 64 KiB chunks and checks the token after each chunk, so hashing a
        /// large file can be cancelled partway. The result is lowercase hex without dashes: 64
        /// characters for SHA-256.
        /// </summary>
        static string Hash(string path, CancellationToken token) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (SHA256 digest = SHA256.Create()) {
                byte[] buffer = new byte[65536]; int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); digest.TransformBlock(buffer, 0, count, buffer, 0); }
                digest.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Only cancellation escapes this method. A missing or invalid manifest becomes a single
        /// issue, and per-file read errors become per-file issues, so the caller always gets a
        /// result to display.
        /// </summary>
        public static VerificationResult Verify(string root, bool launcher, IProgress<double> progress, CancellationToken token) {
            token.ThrowIfCancellationRequested(); VerificationResult result = new VerificationResult { Component = launcher ? "Launcher" : "Game" };
            string manifestPath;
            try {
                manifestPath = Core.PathIn(root, launcher ? Core.SelfManifest : "BUILD.json");
                Core.Require(new FileInfo(manifestPath).Length <= (launcher ? 16384 : 1048576), "Manifest too large.");
                result.ManifestHash = Hash(manifestPath, token); result.Version = Version(root, launcher);
                Core.Require(result.Version.Length > 0, "Invalid version.");
                // Both branches produce a map from relative path to expected hash. The launcher
                // form also receives the version that was just read.
                Dictionary<string, string> expected = launcher ? SelfUpdate.Manifest(File.ReadAllText(manifestPath), result.Version) : Core.GameFiles(manifestPath);
                int done = 0;
                foreach (KeyValuePair<string, string> file in expected) {
                    token.ThrowIfCancellationRequested();
                    // Game files that Core.PreserveGameFile marks are counted as Skipped and never
                    // hashed, so they cannot produce an issue.
                    if (!launcher && Core.PreserveGameFile(file.Key)) { result.Skipped++; } else {
                        result.Checked++;
                        try {
                            string candidate = Core.PathIn(root, file.Key);
                            // The comparison ignores case, so upper-case hex in a manifest still
                            // matches the lowercase value from Hash.
                            if (!File.Exists(candidate)) result.Issues.Add(file.Key + ": missing"); else if (!Hash(candidate, token).Equals(file.Value, StringComparison.OrdinalIgnoreCase)) result.Issues.Add(file.Key + ": checksum mismatch");
                        } catch (OperationCanceledException) { throw; } catch (Exception e) { result.Issues.Add(file.Key + ": unreadable (" + e.GetType().Name + ")"); }
                    }
                    // Skipped entries advance progress too, so the bar reaches 100 after the last
                    // entry. For example, entry 3 of 12 reports 25.0. An empty manifest never
                    // enters the loop, so nothing is divided by zero.
                    if (progress != null) progress.Report(100.0 * (++done) / expected.Count);
                }
                // The manifest is hashed a second time and compared with the first hash, which
                // catches a manifest replaced while the files were being checked.
                if (Hash(manifestPath, token) != result.ManifestHash) result.Issues.Add("Manifest changed during verification; verify again.");
            } catch (OperationCanceledException) { throw; } catch (Exception e) { result.Issues.Add("Manifest missing, unreadable or invalid (" + e.GetType().Name + ")."); }
            return result;
        }
        /// <summary>
        /// Every precondition is checked before any network use: the game is closed, the installed
        /// version equals the requested one, nothing is staged in .launcher/pending, and no
        /// transaction directory awaits recovery.
        /// </summary>
        public static async Task PrepareGameRepair(string root, string version, ReleaseClient client, IProgress<double> progress, CancellationToken token) {
            Core.Require(!Core.GameRunning(), "Close the game before repairing files."); Core.Require(InstallationMaintenance.Version(root, false) == version && version.Length > 0, "The installed game version is unknown or changed. Verify again before repairing."); string pending = Core.PathIn(root, ".launcher/pending"); Core.Require(!Directory.Exists(pending), "An unfinished game update is already staged. Its files were kept; use Support before starting another repair."); Core.Require(!Directory.Exists(Core.PathIn(root, ".launcher/transaction")) && !Directory.Exists(Core.PathIn(root, ".launcher/self-transaction")) && !Directory.Exists(Core.PathIn(root, ".launcher/repair-transaction")), "An update needs recovery. Restart the launcher before repairing.");
            // Required free space is four times the release size plus 268435456 bytes (256 MiB).
            // For example, a 1 GiB release needs 4.25 GiB. The pending check is repeated after the
            // awaited lookup, just before the directory is created.
            Release release = await client.FindGame(version, token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); Core.CheckSpace(root, release.Size * 4 + 268435456L); Core.Require(!Directory.Exists(pending), "A game update is already staged."); Directory.CreateDirectory(pending);
            try {
                // Steps: download into pending/release.zip, unpack into pending/payload, confirm
                // the installed version is unchanged, write release.json with repair set to true,
                // then delete the archive and forget the resumable download. release.json is
                // written only after unpacking and the version recheck succeed. On any failure,
                // including cancellation, the catch below discards the whole staging area and
                // rethrows.
                string archive = Path.Combine(pending, "release.zip"); await client.Download(release, archive, progress, token, Core.PathIn(root, ".launcher/downloads/game")).ConfigureAwait(false); await Task.Run(() => Core.Unpack(archive, Path.Combine(pending, "payload"), version, token), token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); Core.Require(InstallationMaintenance.Version(root, false) == version, "The installed game version changed during download. Verify again."); Core.Write(Path.Combine(pending, "release.json"), Json.Encode(new { version = version, repair = true })); File.Delete(archive); DownloadTransfer.Forget(Core.PathIn(root, ".launcher/downloads/game"));
            } catch { try { Core.DiscardGameStaging(root); } catch { } throw; }
        }
        /// <summary>
        /// Replaces control characters, including CR, LF and tab, with spaces, trims, and keeps at
        /// most 256 characters. Null becomes "".
        /// </summary>
        static string Clean(string text) { text = System.Text.RegularExpressions.Regex.Replace(text ?? "", "[\\r\\n\\t\\x00-\\x1f]", " ").Trim(); return text.Substring(0, Math.Min(256, text.Length)); }
        /// <summary>
        /// Waits at most 4 seconds for the shared query. On timeout it returns a placeholder and
        /// leaves the query running; a later call reuses that query and only starts a new one once
        /// it has completed. If the token is cancelled during the wait, the cancelled delay
        /// finishes WhenAny and the check that follows throws.
        /// </summary>
        public static async Task<string> GraphicsWithTimeout(CancellationToken token) {
            token.ThrowIfCancellationRequested();
            Task<string> query;
            lock (graphicsGate) { if (graphicsQuery == null || graphicsQuery.IsCompleted) graphicsQuery = Task.Run(() => Graphics()); query = graphicsQuery; }
            Task completed = await Task.WhenAny(query, Task.Delay(TimeSpan.FromSeconds(4), token)).ConfigureAwait(false); token.ThrowIfCancellationRequested();
            return completed == query ? await query.ConfigureAwait(false) : "Unavailable (graphics query timed out)";
        }
        /// <summary>
        /// Runs a WMI query for video controllers with a 3-second enumeration timeout. It lists up
        /// to 4 adapters as "name / driver version" joined by "; ". An empty result or any error
        /// becomes a fixed placeholder.
        /// </summary>
        public static string Graphics() {
            try {
                EnumerationOptions options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3), ReturnImmediately = false };
                using (ManagementObjectSearcher search = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name,DriverVersion FROM Win32_VideoController", options))
                using (ManagementObjectCollection adapters = search.Get()) {
                    List<string> items = new List<string>();
                    foreach (ManagementObject adapter in adapters) using (adapter) {
                        items.Add(Clean(Convert.ToString(adapter["Name"])) + " / driver " + Clean(Convert.ToString(adapter["DriverVersion"])));
                        if (items.Count == 4) break;
                    }
                    return items.Count == 0 ? "Unavailable" : string.Join("; ", items);
                }
            } catch { return "Unavailable (graphics query did not complete)"; }
        }
        /// <summary>
        /// Reads only the last 32 KiB of the launcher log. It opens the file with ReadWrite and
        /// Delete sharing, so a writer can keep the log open. Only lines that start with a UTC
        /// timestamp followed by a System.*Exception type match; a line cut off by the tail start
        /// normally fails the anchored pattern. At most the last 8 matches are returned, and only
        /// their time and type.
        /// </summary>
        public static string RecentErrors(string root) {
            try {
                string path = Core.PathIn(root, ".launcher/launcher.log");
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    stream.Position = Math.Max(0, stream.Length - 32768);
                    byte[] buffer = new byte[Math.Min(32768, (int)(stream.Length - stream.Position))];
                    int count = stream.Read(buffer, 0, buffer.Length);
                    List<string> items = new List<string>();
                    foreach (string line in System.Text.Encoding.UTF8.GetString(buffer, 0, count).Split('\n')) {
                        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(line, "^(\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2}Z) (System\\.[A-Za-z0-9_.]{1,100}Exception)\\b");
                        if (match.Success) items.Add(match.Groups[1].Value + " " + match.Groups[2].Value);
                    }
                    return items.Count == 0 ? "No structured exceptions in the recent log tail." : string.Join("\n", System.Linq.Enumerable.Skip(items, Math.Max(0, items.Count - 8)));
                }
            } catch { return "Recent error summary unavailable."; }
        }
        /// <summary>
        /// Each section that reads from disk catches its own failure and writes a fallback line, so
        /// one unreadable source does not lose the rest of the report. Free space is bytes divided
        /// by 1024³; for example, 53687091200 bytes prints "50.0 GiB". The frame cap is printed
        /// only if it is one of the four known values, otherwise "unknown".
        /// </summary>
        public static string Report(string root, VerificationResult game, VerificationResult launcher, string graphics) {
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            report.AppendLine("TimeSplitters launcher diagnostics");
            report.AppendLine("Generated (UTC): " + DateTime.UtcNow.ToString("u"));
            report.AppendLine("Running launcher: 1.8.4");
            report.AppendLine("Installed launcher: " + OrUnknown(Version(root, true)));
            report.AppendLine("Installed game: " + OrUnknown(Version(root, false)));
            report.AppendLine("Host: " + Environment.OSVersion.Version + " / " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
            report.AppendLine(".NET CLR: " + Environment.Version + " / process " + (Environment.Is64BitProcess ? "64-bit" : "32-bit"));
            report.AppendLine("Graphics: " + graphics);
            string[] resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            report.AppendLine("Embedded artwork: banner " + (Array.IndexOf(resources, "launcher-banner.png") >= 0 ? "present" : "fallback") + ", logo " + (Array.IndexOf(resources, "launcher-logo.png") >= 0 ? "present" : "fallback"));
            try { report.AppendLine("Installation volume free: " + (TsfpDiskSpace.Available(root) / 1024.0 / 1024 / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " GiB"); } catch { report.AppendLine("Free space: unavailable"); }
            try { GameSettings settings = GameSettings.Load(root, null); report.AppendLine("Saved graphics: " + settings.Width + "x" + settings.Height + ", render scale " + settings.Scale + ", vertical FOV " + settings.VerticalFov + ", fullscreen " + settings.Fullscreen + ", frame cap " + (new[] { "adaptive", "30", "60", "0" }.Contains(settings.FrameCap) ? settings.FrameCap : "unknown")); } catch { report.AppendLine("Saved graphics: unreadable or unsupported; files retained."); }
            report.AppendLine(); report.AppendLine("Last game verification:\n" + (game == null ? "Not checked this session." : game.ToString())); report.AppendLine();
            report.AppendLine("Last launcher verification:\n" + (launcher == null ? "Not checked this session." : launcher.ToString())); report.AppendLine();
            report.AppendLine(CrashReports.CaptureHealth(root)); report.AppendLine();
            report.AppendLine("Latest game incident:\n" + CrashReports.Summary(root)); report.AppendLine();
            report.AppendLine("Recent launcher errors (types only):\n" + RecentErrors(root)); report.AppendLine();
            report.AppendLine("Report excludes raw logs, personal paths, file contents, saves and ISO information. Nothing is uploaded automatically.");
            return report.ToString();
        }
        static string OrUnknown(string value) { return value.Length == 0 ? "Unknown / not installed" : value; }
    }
    /// <summary>
    /// Holds what the host needs for a report: the URL to open, the text to copy, and whether the
    /// user must paste that text into the form.
    /// </summary>
    public sealed class DiagnosticIssueDraft {
        public const string DiagnosticsField = "diagnostics";
        public const int MaximumUrlLength = 1800;
        public string Url { get; private set; }
        public string ClipboardText { get; private set; }
        public bool RequiresPaste { get; private set; }

        /// <summary>
        /// Keeps at most 100 characters. It stops at 99 when index 99 is a high surrogate, so a
        /// surrogate pair is never split.
        /// </summary>
        static string ShortLine(string text) {
            return text.Length <= 100 ? text : text.Substring(0, char.IsHighSurrogate(text[99]) ? 99 : 100);
        }
        /// <summary>
        /// Enhancement requests go to the ideas discussion with nothing to copy. For a bug report,
        /// the full report is embedded only if it is at most 4096 characters and the escaped URL
        /// stays within 1800. Otherwise the URL carries a short summary, or just a paste
        /// instruction, and RequiresPaste is set. In both bug cases ClipboardText holds the full
        /// report.
        /// </summary>
        public static DiagnosticIssueDraft Create(bool enhancement, string report) {
            if (enhancement) {
                return new DiagnosticIssueDraft {
                    Url = "https://github.com/TaldaRa/timesplitters-future-perfect-pc/discussions/new?category=ideas",
                    ClipboardText = "",
                    RequiresPaste = false
                };
            }
            Core.Require(!string.IsNullOrWhiteSpace(report), "Refresh diagnostics before preparing a GitHub report.");
            const string template = "https://github.com/TaldaRa/timesplitters-future-perfect-pc/issues/new?template=01-bug-report.yml&diagnostics=";
            string url = report.Length <= 4096 ? template + Uri.EscapeDataString(report) : "";
            bool requiresPaste = url.Length == 0 || url.Length > MaximumUrlLength;
            if (requiresPaste) {
                // Only lines starting with one of these headings, in report order and at most
                // five, go into the summary. Each line is shortened by ShortLine, and a trailing
                // CR is removed first.
                string[] headings = { "Running launcher:", "Installed launcher:", "Installed game:", "Windows:", "Host:", ".NET CLR:" };
                string[] keyLines = report.Split('\n').Select(line => line.TrimEnd('\r'))
                    .Where(line => headings.Any(heading => line.StartsWith(heading, StringComparison.Ordinal))).Take(5).ToArray();
                string summary = "Summary only. The complete diagnostic report is copied in the launcher. Replace this field with that report before submitting.\n\n" +
                    string.Join("\n", keyLines.Select(ShortLine));
                url = template + Uri.EscapeDataString(summary);
                // The paste instruction is the last fallback, used when even the summary makes the
                // escaped URL longer than MaximumUrlLength.
                if (url.Length > MaximumUrlLength) url = template + Uri.EscapeDataString("Paste the full diagnostic report copied by the launcher here, then review it before submitting.");
            }
            return new DiagnosticIssueDraft { Url = url, ClipboardText = report, RequiresPaste = requiresPaste };
        }
    }
}
