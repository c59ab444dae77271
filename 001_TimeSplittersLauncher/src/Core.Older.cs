/*
 * Installs, checks, rolls back and cleans up game and launcher releases inside one installation
 * root. Every relative name passes through RequireSafePath and PathIn, which resolve it under a
 * root and refuse links, while Allowed decides which names a release may touch at all. Unpack
 * checks a release zip against the SHA-256 list in its BUILD.json and extracts it, and
 * InstallPending turns a staged payload into Change entries. ApplyScope applies those entries
 * inside a journalled folder under .launcher, which Restore replays if the apply fails or, through
 * RecoverScope, on the next start. Once a game session confirms the new build, FinishGameSession
 * and CleanupGameAfterStartup prune the rollback, obsolete, repair and pending folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace TimeSplitters.Launcher;

/// <summary>
/// Filesystem operations for installing launcher releases. Relative paths come from
/// the launcher or a release manifest.
/// </summary>
public static class Core
{
    public const string LauncherName = "TimeSplitters Launcher.exe";
    public const string AppName = "TimeSplitters.App.exe";
    public const string AppPath = "Bin/" + AppName;
    public const string SelfManifest = "Support/Launcher/manifest.json";
    /// <summary>
    /// Names a release may place directly in the root; the set ignores case, so "readme.TXT"
    /// matches as well.
    /// </summary>
    static readonly HashSet<string> RootFiles = new(StringComparer.OrdinalIgnoreCase) { LauncherName, "Play.cmd", "Launch.ps1", "Start-game.ps1", "Import-game.ps1", "ImportGame.cs", "README.txt", "BUILD.json" };
    /// <summary>
    /// Unlike RootFiles these comparisons are ordinal and case-sensitive, so
    /// "bin/TimeSplitters.App.exe" is not treated as a launcher file here.
    /// </summary>
    public static bool LauncherFile(string name) => name == LauncherName || name == AppPath || name == SelfManifest || LauncherPlatform.LauncherResource(name);

    /// <summary>
    /// Every check in this class fails through this one exception type, with the message as the
    /// text shown to the user.
    /// </summary>
    public static void Require(bool value, string message) { if (!value) throw new InvalidDataException(message); }

    /// <summary>
    /// Returns the SHA-256 of the file's contents as 64 lowercase hex digits, the same form as the
    /// manifest hashes it is compared with.
    /// </summary>
    public static string Hash(string path)
    {
        string? hash = null;
        AntivirusErrors.At(path, () =>
        {
            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        });
        // At rethrows any failure from the lambda, so reaching this return means hash was
        // assigned.
        return hash!;
    }

    /// <summary>Rejects unsafe or Windows-reserved names in update paths.</summary>
    public static void RequireSafePath(string name)
    {
        // Only forward slashes are accepted as separators, so a name has one spelling and
        // Split('/') below sees every segment.
        Require(
            !string.IsNullOrEmpty(name) &&
            !name.Contains('\\') &&
            !Path.IsPathRooted(name),
            "Unsafe path in update.");
        // Each segment is checked on its own: "a//b" or a trailing slash gives an empty segment
        // and fails. Trailing spaces or dots fail because Windows drops them, so "Bin." would
        // alias "Bin". The device regex rejects "nul.txt" and "COM1" but not "CONSOLE", since the
        // name must be followed by a dot or the end.
        foreach (var part in name.Split('/'))
            Require(
                part.Length > 0 && part != "." && part != ".." &&
                part.TrimEnd(' ', '.') == part &&
                part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                part.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) < 0 &&
                !Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|$)", RegexOptions.IgnoreCase),
                "Unsafe Windows filename in update.");
    }

    /// <summary>
    /// Whitelist of release paths; an unsafe name throws instead of returning false.
    /// </summary>
    public static bool Allowed(string name)
    {
        RequireSafePath(name);
        if (TextureFile(name))
            return true;
        if (RootFiles.Contains(name) || name == "Bin/futureperfect_recomp.exe" || name == "Launch.ps1" || LauncherFile(name))
            return true;
        var parts = name.Split('/');
        // Source and Support accept any depth, for example "Support/x/y.dll", but refuse a .git
        // segment anywhere and disc-image extensions, so "Source/game.iso" is false.
        if (parts.Length >= 2 && (parts[0] == "Source" || parts[0] == "Support"))
            return !parts.Any(part => part.Equals(".git", StringComparison.OrdinalIgnoreCase)) &&
                   !new[] { ".iso", ".xbe", ".pak", ".img" }.Contains(Path.GetExtension(name).ToLowerInvariant());
        // Everything else must be exactly two segments: executables and libraries in Bin, text
        // files in Licenses, or the single controls settings file. "Saves/slot1" therefore returns
        // false.
        if (parts.Length != 2) return false;
        if (parts[0].Equals("Bin", StringComparison.OrdinalIgnoreCase))
            return parts[1].EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || parts[1].EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        if (parts[0].Equals("Licenses", StringComparison.OrdinalIgnoreCase))
            return parts[1].EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
        return name.Equals("Settings/pc-controls.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing path passes, since nothing exists to be a link; a reparse point passes only when
    /// the platform reports it as a cloud placeholder.
    /// </summary>
    public static void RequireUnlinked(string path, string message)
    {
        FileAttributes attr;
        try { attr = File.GetAttributes(path); }
        catch (FileNotFoundException) { return; }
        catch (DirectoryNotFoundException) { return; }
        Require((attr & FileAttributes.ReparsePoint) == 0 || LauncherPlatform.IsCloudPlaceholder(path), message);
    }

    /// <summary>Recognizes texture cache files.</summary>
    internal static bool TextureFile(string name) => Regex.IsMatch(name, @"\ATextures/[0-9a-f]{16}\.(dds|json)\z");

    public static string PathIn(string root, string relative)
    {
        RequireSafePath(relative);
        // The root is normalised to end in exactly one separator, so the prefix check below does
        // not accept a sibling folder: with root C:\Game, C:\Game2\x fails.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        Require(full.StartsWith(root, StringComparison.OrdinalIgnoreCase), "Update path escaped its folder.");
        // The link check walks every ancestor up to the drive root, not only the part under root,
        // so a junction above the installation also fails.
        for (var scan = full; scan != null; scan = Path.GetDirectoryName(scan))
            RequireUnlinked(scan, "Linked installation paths are not supported.");
        return full;
    }

    /// <summary>
    /// Writes to path + ".new" first and then swaps it in, so readers see either the old text or
    /// the new text, encoded as UTF-8 without a byte-order mark.
    /// </summary>
    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".new";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        if (File.Exists(path)) AtomicReplace(tmp, path); else File.Move(tmp, path);
    }

    /// <summary>
    /// A null backup makes File.Replace keep no copy of the replaced file.
    /// </summary>
    internal static void AtomicReplace(string temporary, string path) =>
        AtomicReplace(temporary, path, null);

    internal static void AtomicReplace(string temporary, string path, string? backup) =>
        AtomicReplace(temporary, path, (source, target) => File.Replace(source, target, backup), Thread.Sleep);

    /// <summary>
    /// replace and wait are passed in, so the caller chooses how to swap and how to delay. Attempts
    /// 0 to 19 may each wait 50 ms, about 1 s in all; the failure on attempt 20 propagates. A retry
    /// also needs both files still present, so a failed replace that consumed either file is not
    /// repeated.
    /// </summary>
    internal static void AtomicReplace(string temporary, string path, Action<string, string> replace, Action<int> wait)
    {
        // Documents sync can hold the destination briefly. Retry only lock/access
        // errors and never fall back to a non-atomic delete-and-move write.
        for (var attempt = 0;; attempt++)
        {
            try { replace(temporary, path); return; }
            catch (IOException ex) when (
                Environment.OSVersion.Platform == PlatformID.Win32NT &&
                attempt < 20 &&
                (ex.HResult & 0xffff) is 32 or 33 or 1175 &&
                File.Exists(temporary) && File.Exists(path))
            {
                wait(50);
            }
        }
    }

    /// <summary>Removes a launcher-owned folder after checking it for links.</summary>
    public static void RemoveOwned(string root, string relative)
    {
        // Only a direct child of .launcher qualifies: ".launcher/pending" passes, while
        // ".launcher/a/b" or "Bin" throws.
        Require(relative.StartsWith(".launcher/", StringComparison.Ordinal) && relative.Split('/').Length == 2,
            "Cleanup is limited to launcher-owned folders.");
        var path = PathIn(root, relative);
        if (!Directory.Exists(path)) return;
        // The whole tree is checked before the recursive delete, so the delete never follows a
        // link out of the installation.
        CheckTree(path);
        Directory.Delete(path, true);
    }

    static void CheckTree(string dir)
    {
        RequireUnlinked(dir, "Refusing linked cleanup folder.");
        foreach (var entry in Directory.GetFileSystemEntries(dir))
        {
            // Attributes are read before the link check, but recursion only happens once that
            // entry has passed it.
            var attr = File.GetAttributes(entry);
            RequireUnlinked(entry, "Refusing linked cleanup path.");
            if ((attr & FileAttributes.Directory) != 0) CheckTree(entry);
        }
    }

    /// <summary>
    /// Returns "" when no manifest is installed; callers compare this string to staged versions.
    /// </summary>
    public static string InstalledVersion(string root)
    {
        var path = PathIn(root, LauncherPlatform.ManifestPath(root));
        return File.Exists(path) ? Json.String(Json.Object(File.ReadAllText(path)), "version") : "";
    }

    public static bool GameRunning() => Process.GetProcessesByName("futureperfect_recomp").Select(p => { p.Dispose(); return true; }).ToArray().FirstOrDefault();

    /// <summary>
    /// The full root is upper-cased without a trailing separator before hashing, so "C:\Game\" and
    /// "c:\game" give the same name. The Local\ prefix scopes the mutex to the current session.
    /// </summary>
    public static string MutexName(string root)
    {
        using var sha = SHA256.Create();
        return @"Local\TSFP-Launcher-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))).Replace("-", "");
    }

    /// <summary>
    /// Available space must be strictly greater than the request; an exact match fails.
    /// </summary>
    public static void CheckSpace(string root, long bytes) =>
        Require(TsfpDiskSpace.Available(root) > bytes,
            "There is not enough free space for the download, extracted files and recovery copy.");

    /// <summary>
    /// Validates every entry and the whole manifest before writing anything, then extracts into a
    /// new folder and checks each file's hash as it lands. Returns one Change per extracted file,
    /// with Source pointing into destination.
    /// </summary>
    public static List<Change> Unpack(string archive, string destination, string expectedVersion,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The destination must not exist yet, so leftover files from an earlier attempt can never
        // mix with this release.
        Require(!Directory.Exists(destination), "An extraction folder already exists.");
        using var zip = ZipFile.OpenRead(archive);
        Require(zip.Entries.Count is > 0 and <= 60000, "Invalid release archive file count.");
        // BUILD.json may sit at the archive root or inside one folder; any more depth breaks the
        // one-slash rule below.
        var builds = zip.Entries.Where(e => e.FullName == "BUILD.json" || e.FullName.EndsWith("/BUILD.json", StringComparison.Ordinal)).ToArray();
        Require(builds.Length == 1, "The release needs exactly one BUILD.json manifest.");
        var build = builds[0];
        Require(build.Length <= 8 << 20, "Oversized build manifest.");
        // For "release/BUILD.json" the prefix is "release/"; every other entry must begin with it,
        // and it is cut off to form the installed name.
        var prefix = build.FullName.Substring(0, build.FullName.Length - "BUILD.json".Length);
        if (prefix.Length > 0)
        {
            RequireSafePath(prefix.TrimEnd('/'));
            Require(prefix.Count(c => c == '/') == 1, "Invalid package root.");
        }
        using var reader = new StreamReader(build.Open());
        var json = reader.ReadToEnd();
        var payload = Json.Object(json);
        // The version is compared as a string first; GameVersion.Parse then rejects a matching
        // string that is still malformed.
        Require(Json.String(payload, "version") == expectedVersion, "The downloaded package version does not match the release.");
        GameVersion.Parse(expectedVersion);
        Require(payload.TryGetValue("files", out var filesValue), "The package is missing file checksums.");
        var files = filesValue as Dictionary<string, object>;
        Require(files != null && files.Count > 0, "Invalid file checksum manifest.");
        var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in files!)
        {
            // BUILD.json is excluded because it cannot list its own hash; it is extracted without
            // a hash check below.
            Require(Allowed(kv.Key) && kv.Key != "BUILD.json", "The manifest contains a protected or unsupported file: " + kv.Key);
            var hash = Convert.ToString(kv.Value)!;
            // expected ignores case, so two JSON keys differing only in case count as a duplicate
            // and fail.
            Require(Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$") && !expected.ContainsKey(kv.Key), "Invalid or duplicate manifest hash.");
            expected.Add(kv.Key, hash);
        }
        // A package without the game executable, its launch script or the controls settings is
        // refused before anything is extracted.
        Require(expected.ContainsKey("Bin/futureperfect_recomp.exe") && expected.ContainsKey("Launch.ps1") && expected.ContainsKey("Settings/pc-controls.json"),
            "The release is missing required runtime files.");
        long total = 0;
        long textureTotal = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var planned = new List<Tuple<ZipArchiveEntry, string>>();
        // This pass only plans and validates; nothing is written until every entry and the size
        // totals have passed.
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            RequireSafePath(entry.FullName.TrimEnd('/'));
            Require(entry.FullName.StartsWith(prefix, StringComparison.Ordinal), "Mixed archive roots.");
            // For Unix-made zips the upper 16 bits hold the file mode, and type 0xA000 is a
            // symbolic link; bit 1024 is the Windows reparse-point attribute.
            Require(((entry.ExternalAttributes >> 16) & 0xF000) != 0xA000 && (entry.ExternalAttributes & 1024) == 0,
                "Linked archive entries are not supported.");
            // Directory entries end in "/" and are skipped; the folders are created from file
            // paths later.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
            var relative = entry.FullName.Substring(prefix.Length);
            Require(Allowed(relative) && seen.Add(relative), "Duplicate or protected archive path: " + relative);
            Require(relative == "BUILD.json" || expected.ContainsKey(relative), "Unlisted archive file: " + relative);
            // Totals use each entry's declared uncompressed length.
            total += entry.Length;
            if (TextureFile(relative))
            {
                textureTotal += entry.Length;
                // Each texture must be non-empty and at most 64 KiB for .json or 24 MiB for .dds,
                // with all textures together at most 6 GiB.
                Require(entry.Length > 0 && entry.Length <= (relative.EndsWith(".json", StringComparison.Ordinal) ? (64 << 10) : (24 << 20)) && textureTotal <= 6L << 30,
                    "The texture payload exceeds its budget.");
            }
            // No entry may exceed 2 GiB and the release may not exceed 8 GiB in all.
            Require(entry.Length <= 2L << 30 && total <= 8L << 30, "The expanded release is too large.");
            planned.Add(Tuple.Create(entry, relative));
        }
        // Together with the unlisted-file check above, the archive and the manifest must list the
        // same files.
        Require(expected.Keys.All(seen.Contains), "The release is missing files listed in its manifest.");
        // The destination and its parents may not exist yet, so the free-space check walks up to
        // the nearest existing folder.
        var existing = Directory.GetParent(destination)!.FullName;
        while (!Directory.Exists(existing)) existing = Directory.GetParent(existing)!.FullName;
        // Room for the extracted files twice plus 128 MiB: a 3 GiB release needs more than 6 GiB
        // plus 128 MiB free.
        CheckSpace(existing, total * 2 + (128L << 20));
        Directory.CreateDirectory(destination);
        var outputs = new List<Change>();
        foreach (var pair in planned)
        {
            token.ThrowIfCancellationRequested();
            // PathIn resolves each output under destination and repeats the link check before the
            // file is created.
            var output = PathIn(destination, pair.Item2);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            AntivirusErrors.At(output, () =>
            {
                using (var input = pair.Item1.Open())
                using (var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                {
                    var buffer = new byte[64 << 10];
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        target.Write(buffer, 0, count);
                    }
                }
                // The hash is taken after the stream is closed; a mismatch throws through At, and
                // the caller owns the partial folder.
                if (pair.Item2 != "BUILD.json")
                    Require(Hash(output).Equals(expected[pair.Item2], StringComparison.OrdinalIgnoreCase),
                        "Package file checksum mismatch: " + pair.Item2);
            });
            outputs.Add(new Change { Name = pair.Item2, Source = output });
        }
        return outputs;
    }

    /// <summary>
    /// The names a transaction may change: every release path plus the launcher's installed-version
    /// marker.
    /// </summary>
    static bool Mutable(string name)
    {
        return Allowed(name) || name == ".launcher/installed.json";
    }

    static List<Original> ReadJournal(string folder) =>
        Json.Serializer().Deserialize<List<Original>>(File.ReadAllText(Path.Combine(folder, "journal.json")));

    /// <summary>
    /// Replays a journal in order: a file that existed is copied back from files/&lt;name&gt;, and
    /// a file the transaction created is deleted. With launcher set, only launcher files may
    /// appear.
    /// </summary>
    static void Restore(string root, string folder, bool launcher)
    {
        foreach (var item in ReadJournal(folder))
        {
            Require(Mutable(item.Name) && (!launcher || LauncherFile(item.Name)), "Protected path in recovery journal.");
            var target = PathIn(root, item.Name);
            if (item.Existed)
            {
                var backup = PathIn(folder, "files/" + item.Name);
                // A missing backup stops the restore with the folder still in place, so nothing
                // further is lost.
                Require(File.Exists(backup), "Recovery file is missing. Keep the .launcher folder for repair.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                LauncherPlatform.CopyFile(backup, target);
            }
            else if (File.Exists(target)) File.Delete(target);
        }
    }

    /// <summary>Recovers interrupted save, game and repair transactions.</summary>
    public static bool Recover(string root) =>
        SaveBackups.Recover(root) | RecoverScope(root, false) | RecoverScope(root, false, true);

    /// <summary>Recover only an unfinished launcher self-update.</summary>
    public static bool RecoverLauncher(string root) => RecoverScope(root, true);

    /// <summary>
    /// An existing transaction folder means an earlier apply did not finish. If journal.json is
    /// absent the apply stopped before writing it, and ApplyScope changes no target before that
    /// point, so the folder is simply removed. Returns true when a folder was found.
    /// </summary>
    static bool RecoverScope(string root, bool launcher, bool repair = false)
    {
        var relative = launcher ? ".launcher/self-transaction" : repair ? ".launcher/repair-transaction" : ".launcher/transaction";
        var folder = PathIn(root, relative);
        if (!Directory.Exists(folder)) return false;
        if (File.Exists(Path.Combine(folder, "journal.json"))) Restore(root, folder, launcher);
        // A repair folder is checked for links and protected data before RemoveOwned deletes it.
        if (repair) CheckGameCleanupTree(folder, false);
        RemoveOwned(root, relative);
        return true;
    }

    public static void Apply(string root, List<Change> changes, Action<int>? beforeChange)
    {
        ApplyScope(root, changes, beforeChange, false);
    }

    public static void ApplyLauncher(string root, List<Change> changes, Action<int>? beforeChange)
    {
        ApplyScope(root, changes, beforeChange, true);
    }

    /// <summary>
    /// Renaming the transaction folder to the rollback name is the commit point: after it
    /// RecoverScope finds no transaction to undo. Attempts 0 to 19 wait 250 ms on the listed
    /// Windows errors, about 5 s in all, and attempt 20 throws with guidance.
    /// </summary>
    internal static void PromoteTransaction(string root, string relative, string rollback)
    {
        for (var attempt = 0;; attempt++)
        {
            try { Directory.Move(PathIn(root, relative), PathIn(root, rollback)); return; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && (ex.HResult & 0xffff) is 5 or 32 or 33)
            {
                if (attempt == 20) throw new IOException("Windows is blocking the update recovery folder. Close programs using this installation, then retry the update. Keep the .launcher folder for recovery.", ex);
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// The order matters: finish any older transaction, back up saves, copy every original into the
    /// transaction folder, write the journal, change the files, then turn the transaction into the
    /// rollback.
    /// </summary>
    static void ApplyScope(string root, List<Change> changes, Action<int>? beforeChange, bool launcher, bool repair = false)
    {
        Require(!GameRunning(), "Close the game before updating or restoring a release.");
        // Any older transaction of the same scope is completed first, so its backups are not mixed
        // with this one.
        RecoverScope(root, launcher, repair);
        if (!launcher) SaveBackups.BeforeGameChange(root);
        var transactionRelative = launcher ? ".launcher/self-transaction" : repair ? ".launcher/repair-transaction" : ".launcher/transaction";
        var rollbackRelative = launcher ? ".launcher/self-rollback" : repair ? ".launcher/repair-rollback" : ".launcher/rollback";
        var transaction = PathIn(root, transactionRelative);
        Directory.CreateDirectory(transaction);
        var originals = new List<Original>();
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var change in changes)
            {
                Require(Mutable(change.Name) && (!launcher || LauncherFile(change.Name)) && targets.Add(change.Name),
                    "Invalid or duplicate installation target.");
                var target = PathIn(root, change.Name);
                // A Settings file that already exists is left out entirely, with no backup and no
                // journal entry, so updates never overwrite the user's settings; a missing one is
                // installed.
                if (!change.Name.StartsWith("Settings/", StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
                {
                    // A retired texture is removed only if it still has the hash read when the
                    // change was planned; any other change throws and the apply is undone.
                    if (change.RetiredTextureHash != null)
                        Require(!launcher && TextureFile(change.Name) && change.Source == null &&
                                File.Exists(target) && Hash(target) == change.RetiredTextureHash,
                            "Retired texture changed before installation; retry the update.");
                    else if (TextureFile(change.Name) && (File.Exists(Path.ChangeExtension(target, ".dds")) ||
                             File.Exists(Path.ChangeExtension(target, ".json"))))
                        continue;
                    var existed = File.Exists(target);
                    if (existed)
                    {
                        var backup = PathIn(transaction, "files/" + change.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                        // overwrite is false, so a stale backup file in the new transaction folder
                        // throws instead of being replaced.
                        AntivirusErrors.Copy(target, backup, false);
                    }
                    originals.Add(new Original { Name = change.Name, Existed = existed, RetiredTextureHash = change.RetiredTextureHash });
                }
            }
            // The journal is written only after every backup exists and before any target changes,
            // so Restore always has what it needs.
            Write(Path.Combine(transaction, "journal.json"), Json.Encode(originals));
            var i = 0;
            foreach (var item in originals)
            {
                // beforeChange receives the index into originals, counting only changes that were
                // not skipped.
                beforeChange?.Invoke(i++);
                var change = changes.First(c => c.Name == item.Name);
                var target = PathIn(root, item.Name);
                // A null Source means the change deletes the file.
                if (change.Source == null)
                {
                    if (File.Exists(target)) File.Delete(target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    LauncherPlatform.CopyFile(change.Source, target);
                }
            }
            // The old game rollback is checked for links and protected data before it is deleted
            // and replaced.
            if (!launcher && Directory.Exists(PathIn(root, rollbackRelative)))
                CheckGameCleanupTree(PathIn(root, rollbackRelative), false);
            RemoveOwned(root, rollbackRelative);
            // The new rollback folder then holds the files this call replaced, which is what
            // Rollback reads.
            PromoteTransaction(root, transactionRelative, rollbackRelative);
        }
        catch (Exception exc)
        {
            try
            {
                // Undo uses the journal if one was written; if the undo itself fails, the
                // transaction folder stays for RecoverScope on the next start and both errors are
                // wrapped together.
                if (File.Exists(Path.Combine(transaction, "journal.json"))) Restore(root, transaction, launcher);
                if (repair) CheckGameCleanupTree(transaction, false);
                RemoveOwned(root, transactionRelative);
            }
            catch (Exception rollback) { throw new IOException("The update failed and recovery could not finish. Close programs using this installation and reopen the launcher. Keep the .launcher folder for recovery; see launcher.log for details.", new AggregateException(exc, rollback)); }
            // After a clean undo the original error is rethrown unchanged.
            throw;
        }
    }

    /// <summary>
    /// A rollback is offered only when the last game transaction replaced an existing BUILD.json,
    /// so a previous release manifest can come back.
    /// </summary>
    public static bool CanRollback(string root)
    {
        var folder = PathIn(root, ".launcher/rollback");
        return File.Exists(Path.Combine(folder, "journal.json")) && File.Exists(Path.Combine(folder, "files", "BUILD.json"));
    }

    /// <summary>Paths and hashes listed in an installed game manifest.</summary>
    internal static Dictionary<string, string> GameFiles(string manifest)
    {
        // The manifest must be at most 8 MiB before it is read into memory.
        Require(new FileInfo(manifest).Length <= 8L << 20, "Oversized installed game manifest.");
        var build = Json.Object(File.ReadAllText(manifest));
        GameVersion.Parse(Json.String(build, "version"));
        Require(build.TryGetValue("files", out var value) && value is Dictionary<string, object>, "Game manifest has no file checksums.");
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in (Dictionary<string, object>)value)
        {
            var hash = Convert.ToString(kv.Value)!;
            Require(Allowed(kv.Key) && kv.Key != "BUILD.json" && !files.ContainsKey(kv.Key) &&
                    Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$"), "Unsafe game manifest entry.");
            files.Add(kv.Key, hash);
        }
        Require(files.ContainsKey("Bin/futureperfect_recomp.exe") && files.ContainsKey("Launch.ps1"), "Game manifest is incomplete.");
        return files;
    }

    /// <summary>
    /// Names that cleanup checks and repairs leave alone: settings, textures and the launcher's own
    /// files.
    /// </summary>
    internal static bool PreserveGameFile(string name) =>
        name.StartsWith("Settings/", StringComparison.OrdinalIgnoreCase) || TextureFile(name) ||
        new[] { LauncherName, AppPath, SelfManifest }.Contains(name, StringComparer.OrdinalIgnoreCase) ||
        LauncherPlatform.LauncherResource(name);

    /// <summary>
    /// Returns "" on any failure after logging it; GameCleanupReady needs 64 characters, so ""
    /// never matches.
    /// </summary>
    public static string GameBuildHash(string root)
    {
        try
        {
            var build = PathIn(root, "BUILD.json");
            Require(new FileInfo(build).Length <= 8L << 20, "Oversized game manifest.");
            return Hash(build);
        }
        catch (Exception ex)
        {
            LauncherLog.Write(root, "Game cleanup unavailable: " + ex.Message);
            return "";
        }
    }

    /// <summary>
    /// True only when no transaction of any scope is open, BUILD.json still has the expected hash,
    /// and every non-preserved file listed in it is present with its recorded hash.
    /// </summary>
    static bool GameCleanupReady(string root, string expected) =>
        expected.Length == 64 && !Directory.Exists(PathIn(root, ".launcher/transaction")) &&
        !Directory.Exists(PathIn(root, ".launcher/self-transaction")) && !Directory.Exists(PathIn(root, ".launcher/repair-transaction")) && GameBuildHash(root) == expected &&
        GameFiles(PathIn(root, "BUILD.json")).All(kv =>
        {
            if (PreserveGameFile(kv.Key)) return true;
            var file = PathIn(root, kv.Key);
            return File.Exists(file) && Hash(file).Equals(kv.Value, StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>Confirm that the new executable reached the game window.</summary>
    public static void FinishGameSession(string root, string observedBuild, bool windowShown, int exitCode)
    {
        // Only a session that showed its window and exited with code 0 confirms the build.
        if (!windowShown || exitCode != 0) return;
        try
        {
            // The marker is written only when there is something to prune and the installed files
            // check out; errors are logged so a session end never fails over cleanup.
            if (!GameCacheExists(root) || !GameCleanupReady(root, observedBuild)) return;
            Write(PathIn(root, ".launcher/game-confirmed.json"),
                Json.Encode(new { manifest_sha256 = observedBuild }));
            PruneGameFiles(root);
        }
        catch (Exception ex) { LauncherLog.Write(root, "Game cleanup deferred: " + ex.Message); }
    }

    /// <summary>Prunes old game files when the confirmed build is still installed.</summary>
    public static void CleanupGameAfterStartup(string root)
    {
        try
        {
            if (!GameCacheExists(root)) return;
            var marker = PathIn(root, ".launcher/game-confirmed.json");
            // A marker over 4096 bytes is ignored rather than parsed.
            if (!File.Exists(marker) || new FileInfo(marker).Length > 4096) return;
            var expected = Json.String(Json.Object(File.ReadAllText(marker)), "manifest_sha256");
            if (GameCleanupReady(root, expected)) PruneGameFiles(root);
        }
        catch (Exception ex) { LauncherLog.Write(root, "Game cleanup deferred: " + ex.Message); }
    }

    static bool GameCacheExists(string root) =>
        Directory.Exists(PathIn(root, ".launcher/rollback")) || Directory.Exists(PathIn(root, ".launcher/pending")) ||
        Directory.Exists(PathIn(root, ".launcher/game-obsolete")) || Directory.Exists(PathIn(root, ".launcher/repair-rollback"));

    /// <summary>
    /// Validates a staging or transaction tree before it is deleted. relative tracks the path below
    /// the top folder; pending selects the staging layout (payload/...) instead of the transaction
    /// layout (files/...).
    /// </summary>
    static void CheckGameCleanupTree(string folder, bool pending, string relative = "")
    {
        foreach (var entry in Directory.GetFileSystemEntries(folder))
        {
            var attr = File.GetAttributes(entry);
            RequireUnlinked(entry, "Linked game cleanup path.");
            var name = Path.GetFileName(entry);
            if ((attr & FileAttributes.Directory) != 0)
            {
                // Only the launcher's two fixed texture roots may use this exemption.
                if (pending && relative == "payload" && name == "Textures")
                {
                    long total = 0;
                    foreach (var texture in Directory.GetFileSystemEntries(entry))
                    {
                        var textureAttr = File.GetAttributes(texture);
                        RequireUnlinked(texture, "Linked staged texture.");
                        Require((textureAttr & FileAttributes.Directory) == 0 && TextureFile("Textures/" + Path.GetFileName(texture)),
                            "Unexpected file in staged textures.");
                        var length = new FileInfo(texture).Length;
                        total += length;
                        Require(length <= (texture.EndsWith(".json", StringComparison.Ordinal) ? 64L << 10 : 24L << 20) &&
                                total <= 6L << 30, "Oversized staged texture payload.");
                    }
                }
                else if (!pending && relative == "files" && name == "Textures")
                {
                    // Here folder is the files directory, so its parent holds the journal. Each
                    // texture backup must match a journal entry that existed and was retired, with
                    // the same hash.
                    var journal = ReadJournal(Path.GetDirectoryName(folder)!);
                    foreach (var backup in Directory.GetFileSystemEntries(entry))
                    {
                        RequireUnlinked(backup, "Linked retired texture backup.");
                        var key = "Textures/" + Path.GetFileName(backup);
                        var item = journal.SingleOrDefault(i => i.Name == key);
                        Require(File.Exists(backup) && TextureFile(key) && item != null && item.Existed &&
                                item.RetiredTextureHash != null && Hash(backup) == item.RetiredTextureHash,
                                "Unrecognized texture backup; files preserved.");
                    }
                }
                else
                {
                    // Protected names are refused only at the top level and directly under payload
                    // or files: ".launcher/rollback/files/Saves" throws, while "files/Bin/Saves"
                    // is checked only for links and ISO files.
                    var guarded = relative.Length == 0 || relative.Equals(pending ? "payload" : "files", StringComparison.OrdinalIgnoreCase);
                    Require(!guarded || (!new[] { "Saves", "Data", "Textures" }.Contains(name, StringComparer.OrdinalIgnoreCase) &&
                        (pending || !name.Equals("Settings", StringComparison.OrdinalIgnoreCase))),
                        "Protected data inside game cleanup folder: " + entry);
                    CheckGameCleanupTree(entry, pending, relative.Length == 0 ? name : relative + "/" + name);
                }
            }
            else Require(!Path.GetExtension(entry).Equals(".iso", StringComparison.OrdinalIgnoreCase), "ISO inside updater folder; files preserved: " + entry);
        }
    }

    /// <summary>
    /// Failures are logged and the folder is left for a later attempt.
    /// </summary>
    static void RemoveGameCache(string root, string relative)
    {
        try
        {
            var path = PathIn(root, relative);
            if (!Directory.Exists(path)) return;
            CheckGameCleanupTree(path, relative == ".launcher/pending");
            // Keep the previous release as an obsolete copy until the next
            // confirmed session removes it.
            if (relative == ".launcher/rollback")
            {
                var obsolete = PathIn(root, ".launcher/game-obsolete");
                if (Directory.Exists(obsolete))
                    return;
                // The rollback becomes game-obsolete rather than being deleted. If game-obsolete
                // already exists, the rollback is left as it is.
                Directory.Move(path, obsolete);
                relative = ".launcher/game-obsolete";
            }
            RemoveOwned(root, relative);
        }
        catch (Exception ex) { LauncherLog.Write(root, "Game cleanup deferred for " + relative + ": " + ex.Message); }
    }

    /// <summary>
    /// Unlike RemoveGameCache, errors here reach the caller.
    /// </summary>
    public static void DiscardGameStaging(string root)
    {
        var pending = PathIn(root, ".launcher/pending");
        if (Directory.Exists(pending)) CheckGameCleanupTree(pending, true);
        RemoveOwned(root, ".launcher/pending");
    }

    /// <summary>
    /// A game repair shares the game staging folder; a launcher repair uses .launcher/self-pending.
    /// </summary>
    public static void DiscardRepairStaging(string root, bool launcher)
    {
        if (!launcher) { DiscardGameStaging(root); return; }
        const string relative = ".launcher/self-pending";
        var path = PathIn(root, relative);
        if (Directory.Exists(path)) CheckGameCleanupTree(path, true);
        RemoveOwned(root, relative);
    }

    /// <summary>
    /// game-obsolete is removed before rollback is moved into it, so the previous release survives
    /// until one more confirmed session.
    /// </summary>
    static void PruneGameFiles(string root)
    {
        // Pending staging is removed only when it is not newer than the installed release.
        RemoveGameCache(root, ".launcher/game-obsolete");
        RemoveGameCache(root, ".launcher/repair-rollback");
        RemoveGameCache(root, ".launcher/rollback");
        var pending = PathIn(root, ".launcher/pending");
        if (!Directory.Exists(pending)) return;
        var metadata = PathIn(pending, "release.json");
        // Staging without release.json counts as stale.
        var stale = !File.Exists(metadata);
        if (!stale)
        {
            // Staging is stale when its version is not newer than the installed one, for example
            // 1.2 staged with 1.2 installed. A parse failure leaves stale false, so the staging is
            // kept.
            try { stale = GameVersion.Parse(Json.String(Json.Object(File.ReadAllText(metadata)), "version")).CompareTo(GameVersion.Parse(InstalledVersion(root))) <= 0; }
            catch (Exception ex) { LauncherLog.Write(root, "Game staging cleanup deferred: " + ex.Message); }
        }
        if (stale) RemoveGameCache(root, ".launcher/pending");
    }

    /// <summary>
    /// Rebuilds the previous release from the rollback journal: files that existed come back from
    /// files/, and files the update added are deleted.
    /// </summary>
    public static void Rollback(string root)
    {
        Require(CanRollback(root), "There is no previous installed release to restore.");
        var folder = PathIn(root, ".launcher/rollback");
        // When the launcher has its own manifest, launcher files are left out, so rolling back the
        // game does not downgrade the launcher. Settings are always left out.
        var independentLauncher = File.Exists(PathIn(root, SelfManifest));
        var changes = ReadJournal(folder)
            .Where(i => !i.Name.StartsWith("Settings/", StringComparison.OrdinalIgnoreCase) && (!independentLauncher || !LauncherFile(i.Name)))
            .Select(i => new Change { Name = i.Name, Source = i.Existed ? PathIn(folder, "files/" + i.Name) : null })
            .ToList();
        // Apply copies from the rollback folder before replacing it, so the next rollback folder
        // holds the release just left.
        Apply(root, changes, null);
    }

    /// <summary>
    /// Reads metadata textures.retired, a map from a 16-digit key to the dds and json hashes, at
    /// most 10000 pairs, and queues removal of matching installed textures.
    /// </summary>
    internal static void AddRetiredTextures(string root, Dictionary<string, object> metadata, List<Change> changes)
    {
        if (!metadata.TryGetValue("textures", out var value) || value == null) return;
        var info = value as Dictionary<string, object>; Require(info != null, "Invalid texture metadata.");
        if (!info!.TryGetValue("retired", out value)) return;
        var retired = value as Dictionary<string, object>;
        Require(retired != null && retired.Count <= 10000, "Invalid retired texture list.");
        foreach (var item in retired!)
        {
            Require(Regex.IsMatch(item.Key, @"\A[0-9a-f]{16}\z"), "Invalid retired texture key.");
            var pair = item.Value as Dictionary<string, object>;
            Require(pair != null && pair.Count == 2 && pair.ContainsKey("dds") && pair.ContainsKey("json"), "Invalid retired texture pair.");
            var removals = new List<Change>(); var changed = false;
            foreach (var kind in new[] { "dds", "json" })
            {
                var hash = pair![kind] as string;
                Require(hash != null && Regex.IsMatch(hash, @"\A[0-9a-f]{64}\z"), "Invalid retired texture hash.");
                var name = "Textures/" + item.Key + "." + kind;
                // The same texture cannot be both installed and retired in one update.
                Require(!changes.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)), "Texture is both installed and retired.");
                var target = PathIn(root, name);
                if (File.Exists(target))
                {
                    // If either existing file of the pair differs from its listed hash, neither is
                    // removed; files that are already absent add no change.
                    if (Hash(target) != hash) changed = true;
                    removals.Add(new Change { Name = name, Source = null, RetiredTextureHash = hash });
                }
            }
            if (!changed) changes.AddRange(removals);
        }
    }

    public static void InstallPending(string root)
    {
        var pending = PathIn(root, ".launcher/pending");
        var meta = Json.Object(File.ReadAllText(Path.Combine(pending, "release.json")));
        var targetVersion = Json.String(meta, "version");
        var repair = Json.Flag(meta, "repair");
        // A repair must target the version already installed.
        if (repair) Require(InstalledVersion(root) == targetVersion, "The installed game version changed. Verify it again before repairing.");
        var payload = PathIn(pending, "payload");
        var build = Json.Object(File.ReadAllText(PathIn(payload, "BUILD.json")));
        Require(Json.String(build, "version") == targetVersion, "Staged version mismatch.");
        var files = (Dictionary<string, object>)build["files"];
        var changes = new List<Change>();
        var installedSelf = SelfUpdate.InstalledVersion(root);
        var stagedSelf = Json.String(build, "launcher_version");
        // Positive when the installed launcher is newer than the staged one; 0 when either version
        // is missing.
        var selfProgress = installedSelf.Length > 0 && stagedSelf.Length > 0 ? GameVersion.Parse(installedSelf).CompareTo(GameVersion.Parse(stagedSelf)) : 0;
        // Launcher files are skipped for repairs, game-only releases, staging without a launcher
        // version, an older staged launcher, or the same version once SelfUpdate reports it
        // complete.
        var gameOnly = repair || Json.Flag(meta, "game_only") || (installedSelf.Length > 0 && (stagedSelf.Length == 0 || selfProgress > 0 || (selfProgress == 0 && SelfUpdate.Complete(root))));
        foreach (var kv in files)
        {
            Require(Allowed(kv.Key), "Protected staged file.");
            var source = PathIn(payload, kv.Key);
            // Every staged file is hashed again, including ones skipped below, so staging changed
            // after download stops the install.
            Require(Hash(source).Equals(Convert.ToString(kv.Value), StringComparison.OrdinalIgnoreCase), "Staged file changed: " + kv.Key);
            if (!gameOnly || !LauncherFile(kv.Key))
            {
                var target = PathIn(root, kv.Key);
                // A normal install copies every file; a repair copies only non-preserved files
                // that are missing or whose hash differs.
                if (!repair || !PreserveGameFile(kv.Key) && (!File.Exists(target) || !Hash(target).Equals(Convert.ToString(kv.Value), StringComparison.OrdinalIgnoreCase)))
                    changes.Add(new Change { Name = kv.Key, Source = source });
            }
        }
        Require(files.ContainsKey("Bin/futureperfect_recomp.exe") && files.ContainsKey("Launch.ps1"), "Staged runtime is incomplete.");
        var buildPath = PathIn(root, "BUILD.json");
        // Files of the old manifest that the new one drops are deleted only if unchanged since
        // install; a file the user changed is kept. An unreadable old manifest only skips this
        // step.
        if (!repair && File.Exists(buildPath))
        {
            Dictionary<string, string>? old = null;
            try { old = GameFiles(buildPath); }
            catch (Exception ex) { LauncherLog.Write(root, "Old game file pruning skipped: " + ex.Message); }
            if (old != null)
            {
                // Despite its name, this set holds every staged file name, not only textures.
                var textures = new HashSet<string>(files.Keys, StringComparer.OrdinalIgnoreCase);
                foreach (var item in old)
                    if (!textures.Contains(item.Key) && !PreserveGameFile(item.Key))
                    {
                        var installed = PathIn(root, item.Key);
                        if (File.Exists(installed) && Hash(installed).Equals(item.Value, StringComparison.OrdinalIgnoreCase)) changes.Add(new Change { Name = item.Key, Source = null });
                    }
            }
        }
        AddRetiredTextures(root, build, changes);
        // BUILD.json is added last, so it is replaced after every other file.
        changes.Add(new Change { Name = "BUILD.json", Source = PathIn(payload, "BUILD.json") });
        ApplyScope(root, changes, null, false, repair);
        // Staging is removed only after the apply succeeded; a failure here is logged and left for
        // later.
        RemoveGameCache(root, ".launcher/pending");
    }
}
