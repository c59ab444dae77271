/*
 * Validates, unpacks and installs game releases under an installation root, and later removes the
 * caches they leave behind. Unpack checks a zip against the checksums in its BUILD.json and
 * extracts it to a new folder, while InstallPending re-verifies a staged payload, decides which
 * files to copy, delete or retire, and hands that list to ApplyScope. ApplyScope backs up each
 * target and writes a journal into a .launcher transaction folder before changing anything, then
 * promotes that folder to the rollback snapshot, and Recover replays the journal after a crash.
 * After a clean game exit, FinishGameSession records the build hash so PruneGameFiles can delete
 * old rollback, repair and staging folders while the installed files still match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TimeSplitters.Launcher
{
    public static partial class Core
    {
        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex digits with no separators, the form
        /// compared against manifest hashes; the read is wrapped in AntivirusErrors.At.
        /// </summary>
        public static string Hash(string path)
        {
            string hash = null;
            AntivirusErrors.At(path, () => { using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); });
            return hash;
        }
        /// <summary>
        /// Rejects any archive or manifest name that is not a relative, forward-slash path of
        /// ordinary Windows file names, throwing InvalidDataException; callers run it before a name
        /// reaches the file system.
        /// </summary>
        public static void RequireSafePath(string name)
        {
            Require(!string.IsNullOrEmpty(name) && !name.Contains('\\') && !Path.IsPathRooted(name), "Unsafe path in update.");
            // Each segment is checked on its own: "Bin//x.dll" fails on the empty segment,
            // "Source/.." on the parent reference, "Bin/game." on the trailing dot, and
            // "Support/aux.txt" on the reserved device name, which matches with or without an
            // extension.
            foreach (string part in name.Split('/'))
                Require(part.Length > 0 && part != "." && part != ".." && part.TrimEnd(' ', '.') == part &&
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && part.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) < 0 &&
                    !Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|$)", RegexOptions.IgnoreCase), "Unsafe Windows filename in update.");
        }

        /// <summary>
        /// Whitelist of names a release may install or delete: top-level RootFiles, texture files,
        /// the emulator and launcher files, anything two or more levels under Source or Support
        /// except .git folders and disc image types, top-level exe and dll files in Bin, top-level
        /// txt files in Licenses, and the shipped controls file.
        /// </summary>
        public static bool Allowed(string name)
        {
            RequireSafePath(name);
            // Name throws first, so an unsafe name never just returns false here.
            // "Support/Tools/a.iso" is false by its extension, and "Bin/sub/x.dll" is false
            // because Bin admits exactly two segments.
            return TextureFile(name) || RootFiles.Contains(name) || name == "Bin/futureperfect_recomp.exe" || name == "Launch.ps1" || LauncherFile(name) ||
                name.Split('/') is string[] parts &&
                ((parts.Length >= 2 && (parts[0] == "Source" || parts[0] == "Support") && !parts.Any(part => part.Equals(".git", StringComparison.OrdinalIgnoreCase)) && !new[] { ".iso", ".xbe", ".pak", ".img" }.Contains(Path.GetExtension(name).ToLowerInvariant())) ||
                (parts.Length == 2 && (
                    (parts[0].Equals("Bin", StringComparison.OrdinalIgnoreCase) && (parts[1].EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || parts[1].EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) ||
                    (parts[0].Equals("Licenses", StringComparison.OrdinalIgnoreCase) && parts[1].EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) ||
                    name.Equals("Settings/pc-controls.json", StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Throws when the path is a reparse point such as a symbolic link or junction; a path that
        /// does not exist yet passes, which lets PathIn check targets before they are created.
        /// </summary>
        public static void RequireUnlinked(string path, string message)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { return; }
            catch (DirectoryNotFoundException) { return; }
            // A reparse point is still accepted when LauncherPlatform identifies it as a cloud
            // placeholder.
            Require((attributes & FileAttributes.ReparsePoint) == 0 || LauncherPlatform.IsCloudPlaceholder(path), message);
        }

        /// <summary>
        /// Matches only Textures/ followed by exactly 16 lowercase hex digits and a .dds or .json
        /// extension, compared case-sensitively, so an uppercase digit or extension is not a
        /// texture file.
        /// </summary>
        internal static bool TextureFile(string name) => Regex.IsMatch(name, @"\ATextures/[0-9a-f]{16}\.(dds|json)\z");

        /// <summary>
        /// Resolves a validated forward-slash name under root to a full path, and fails if the
        /// result leaves root or if it or any ancestor directory is a link.
        /// </summary>
        public static string PathIn(string root, string relative)
        {
            RequireSafePath(relative);
            // The trailing separator keeps the prefix test exact: with root C:\Game\ a result
            // under C:\GameOld\ no longer starts with it.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            Require(path.StartsWith(root, StringComparison.OrdinalIgnoreCase), "Update path escaped its folder.");
            // The walk goes on above root up to the drive, so a link in the installation's own
            // location is refused too; levels that do not exist pass silently.
            for (string cursor = path; cursor != null; cursor = Path.GetDirectoryName(cursor)) RequireUnlinked(cursor, "Linked installation paths are not supported.");
            return path;
        }

        /// <summary>
        /// Writes UTF-8 text without a byte order mark to a .new sibling, then swaps it in, so a
        /// crash leaves either the old file or the complete new one under path.
        /// </summary>
        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".new";
            File.WriteAllText(temporary, text, new System.Text.UTF8Encoding(false));
            // An existing target is replaced through AtomicReplace with retries; a new one is a
            // plain move. A leftover .new file is overwritten by WriteAllText.
            if (File.Exists(path)) AtomicReplace(temporary, path);
            else File.Move(temporary, path);
        }

        internal static void AtomicReplace(string temporary, string path) => AtomicReplace(temporary, path, null);
        internal static void AtomicReplace(string temporary, string path, string backup) =>
            AtomicReplace(temporary, path, (source, target) => File.Replace(source, target, backup), System.Threading.Thread.Sleep);
        /// <summary>
        /// Calls replace until it succeeds, retrying only transient IO errors on Windows. The
        /// replace and wait delegates are injectable, so the retry loop can run without real files
        /// or sleeping.
        /// </summary>
        internal static void AtomicReplace(string temporary, string path, Action<string, string> replace, Action<int> wait)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { replace(temporary, path); break; }
                catch (IOException error)
                {
                    // The low 16 bits of HResult hold the Win32 error code that decides whether
                    // the error is retried.
                    int code = error.HResult & 0xffff;
                    // Rethrows at once off Windows, for any other error code, or when either file
                    // has disappeared; otherwise attempts 0 to 19 each wait 50 ms and attempt 20
                    // rethrows, about one second in total.
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT || attempt >= 20 || (code != 32 && code != 33 && code != 1175) || !File.Exists(temporary) || !File.Exists(path)) throw;
                    wait(50);
                }
            }
        }

        /// <summary>
        /// Deletes a whole folder, but only one directly under .launcher: ".launcher/pending" is
        /// accepted while ".launcher/a/b" or "Saves" throws. A missing folder is not an error.
        /// </summary>
        public static void RemoveOwned(string root, string relative)
        {
            Require(relative.StartsWith(".launcher/", StringComparison.Ordinal) && relative.Split('/').Length == 2, "Cleanup is limited to launcher-owned folders.");
            string path = PathIn(root, relative);
            if (!Directory.Exists(path)) return;
            // The whole tree is checked before Directory.Delete starts, so one linked entry aborts
            // the removal with nothing deleted.
            CheckTree(path);
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Recursively requires that the folder and every file and subfolder in it are not links; a
        /// linked entry throws before the recursion would descend into it.
        /// </summary>
        static void CheckTree(string dir)
        {
            RequireUnlinked(dir, "Refusing linked cleanup folder.");
            foreach (string entry in Directory.GetFileSystemEntries(dir))
            {
                FileAttributes attributes = File.GetAttributes(entry);
                RequireUnlinked(entry, "Refusing linked cleanup path.");
                if ((attributes & FileAttributes.Directory) != 0) CheckTree(entry);
            }
        }

        /// <summary>
        /// Reads the version from the manifest at the relative path LauncherPlatform.ManifestPath
        /// gives; returns an empty string when that file does not exist yet.
        /// </summary>
        public static string InstalledVersion(string root)
        {
            string path = PathIn(root, LauncherPlatform.ManifestPath(root));
            return File.Exists(path) ? Json.String(Json.Object(File.ReadAllText(path)), "version") : "";
        }

        /// <summary>
        /// True when any process named futureperfect_recomp exists, whatever file it was started
        /// from; ApplyScope uses this check, so an emulator from another folder also blocks
        /// installation.
        /// </summary>
        public static bool GameRunning()
        {
            var processes = Process.GetProcessesByName("futureperfect_recomp");
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        }
        /// <summary>True only if a process whose image is the installed emulator runs. The basename alone also
        /// matches other builds of the emulator in this account, and would then block updates and repairs.</summary>
        public static bool GameRunning(string root)
        {
            // The installed executable path is resolved once and compared with each running image
            // by full path, ignoring case where the separator is a backslash.
            string installed = Path.GetFullPath(PathIn(root, LauncherPlatform.GamePath(root)));
            var processes = Process.GetProcessesByName("futureperfect_recomp");
            try
            {
                foreach (var process in processes)
                {
                    try
                    {
                        // Processes that have already exited are skipped; lookups that fail
                        // because a process exits in between are ignored by the catch blocks
                        // below.
                        if (process.HasExited) continue;
                        string image = process.MainModule.FileName;
                        // An unreadable image name counts as the game, as do the access and
                        // platform errors caught below, so uncertainty blocks the update rather
                        // than letting it run beside the game.
                        if (string.IsNullOrEmpty(image)) return true;
                        if (string.Equals(installed, Path.GetFullPath(image), Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return true;
                    }
                    catch (InvalidOperationException) { /* exited between the check and the query */ }
                    catch (ArgumentException) { /* exited between the check and the query */ }
                    catch (Win32Exception) { return true; }
                    catch (NotSupportedException) { return true; }
                }
                return false;
            }
            finally { foreach (var process in processes) process.Dispose(); }
        }

        /// <summary>
        /// Builds a per-installation name in the session-local namespace from the SHA-256 of the
        /// uppercased full root without its trailing separator, so C:\Games\TS\ and c:\games\ts
        /// give the same name while different roots do not.
        /// </summary>
        public static string MutexName(string root)
        {
            using (var sha = SHA256.Create()) return @"Local\TSFP-Launcher-" + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))).Replace("-", "");
        }
        /// <summary>
        /// Requires strictly more free bytes than requested, as reported by TsfpDiskSpace.Available
        /// for the given path.
        /// </summary>
        public static void CheckSpace(string path, long bytes) => Require(TsfpDiskSpace.Available(path) > bytes, "There is not enough free space for the download, extracted files and recovery copy.");
        /// <summary>
        /// Validates a release zip completely before writing anything, then extracts it into a new
        /// folder, checking each file's SHA-256 as it lands. Returns one Change per extracted file,
        /// named by its path inside the package with Source pointing at the extracted copy;
        /// BUILD.json is included but has no checksum of its own.
        /// </summary>
        public static List<Change> Unpack(string archive, string destination, string expectedVersion, System.Threading.CancellationToken token = default(System.Threading.CancellationToken), IProgress<string> progress = null)
        {
            token.ThrowIfCancellationRequested();
            UpdateProgress.Send(progress, "Checking the release archive");
            // The destination must not exist, so extraction never mixes with files from an earlier
            // attempt; together with FileMode.CreateNew below, each file is written exactly once.
            Require(!System.IO.Directory.Exists(destination), "An extraction folder already exists.");
            using (var zip = ZipFile.OpenRead(archive))
            {
                Require(zip.Entries.Count > 0 && zip.Entries.Count <= 60000, "Invalid release archive file count.");
                // The manifest may sit at the archive top or inside one folder; its location fixes
                // the package root that every other entry must share.
                var builds = zip.Entries.Where(e => e.FullName == "BUILD.json" || e.FullName.EndsWith("/BUILD.json", StringComparison.Ordinal)).ToArray();
                Require(builds.Length == 1, "The release needs exactly one BUILD.json manifest.");
                var buildEntry = builds[0];
                Require(buildEntry.Length <= 8 * 1024 * 1024L, "Oversized build manifest.");
                // For "release/BUILD.json" the root is "release/", with exactly one slash; a
                // manifest at the top gives an empty root, and "a/b/BUILD.json" fails the slash
                // count.
                string root = buildEntry.FullName.Substring(0, buildEntry.FullName.Length - "BUILD.json".Length);
                if (root.Length > 0) { RequireSafePath(root.TrimEnd('/')); Require(root.Count(c => c == '/') == 1, "Invalid package root."); }
                string buildJson;
                using (var reader = new StreamReader(buildEntry.Open())) buildJson = reader.ReadToEnd();
                var build = Json.Object(buildJson);
                // The version must equal the expected one, and GameVersion.Parse then checks that
                // the string is in a valid format.
                Require(Json.String(build, "version") == expectedVersion, "The downloaded package version does not match the release.");
                GameVersion.Parse(expectedVersion);
                object filesValue;
                Require(build.TryGetValue("files", out filesValue), "The package is missing file checksums.");
                var listed = filesValue as Dictionary<string, object>;
                Require(listed != null && listed.Count > 0, "Invalid file checksum manifest.");
                var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in listed)
                {
                    Require(Allowed(pair.Key) && pair.Key != "BUILD.json", "The manifest contains a protected or unsupported file: " + pair.Key);
                    string hash = Convert.ToString(pair.Value);
                    // Expected keys compare ignoring case, so "Bin/A.dll" and "bin/a.dll" count as
                    // duplicates; every hash must be exactly 64 hex digits.
                    Require(Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$") && !expected.ContainsKey(pair.Key), "Invalid or duplicate manifest hash.");
                    expected.Add(pair.Key, hash);
                }
                // The emulator, its launch script and the controls file must be present in every
                // release.
                Require(expected.ContainsKey("Bin/futureperfect_recomp.exe") && expected.ContainsKey("Launch.ps1") && expected.ContainsKey("Settings/pc-controls.json"), "The release is missing required runtime files.");
                long size = 0, texturePayload = 0;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var extractable = new List<Tuple<ZipArchiveEntry, string>>();
                foreach (var entry in zip.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Folder entries end in a slash, which is trimmed so they pass the same name
                    // rules as files.
                    RequireSafePath(entry.FullName.TrimEnd('/'));
                    Require(entry.FullName.StartsWith(root, StringComparison.Ordinal), "Mixed archive roots.");
                    // Rejects entries whose stored attributes mark them as links, checking both
                    // the Unix mode in the high 16 bits and the Windows attribute bits in the low
                    // half.
                    Require(((entry.ExternalAttributes >> 16) & 0xF000) != 0xA000 && (entry.ExternalAttributes & 0x400) == 0, "Linked archive entries are not supported.");
                    if (!entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        string relative = entry.FullName.Substring(root.Length);
                        // Each file must be allowed, appear once ignoring case, and be listed in
                        // the manifest, apart from the manifest itself.
                        Require(Allowed(relative) && seen.Add(relative), "Duplicate or protected archive path: " + relative);
                        Require(relative == "BUILD.json" || expected.ContainsKey(relative), "Unlisted archive file: " + relative);
                        // Sizes are the uncompressed lengths recorded in the archive, summed
                        // before extraction to enforce the limits and the disk check.
                        size += entry.Length;
                        if (TextureFile(relative))
                        {
                            texturePayload += entry.Length;
                            // Each texture must be non-empty, at most 64 KiB for .json or 24 MiB
                            // for .dds, and all textures together at most 6 GiB.
                            Require(entry.Length > 0 && entry.Length <= (relative.EndsWith(".json", StringComparison.Ordinal) ? 64L << 10 : 24L << 20) && texturePayload <= 6L << 30, "The texture payload exceeds its budget.");
                        }
                        // A single file is capped at 2 GiB and the whole release at 8 GiB.
                        Require(entry.Length <= 2L << 30 && size <= 8L << 30, "The expanded release is too large.");
                        extractable.Add(Tuple.Create(entry, relative));
                    }
                }
                // The reverse check: every manifest entry must exist in the archive, so extraction
                // covers the full checksum list.
                Require(expected.Keys.All(seen.Contains), "The release is missing files listed in its manifest.");
                // Free space is measured on the nearest existing ancestor of destination, since
                // that folder is not created yet.
                string existing = System.IO.Directory.GetParent(destination).FullName;
                while (!System.IO.Directory.Exists(existing)) existing = System.IO.Directory.GetParent(existing).FullName;
                // Room for the extracted files, the recovery copies and 128 MiB spare: a 1 GiB
                // release needs more than 2 GiB plus 128 MiB free.
                CheckSpace(existing, size * 2 + (128L << 20));
                Directory.CreateDirectory(destination);
                var written = new List<Change>();
                long extracted = 0, lastPercent = -1;
                UpdateProgress.Count(progress, "Extracting and checking files", 0, size);
                foreach (var pair in extractable)
                {
                    token.ThrowIfCancellationRequested();
                    string output = PathIn(destination, pair.Item2);
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    AntivirusErrors.At(output, () =>
                    {
                        // CreateNew fails if the file already exists, which with the
                        // case-insensitive duplicate check stops two entries from writing one
                        // file.
                        using (var input = pair.Item1.Open()) using (var writer = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                        {
                            byte[] buffer = new byte[64 * 1024]; int read;
                            // Progress is sent only when the whole percentage changes and is below
                            // 100: with size 1,000,000 a report fires each time extracted crosses
                            // another 10,000 bytes, at most once per read, and the 100 percent
                            // report follows after the loop.
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); writer.Write(buffer, 0, read); extracted += read; long percent = size == 0 ? 100 : extracted * 100 / size; if (percent < 100 && percent != lastPercent) { lastPercent = percent; UpdateProgress.Count(progress, "Extracting and checking files", extracted, size); } }
                        }
                        // The checksum is taken from the file as written to disk, so any mismatch
                        // fails the whole unpack; BUILD.json has no listed hash and is skipped.
                        if (pair.Item2 != "BUILD.json") Require(Hash(output).Equals(expected[pair.Item2], StringComparison.OrdinalIgnoreCase), "Package file checksum mismatch: " + pair.Item2);
                    });
                    written.Add(new Change { Name = pair.Item2, Source = output });
                }
                UpdateProgress.Count(progress, "Extracting and checking files", size, size);
                return written;
            }
        }
        /// <summary>
        /// Names ApplyScope may change: the install whitelist plus the launcher's installed.json
        /// record.
        /// </summary>
        static bool Mutable(string name) => Allowed(name) || name == ".launcher/installed.json";
        /// <summary>
        /// Loads the list of Original records that ApplyScope wrote into a transaction or rollback
        /// folder.
        /// </summary>
        static List<Original> ReadJournal(string folder) => Json.Serializer().Deserialize<List<Original>>(File.ReadAllText(Path.Combine(folder, "journal.json")));
        /// <summary>
        /// Undoes a transaction from its journal: files that existed are copied back from the
        /// files/ backup tree, and files that did not exist are deleted. Each name is revalidated,
        /// and in launcher scope only launcher files may be touched.
        /// </summary>
        static void Restore(string root, string folder, bool launcher)
        {
            foreach (var item in ReadJournal(folder))
            {
                Require(Mutable(item.Name) && (!launcher || LauncherFile(item.Name)), "Protected path in recovery journal.");
                string target = PathIn(root, item.Name);
                if (item.Existed)
                {
                    string backup = PathIn(folder, "files/" + item.Name);
                    // An entry that claims a backup without one stops the restore, leaving the
                    // folder in place for a later attempt.
                    Require(File.Exists(backup), "Recovery file is missing. Keep the .launcher folder for repair.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); LauncherPlatform.CopyFile(backup, target);
                }
                else if (File.Exists(target)) File.Delete(target);
            }
        }
        /// <summary>
        /// The non-short-circuit | makes all three recoveries run even when an earlier one already
        /// did work; the result is true if any of them found something. Launcher transactions are
        /// handled by RecoverLauncher.
        /// </summary>
        public static bool Recover(string root) => SaveBackups.Recover(root) | RecoverScope(root, false) | RecoverScope(root, false, true);
        public static bool RecoverLauncher(string root) => RecoverScope(root, true);
        /// <summary>
        /// Replays an unfinished transaction left by a crash and deletes its folder; returns false
        /// when no such folder exists.
        /// </summary>
        static bool RecoverScope(string root, bool launcher, bool repair = false)
        {
            string relative = launcher ? ".launcher/self-transaction" : repair ? ".launcher/repair-transaction" : ".launcher/transaction";
            string folder = PathIn(root, relative);
            if (!Directory.Exists(folder)) return false;
            // Without a journal nothing was installed yet, because ApplyScope writes it only after
            // every backup, so the folder is simply removed.
            if (File.Exists(Path.Combine(folder, "journal.json"))) Restore(root, folder, launcher);
            // A repair folder is checked for links, protected data and disc images before it is
            // deleted.
            if (repair) CheckGameCleanupTree(folder);
            RemoveOwned(root, relative);
            return true;
        }
        /// <summary>
        /// Installs changes to the game; beforeChange receives the zero-based index of each file
        /// just before it is written.
        /// </summary>
        public static void Apply(string root, List<Change> changes, Action<int> beforeChange, IProgress<string> progress = null)
            => ApplyScope(root, changes, beforeChange, false, progress: progress);
        /// <summary>
        /// Same transaction logic, limited to launcher files and using the self-transaction and
        /// self-rollback folders.
        /// </summary>
        public static void ApplyLauncher(string root, List<Change> changes, Action<int> beforeChange) => ApplyScope(root, changes, beforeChange, true);
        /// <summary>
        /// Renames a finished transaction folder to its rollback name, which turns the journal and
        /// backups into the snapshot Rollback reads and stops Recover from replaying it.
        /// </summary>
        internal static void PromoteTransaction(string root, string relative, string rollback)
        {
            for (int attempt = 0; ; attempt++) try { Directory.Move(PathIn(root, relative), PathIn(root, rollback)); break; }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                int code = error.HResult & 0xffff;
                // Only the three listed Win32 codes are retried; every other error propagates
                // unchanged.
                if (code != 5 && code != 32 && code != 33) throw;
                // Attempt 20 gives up with guidance after 20 waits of 250 ms, about five seconds.
                if (attempt == 20) throw new IOException("Windows is blocking the update recovery folder. Close programs using this installation, then retry the update. Keep the .launcher folder for recovery.", error);
                System.Threading.Thread.Sleep(250);
            }
        }
        /// <summary>
        /// Installs changes as a journaled transaction: recover leftovers, back up saves, back up
        /// each target, write the journal, copy or delete the files, then make the transaction the
        /// new rollback. On any failure the journal is replayed, the transaction folder removed and
        /// the original error rethrown.
        /// </summary>
        static void ApplyScope(string root, List<Change> changes, Action<int> beforeChange, bool launcher, bool repair = false, IProgress<string> progress = null)
        {
            Require(!GameRunning(), "Close the game before updating or restoring a release.");
            // A leftover transaction of the same scope is replayed first, so its backups are not
            // mixed into this one.
            RecoverScope(root, launcher, repair);
            if (!launcher)
            {
                UpdateProgress.Send(progress, "Backing up saves");
                SaveBackups.BeforeGameChange(root, progress);
            }
            string relative = launcher ? ".launcher/self-transaction" : repair ? ".launcher/repair-transaction" : ".launcher/transaction", rollback = launcher ? ".launcher/self-rollback" : repair ? ".launcher/repair-rollback" : ".launcher/rollback";
            string folder = PathIn(root, relative); Directory.CreateDirectory(folder);
            var originals = new List<Original>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                UpdateProgress.Count(progress, "Backing up installed files", 0, changes.Count);
                int backupIndex = 0;
                foreach (var change in changes)
                {
                    UpdateProgress.Count(progress, "Backing up installed files", backupIndex++, changes.Count);
                    // Each name must be changeable, within scope and unique ignoring case; all
                    // names are checked before the journal exists, so a bad list fails before any
                    // file is installed.
                    Require(Mutable(change.Name) && (!launcher || LauncherFile(change.Name)) && seen.Add(change.Name), "Invalid or duplicate installation target.");
                    string target = PathIn(root, change.Name);
                    // An existing file under Settings/ is left out entirely, neither backed up nor
                    // replaced, so user settings survive; a missing one is installed.
                    if (change.Name.StartsWith("Settings/", StringComparison.OrdinalIgnoreCase) && File.Exists(target)) continue;
                    // A retirement must be a deletion of a texture whose installed bytes still
                    // hash as recorded when it was planned; otherwise the update stops.
                    if (change.RetiredTextureHash != null)
                        Require(!launcher && TextureFile(change.Name) && change.Source == null && File.Exists(target) && Hash(target) == change.RetiredTextureHash, "Retired texture changed before installation; retry the update.");
                    else if (TextureFile(change.Name) && (File.Exists(Path.ChangeExtension(target, ".dds")) || File.Exists(Path.ChangeExtension(target, ".json")))) continue;
                    // Only files present now get a backup copy; Existed tells Restore whether to
                    // copy the backup back or delete what was installed.
                    bool existed = File.Exists(target);
                    if (existed)
                    {
                        string backup = PathIn(folder, "files/" + change.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        AntivirusErrors.Copy(target, backup, false);
                    }
                    originals.Add(new Original { Name = change.Name, Existed = existed, RetiredTextureHash = change.RetiredTextureHash });
                }
                UpdateProgress.Count(progress, "Backing up installed files", changes.Count, changes.Count);
                // The journal is written only after every backup exists, so any journal on disk
                // can fully undo the install that follows.
                Write(Path.Combine(folder, "journal.json"), Json.Encode(originals));
                var changeByName = changes.ToDictionary(change => change.Name, StringComparer.OrdinalIgnoreCase);
                int installed = 0;
                foreach (var item in originals)
                {
                    UpdateProgress.Count(progress, "Installing files", installed, originals.Count);
                    // Files are installed in journal order, which is the order of the change list.
                    beforeChange?.Invoke(installed++);
                    var change = changeByName[item.Name]; string target = PathIn(root, item.Name);
                    // A null Source means delete; otherwise the source is copied over the target
                    // after its folder is created.
                    if (change.Source == null) { if (File.Exists(target)) File.Delete(target); }
                    else { Directory.CreateDirectory(Path.GetDirectoryName(target)); LauncherPlatform.CopyFile(change.Source, target); }
                }
                UpdateProgress.Count(progress, "Installing files", originals.Count, originals.Count);
                UpdateProgress.Send(progress, "Cleaning up previous recovery files");
                // The previous game rollback is vetted before it is replaced; launcher scope skips
                // that check. It is deleted only after the copies succeed, which matters because
                // Rollback's sources live inside it.
                if (!launcher && Directory.Exists(PathIn(root, rollback))) CheckGameCleanupTree(PathIn(root, rollback));
                RemoveOwned(root, rollback);
                // Moving the transaction into the rollback name commits the install; until then a
                // crash leads Recover to undo it.
                PromoteTransaction(root, relative, rollback);
            }
            catch (Exception error)
            {
                // Replays the journal if it was written, then drops the transaction folder. If
                // that also fails, both errors are wrapped and the folder stays for a later
                // Recover.
                try { UpdateProgress.Send(progress, "Restoring previous files after an installation failure"); if (File.Exists(Path.Combine(folder, "journal.json"))) Restore(root, folder, launcher); if (repair) CheckGameCleanupTree(folder); RemoveOwned(root, relative); }
                catch (Exception restoreError) { throw new IOException("The update failed and recovery could not finish. Close programs using this installation and reopen the launcher. Keep the .launcher folder for recovery; see launcher.log for details.", new AggregateException(error, restoreError)); }
                throw;
            }
        }
        /// <summary>
        /// A rollback is offered only when the snapshot has a journal and a backed-up BUILD.json,
        /// meaning the install it records replaced an existing release.
        /// </summary>
        public static bool CanRollback(string root)
        {
            string folder = PathIn(root, ".launcher/rollback");
            return File.Exists(Path.Combine(folder, "journal.json")) && File.Exists(Path.Combine(folder, "files", "BUILD.json"));
        }
        /// <summary>
        /// Reads an installed manifest, capped at 8 MiB before reading, and returns its
        /// path-to-hash map after the same entry checks Unpack applies; the emulator and launch
        /// script must be listed.
        /// </summary>
        internal static Dictionary<string, string> GameFiles(string manifest)
        {
            Require((new FileInfo(manifest).Length <= 8 * 1024 * 1024L), "Oversized installed game manifest.");
            var build = Json.Object(File.ReadAllText(manifest));
            GameVersion.Parse(Json.String(build, "version"));
            object filesValue;
            Require(build.TryGetValue("files", out filesValue) && filesValue is Dictionary<string, object>, "Game manifest has no file checksums.");
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (Dictionary<string, object>)filesValue)
            {
                string hash = Convert.ToString(pair.Value);
                Require(Allowed(pair.Key) && pair.Key != "BUILD.json" && !result.ContainsKey(pair.Key) && Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$"), "Unsafe game manifest entry.");
                result.Add(pair.Key, hash);
            }
            Require(result.ContainsKey("Bin/futureperfect_recomp.exe") && result.ContainsKey("Launch.ps1"), "Game manifest is incomplete.");
            return result;
        }
        /// <summary>
        /// Files that belong to the user or the launcher rather than the game build: settings,
        /// textures and launcher files. Readiness checks, repairs and old-file pruning all leave
        /// them alone.
        /// </summary>
        internal static bool PreserveGameFile(string name) =>
            name.StartsWith("Settings/", StringComparison.OrdinalIgnoreCase) || TextureFile(name) || new[] { LauncherName, AppPath, SelfManifest }.Contains(name, StringComparer.OrdinalIgnoreCase) || LauncherPlatform.LauncherResource(name);
        /// <summary>
        /// Returns the SHA-256 of the installed BUILD.json, or an empty string after logging any
        /// failure, which GameCleanupReady then rejects by its length.
        /// </summary>
        public static string GameBuildHash(string root)
        {
            try { string build = PathIn(root, "BUILD.json"); Require((new FileInfo(build).Length <= 8 * 1024 * 1024L), "Oversized game manifest."); return Hash(build); }
            catch (Exception error) { LauncherLog.Write(root, "Game cleanup unavailable: " + error.Message); return ""; }
        }
        /// <summary>
        /// Cleanup is allowed only when expected is a 64-character hash, no transaction is in
        /// progress, BUILD.json still hashes to expected, and every non-preserved file it lists is
        /// present with its listed hash.
        /// </summary>
        static bool GameCleanupReady(string root, string expected)
        {
            if (expected.Length != 64 || Directory.Exists(PathIn(root, ".launcher/transaction")) || Directory.Exists(PathIn(root, ".launcher/self-transaction")) || Directory.Exists(PathIn(root, ".launcher/repair-transaction")) || GameBuildHash(root) != expected) return false;
            foreach (var pair in GameFiles(PathIn(root, "BUILD.json")))
            {
                if (PreserveGameFile(pair.Key)) continue;
                string path = PathIn(root, pair.Key);
                if (!File.Exists(path) || !Hash(path).Equals(pair.Value, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
        /// <summary>
        /// Runs after a game session; only a session that showed its window and exited with code 0
        /// counts as proof that the installed build works.
        /// </summary>
        public static void FinishGameSession(string root, string observedBuild, bool windowShown, int exitCode)
        {
            if (!windowShown || exitCode != 0) return;
            try
            {
                if (!GameCacheExists(root) || !GameCleanupReady(root, observedBuild)) return;
                // The confirmation is saved before pruning, so CleanupGameAfterStartup can finish
                // the job later if pruning is deferred.
                Write(PathIn(root, ".launcher/game-confirmed.json"), Json.Encode(new { manifest_sha256 = observedBuild }));
                PruneGameFiles(root);
            }
            catch (Exception error) { LauncherLog.Write(root, "Game cleanup deferred: " + error.Message); }
        }
        /// <summary>
        /// Resumes cleanup at launcher start from a saved confirmation, rechecking readiness
        /// against the current files first.
        /// </summary>
        public static void CleanupGameAfterStartup(string root)
        {
            try
            {
                if (!GameCacheExists(root)) return;
                string path = PathIn(root, ".launcher/game-confirmed.json");
                // A missing confirmation, or one over 4096 bytes, means nothing is pruned.
                if (!File.Exists(path) || new FileInfo(path).Length > 4096) return;
                string observed = Json.String(Json.Object(File.ReadAllText(path)), "manifest_sha256");
                if (GameCleanupReady(root, observed)) PruneGameFiles(root);
            }
            catch (Exception error) { LauncherLog.Write(root, "Game cleanup deferred: " + error.Message); }
        }
        /// <summary>
        /// True when any disposable cache folder exists: rollback, pending staging, game-obsolete
        /// or repair-rollback.
        /// </summary>
        static bool GameCacheExists(string root) =>
            Directory.Exists(PathIn(root, ".launcher/rollback")) || Directory.Exists(PathIn(root, ".launcher/pending")) || Directory.Exists(PathIn(root, ".launcher/game-obsolete")) || Directory.Exists(PathIn(root, ".launcher/repair-rollback"));
        /// <summary>
        /// Walks a cache folder and throws if it holds links, disc images, protected top-level data
        /// folders or unexpected textures. pending selects the staging layout with a payload
        /// folder; relative is the path walked so far.
        /// </summary>
        static void CheckGameCleanupTree(string folder, bool pending = false, string relative = "")
        {
            foreach (string entry in Directory.GetFileSystemEntries(folder))
            {
                FileAttributes attrs = File.GetAttributes(entry);
                RequireUnlinked(entry, "Linked game cleanup path.");
                string name = Path.GetFileName(entry);
                if ((attrs & FileAttributes.Directory) != 0)
                {
                    // In staging, payload/Textures may hold only texture files, each within
                    // Unpack's size limits and 6 GiB in total.
                    if (pending && relative == "payload" && name == "Textures")
                    {
                        long total = 0;
                        foreach (string texture in Directory.GetFileSystemEntries(entry))
                        {
                            FileAttributes textureAttributes = File.GetAttributes(texture);
                            RequireUnlinked(texture, "Linked staged texture.");
                            Require((textureAttributes & FileAttributes.Directory) == 0 && TextureFile("Textures/" + Path.GetFileName(texture)), "Unexpected file in staged textures.");
                            long textureSize = new FileInfo(texture).Length; total += textureSize;
                            Require(textureSize <= (texture.EndsWith(".json", StringComparison.Ordinal) ? 64L << 10 : 24L << 20) && total <= 6L << 30, "Oversized staged texture payload.");
                        }
                    }
                    else if (!pending && relative == "files" && name == "Textures")
                    {
                        // In a rollback, files/Textures may hold only retired texture backups;
                        // folder is the files directory here, so its parent holds the journal, and
                        // each backup must match an entry that existed and still hashes to its
                        // recorded retired hash.
                        var originals = ReadJournal(Path.GetDirectoryName(folder));
                        foreach (string retired in Directory.GetFileSystemEntries(entry))
                        {
                            RequireUnlinked(retired, "Linked retired texture backup.");
                            string key = "Textures/" + Path.GetFileName(retired);
                            var original = originals.SingleOrDefault(item => item.Name == key);
                            Require(File.Exists(retired) && TextureFile(key) && original != null && original.Existed && original.RetiredTextureHash != null && Hash(retired) == original.RetiredTextureHash, "Unrecognized texture backup; files preserved.");
                        }
                    }
                    else
                    {
                        // Protected names are checked only at the top of the folder and directly
                        // inside payload or files: Saves, Data, Textures and Music always, and
                        // Settings in rollback folders but not in staging.
                        bool atCleanupRoot = relative.Length == 0 || relative.Equals(pending ? "payload" : "files", StringComparison.OrdinalIgnoreCase);
                        Require(!atCleanupRoot || (!new[] { "Saves", "Data", "Textures", "Music" }.Contains(name, StringComparer.OrdinalIgnoreCase) && (pending || !name.Equals("Settings", StringComparison.OrdinalIgnoreCase))), "Protected data inside game cleanup folder: " + entry);
                        CheckGameCleanupTree(entry, pending, relative.Length == 0 ? name : relative + "/" + name);
                    }
                }
                else
                    Require(!Path.GetExtension(entry).Equals(".iso", StringComparison.OrdinalIgnoreCase), "ISO inside updater folder; files preserved: " + entry);
            }
        }
        static void RemoveGameCache(string root, string relative)
        {
            // A cleanup failure must never turn into an update failure. Keeping a disposable update cache is safe.
            try
            {
                string folder = PathIn(root, relative);
                if (!Directory.Exists(folder)) return;
                CheckGameCleanupTree(folder, relative == ".launcher/pending");
                // A rollback is first renamed to game-obsolete, so once the move succeeds
                // CanRollback no longer finds it; if game-obsolete already exists, the rollback is
                // kept for this pass.
                if (relative == ".launcher/rollback")
                {
                    string obsolete = PathIn(root, ".launcher/game-obsolete");
                    if (Directory.Exists(obsolete)) return;
                    Directory.Move(folder, obsolete);
                    relative = ".launcher/game-obsolete";
                }
                RemoveOwned(root, relative);
            }
            catch (Exception error) { LauncherLog.Write(root, "Game cleanup deferred for " + relative + ": " + error.Message); }
        }
        /// <summary>
        /// Deletes the game staging folder after checking it in staging mode; a missing folder is
        /// not an error.
        /// </summary>
        public static void DiscardGameStaging(string root)
        {
            string folder = PathIn(root, ".launcher/pending");
            if (Directory.Exists(folder)) CheckGameCleanupTree(folder, true);
            RemoveOwned(root, ".launcher/pending");
        }
        /// <summary>
        /// Game scope reuses DiscardGameStaging; launcher scope checks and deletes self-pending
        /// with the same staging rules.
        /// </summary>
        public static void DiscardRepairStaging(string root, bool launcher)
        {
            if (!launcher) { DiscardGameStaging(root); return; }
            string relative = ".launcher/self-pending", folder = PathIn(root, relative);
            if (Directory.Exists(folder)) CheckGameCleanupTree(folder, true);
            RemoveOwned(root, relative);
        }
        /// <summary>
        /// Deletes the obsolete, repair and rollback caches, each logging its own failure, then
        /// deletes staging only when it holds a release no newer than the installed one.
        /// </summary>
        static void PruneGameFiles(string root)
        {
            RemoveGameCache(root, ".launcher/game-obsolete");
            RemoveGameCache(root, ".launcher/repair-rollback");
            RemoveGameCache(root, ".launcher/rollback");
            string pending = PathIn(root, ".launcher/pending");
            if (!Directory.Exists(pending)) return;
            string release = PathIn(pending, "release.json");
            // Staging without release.json is stale; otherwise it is stale when its version is
            // equal to or older than the installed one. If either version cannot be read, the
            // error is logged and staging is kept.
            bool stale = !File.Exists(release);
            if (!stale) try { stale = GameVersion.Parse(Json.String(Json.Object(File.ReadAllText(release)), "version")).CompareTo(GameVersion.Parse(InstalledVersion(root))) <= 0; }
            catch (Exception error) { LauncherLog.Write(root, "Game staging cleanup deferred: " + error.Message); }
            if (stale) RemoveGameCache(root, ".launcher/pending");
        }
        /// <summary>
        /// Restores the release in the rollback snapshot by passing it through Apply as an ordinary
        /// update, so the current files become the new rollback.
        /// </summary>
        public static void Rollback(string root, IProgress<string> progress = null)
        {
            Require(CanRollback(root), "There is no previous installed release to restore.");
            string folder = PathIn(root, ".launcher/rollback");
            // A self-contained launcher is not part of the game snapshot and must not be overwritten while running.
            bool independentLauncher = File.Exists(PathIn(root, SelfManifest));
            // Journal entries become changes: backed-up files are copied from the snapshot and
            // files that were newly added are deleted. Settings are skipped, as are launcher files
            // when a separate launcher manifest exists.
            var changes = ReadJournal(folder).Where(i => !i.Name.StartsWith("Settings/", StringComparison.OrdinalIgnoreCase) && (!independentLauncher || !LauncherFile(i.Name))).Select(i => new Change { Name = i.Name, Source = i.Existed ? PathIn(folder, "files/" + i.Name) : null }).ToList();
            Apply(root, changes, null, progress);
        }

        /// <summary>
        /// Adds deletions for textures the release retires. A pair is retired only if each
        /// installed file still has its recorded hash: with the .dds matching and the .json edited,
        /// neither is removed; absent files are ignored.
        /// </summary>
        internal static void AddRetiredTextures(string root, Dictionary<string, object> metadata, List<Change> changes)
        {
            object texturesValue;
            if (!metadata.TryGetValue("textures", out texturesValue) || texturesValue == null) return;
            var textures = texturesValue as Dictionary<string, object>; Require(textures != null, "Invalid texture metadata.");
            if (!textures.TryGetValue("retired", out texturesValue)) return;
            var retired = texturesValue as Dictionary<string, object>; Require(retired != null && retired.Count <= 10000, "Invalid retired texture list.");
            foreach (var pair in retired)
            {
                // Keys must be exactly 16 lowercase hex digits, and each entry must give exactly a
                // dds and a json hash.
                Require(Regex.IsMatch(pair.Key, @"\A[0-9a-f]{16}\z"), "Invalid retired texture key.");
                var hashes = pair.Value as Dictionary<string, object>; Require(hashes != null && hashes.Count == 2 && hashes.ContainsKey("dds") && hashes.ContainsKey("json"), "Invalid retired texture pair.");
                var candidates = new List<Change>(); bool modified = false;
                foreach (string extension in new[] { "dds", "json" })
                {
                    string hash = hashes[extension] as string; Require(hash != null && Regex.IsMatch(hash, @"\A[0-9a-f]{64}\z"), "Invalid retired texture hash.");
                    // A texture may not be both installed and retired by the same release.
                    string name = "Textures/" + pair.Key + "." + extension; Require(!changes.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)), "Texture is both installed and retired.");
                    string target = PathIn(root, name);
                    if (File.Exists(target))
                    {
                        if (Hash(target) != hash) modified = true;
                        candidates.Add(new Change { Name = name, Source = null, RetiredTextureHash = hash });
                    }
                }
                if (!modified) changes.AddRange(candidates);
            }
        }
        /// <summary>
        /// Installs the release staged in .launcher/pending: re-verifies every payload file, leaves
        /// out launcher files that need no update, drops unchanged files, deletes game files the
        /// new manifest no longer lists, adds retired textures and BUILD.json, runs ApplyScope and
        /// removes staging.
        /// </summary>
        public static void InstallPending(string root, IProgress<string> progress = null)
        {
            string folder = PathIn(root, ".launcher/pending");
            var info = Json.Object(File.ReadAllText(Path.Combine(folder, "release.json")));
            string version = Json.String(info, "version");
            bool repair = Json.Flag(info, "repair");
            // A repair only rewrites the version already installed, so staged files of another
            // version are refused.
            if (repair) Require(InstalledVersion(root) == version, "The installed game version changed. Verify it again before repairing.");
            string payload = PathIn(folder, "payload");
            var build = Json.Object(File.ReadAllText(PathIn(payload, "BUILD.json")));
            Require(Json.String(build, "version") == version, "Staged version mismatch.");
            var files = (Dictionary<string, object>)build["files"];
            var changes = new List<Change>();
            UpdateProgress.Send(progress, "Checking the installed launcher");
            string installedLauncherVersion = SelfUpdate.InstalledVersion(root); string stagedLauncherVersion = Json.String(build, "launcher_version");
            int launcherOrder = installedLauncherVersion.Length > 0 && stagedLauncherVersion.Length > 0 ? GameVersion.Parse(installedLauncherVersion).CompareTo(GameVersion.Parse(stagedLauncherVersion)) : 0;
            // Launcher files are left out for repairs and game-only updates, or when a launcher is
            // installed and the staged build gives no launcher version, an older one, or the same
            // one with SelfUpdate.Complete true.
            bool skipLauncherFiles = repair || Json.Flag(info, "game_only") || (installedLauncherVersion.Length > 0 && (stagedLauncherVersion.Length == 0 || launcherOrder > 0 || (launcherOrder == 0 && SelfUpdate.Complete(root))));
            int verifyIndex = 0;
            foreach (var pair in files)
            {
                UpdateProgress.Count(progress, "Verifying staged files", verifyIndex++, files.Count);
                Require(Allowed(pair.Key), "Protected staged file.");
                string source = PathIn(payload, pair.Key);
                // Every staged file is rehashed against the staged BUILD.json, so any change to
                // the payload after unpacking stops the install.
                Require(Hash(source).Equals(Convert.ToString(pair.Value), StringComparison.OrdinalIgnoreCase), "Staged file changed: " + pair.Key);
                if (skipLauncherFiles && LauncherFile(pair.Key)) continue;
                // A repair rewrites only game files whose installed copy is missing or differs;
                // preserved user and launcher files are never repaired.
                if (repair && (PreserveGameFile(pair.Key) ||
                    (File.Exists(PathIn(root, pair.Key)) && Hash(PathIn(root, pair.Key)).Equals(Convert.ToString(pair.Value), StringComparison.OrdinalIgnoreCase)))) continue;
                changes.Add(new Change { Name = pair.Key, Source = source });
            }
            UpdateProgress.Count(progress, "Verifying staged files", files.Count, files.Count);
            Require(files.ContainsKey("Bin/futureperfect_recomp.exe") && files.ContainsKey("Launch.ps1"), "Staged runtime is incomplete.");
            UpdateProgress.Send(progress, "Checking files from the previous release");
            string buildPath = PathIn(root, "BUILD.json");
            // For an update, files listed by the old manifest but absent from the new one are
            // deleted only if they still match their old hash; edited and preserved files stay. An
            // unreadable old manifest only skips this step.
            if (!repair && File.Exists(buildPath))
            {
                Dictionary<string, string> previous = null;
                try { previous = GameFiles(buildPath); }
                catch (Exception error) { LauncherLog.Write(root, "Old game file pruning skipped: " + error.Message); }
                if (previous != null)
                {
                    var staged = new HashSet<string>(files.Keys, StringComparer.OrdinalIgnoreCase);
                    foreach (var old in previous)
                    {
                        if (staged.Contains(old.Key) || PreserveGameFile(old.Key)) continue;
                        string current = PathIn(root, old.Key);
                        if (File.Exists(current) && Hash(current).Equals(old.Value, StringComparison.OrdinalIgnoreCase))
                            changes.Add(new Change { Name = old.Key, Source = null });
                    }
                }
            }
            var toApply = new List<Change>();
            int comparedChanges = 0; int reusedFiles = 0; long reusedBytes = 0L;
            foreach (var change in changes)
            {
                UpdateProgress.Count(progress, "Comparing installed files", comparedChanges++, changes.Count);
                string target = PathIn(root, change.Name);
                // A planned copy whose target already has the staged hash is dropped, avoiding
                // backup and replacement, and the target is still passed to
                // LauncherPlatform.ClearReadOnly. Deletions have a null Source and never reach the
                // manifest lookup.
                if (change.Source != null && !PreserveGameFile(change.Name) && File.Exists(target) && Hash(target).Equals(Convert.ToString(files[change.Name]), StringComparison.OrdinalIgnoreCase))
                {
                    LauncherPlatform.ClearReadOnly(target);
                    reusedFiles++; reusedBytes += new FileInfo(target).Length;
                    continue;
                }
                toApply.Add(change);
            }
            UpdateProgress.Count(progress, "Comparing installed files", changes.Count, changes.Count);
            LauncherLog.Write(root, "Update reused verified installed files: " + reusedFiles + " files, " + reusedBytes + " bytes; no backup/replacement needed.");
            changes = toApply;
            // Retired textures are added after the reuse filter, so none of them is dropped by it.
            AddRetiredTextures(root, build, changes);
            // BUILD.json is appended last, so it is installed only after every other file.
            changes.Add(new Change { Name = "BUILD.json", Source = PathIn(payload, "BUILD.json") });
            // Repairs run in repair scope with their own rollback folder, leaving the normal
            // rollback snapshot in place.
            ApplyScope(root, changes, null, false, repair, progress);
            UpdateProgress.Send(progress, "Cleaning up installation files");
            // Staging is removed only after a successful install, through the logging cache
            // removal, so a cleanup failure does not fail the update.
            RemoveGameCache(root, ".launcher/pending");
        }
        /// <summary>
        /// Top-level names a release may place at the installation root, compared ignoring case.
        /// </summary>
        static readonly HashSet<string> RootFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TimeSplitters Launcher.exe", "Play.cmd", "Launch.ps1", "Start-game.ps1", "Import-game.ps1", "ImportGame.cs", "README.txt", "BUILD.json" };
    }
}
