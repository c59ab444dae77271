/*
 * Checks user-chosen WAV and MP3 files, copies them into a game's music folder under cleaned-up
 * unique names, lists the usable tracks there, and removes one through a callback the caller
 * supplies. Import and Remove both hold the save lock from LauncherPlatform for all of their
 * folder work. Both use List, so only names that pass GameName and are not reparse points count as
 * tracks. Import checks every source before it takes the lock. It then copies each source through
 * a staging file that is moved into place only after its length is confirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TimeSplitters.Launcher {
public static class MusicLibrary {
    public static readonly string[] Extensions = new[] { ".wav", ".mp3" };
    public const int MaxTracks = 64;
    /// <summary>
    /// The limit counts the UTF-8 bytes of the whole file name, extension included; GameName and
    /// SafeName both keep within it.
    /// </summary>
    public const int MaxNameBytes = 63;
    public const long MaxBytes = 512L * 1024 * 1024;
    public const string PickerPatterns = "*.wav;*.mp3";
    /// <summary>
    /// Matches Windows reserved device names, which SafeName prefixes with an underscore, so
    /// "con.mp3" becomes "_con.mp3".
    /// </summary>
    static readonly Regex Reserved = new Regex(@"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])\z", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches only the staging names Import builds from a GUID in "N" format (32 lowercase hex
    /// digits), so RemoveStaging never deletes a track.
    /// </summary>
    static readonly Regex Staging = new Regex(@"\A\.music-import-[0-9a-f]{32}\.tmp\z");
    public static string Folder(string root) { return Core.PathIn(root, LauncherPlatform.Music(root)); }
    public static bool Supported(string path) {
        string ext = Path.GetExtension(path ?? "");
        return Extensions.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
    }
    public static bool GameName(string name) {
        if (string.IsNullOrEmpty(name) || name[0] == '.' || !Supported(name)) return false;
        int bytes = System.Text.Encoding.UTF8.GetByteCount(name);
        // Five bytes is the shortest possible name, such as "a.wav", because a leading dot is
        // already rejected.
        if (bytes < 5 || bytes > MaxNameBytes) return false;
        // Rejects control characters and path separators, so a name has no directory part.
        return name.All(c => c >= 32 && c != 127 && c != '/' && c != '\\' && c != ':');
    }
    public static MusicTrack[] List(string root) {
        string folder = Folder(root);
        if (!Directory.Exists(folder)) return new MusicTrack[0];
        // Unusable names and linked entries are left out, so Import's track count and Remove's
        // lookup ignore them.
        return Directory.GetFiles(folder).Select(f => new FileInfo(f))
            .Where(f => GameName(f.Name) && (f.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => new MusicTrack { Name = f.Name, Bytes = f.Length }).ToArray();
    }
    public static string SafeName(string source) {
        string ext = Path.GetExtension(source).ToLowerInvariant();
        string stem = Path.GetFileNameWithoutExtension(source);
        var cleaned = new StringBuilder();
        // Only ASCII letters, digits and a few punctuation marks survive. Each kept character is
        // one byte, so Length below equals the UTF-8 byte count.
        foreach (char c in stem) cleaned.Append(c < 128 && (char.IsLetterOrDigit(c) || " -_()&',!+".IndexOf(c) >= 0) ? c : '_');
        string name = Regex.Replace(cleaned.ToString(), "_{2,}", "_").Trim(' ', '.', '_');
        if (name.Length == 0) name = "Track";
        if (Reserved.IsMatch(name)) name = "_" + name;
        // Six bytes are held back for a suffix from Unique: for ".mp3" the stem is cut to 53
        // characters, giving 57 in all, and " (999)" brings it to 63.
        int budget = MaxNameBytes - ext.Length - 6;
        if (name.Length > budget) name = name.Substring(0, budget).TrimEnd(' ', '.');
        return name + ext;
    }
    static string Unique(string folder, string name, HashSet<string> taken) {
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        // The first try is the name itself, then "stem (2)" up to "stem (999)". The taken set also
        // holds names chosen earlier in the same batch.
        for (int i = 1; i < 1000; i++) {
            string candidate = i == 1 ? name : stem + " (" + i + ")" + ext;
            if (!taken.Contains(candidate) && !File.Exists(Path.Combine(folder, candidate)) && !Directory.Exists(Path.Combine(folder, candidate))) return candidate;
        }
        throw new InvalidDataException("No free name for " + name + "; rename or remove some tracks first.");
    }
    public static void CheckFile(string path) {
        Core.Require(Supported(path), Path.GetFileName(path) + " is not a WAV or MP3 file.");
        Core.Require(File.Exists(path), Path.GetFileName(path) + " was not found.");
        Core.RequireUnlinked(path, "Linked music files are not supported.");
        long length = new FileInfo(path).Length;
        Core.Require(length > 0, Path.GetFileName(path) + " is empty.");
        Core.Require(length <= MaxBytes, Path.GetFileName(path) + " is larger than " + (MaxBytes >> 20) + " MiB.");
        var head = new byte[12];
        int n;
        // A file shorter than the header leaves n below 12, which the WAV check rejects, or below
        // 3, which the MP3 check rejects.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) n = stream.Read(head, 0, head.Length);
        if (Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)) {
            // A WAV file starts with "RIFF", then a four-byte size, then "WAVE".
            Core.Require(n == 12 && Encoding.ASCII.GetString(head, 0, 4) == "RIFF" && Encoding.ASCII.GetString(head, 8, 4) == "WAVE", Path.GetFileName(path) + " is not a WAV file.");
        } else {
            // Accepts either an ID3 tag or an MPEG frame sync, which is 0xFF followed by a byte
            // whose top three bits are set.
            Core.Require(n >= 3 && (Encoding.ASCII.GetString(head, 0, 3) == "ID3" || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0)), Path.GetFileName(path) + " is not an MP3 file.");
        }
    }
    static void RemoveStaging(string folder) {
        foreach (string path in Directory.GetFiles(folder))
            if (Staging.IsMatch(Path.GetFileName(path))) {
                // A leftover that can't be deleted is skipped so that it does not stop the import.
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
    }
    public static MusicTrack[] Import(string root, string[] sources, IProgress<string> progress, CancellationToken token, bool installationLockHeld = false) {
        Core.Require(sources != null && sources.Length > 0, "Choose at least one WAV or MP3 file.");
        // Every source is checked before anything is copied, so one bad file stops the batch with
        // nothing written.
        foreach (string source in sources) CheckFile(source);
        Directory.CreateDirectory(Core.PathIn(root, ".launcher"));
        using (LauncherPlatform.AcquireSaveLock(root, installationLockHeld)) {
            string folder = Folder(root);
            Directory.CreateDirectory(folder);
            Core.RequireUnlinked(folder, "A linked music folder is not supported.");
            // Clears staging files left behind by an import that ended before its cleanup ran.
            RemoveStaging(folder);
            var current = List(root);
            Core.Require(current.Length + sources.Length <= MaxTracks, "The game lists up to " + MaxTracks + " tracks; " + current.Length + " are already imported.");
            long total = sources.Sum(s => new FileInfo(s).Length);
            // Keeps 64 MiB spare: two 100 MiB files need more than 264 MiB free.
            Core.Require(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace > total + (64L << 20), "There is not enough free space to copy this music.");
            // The trailing separator stops a sibling folder such as "Music2" from matching "Music"
            // in the prefix test below.
            string folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Directories count as taken too, because a track can't be moved onto one.
            var taken = new HashSet<string>(Directory.GetFileSystemEntries(folder).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            foreach (string source in sources) Core.Require(!Path.GetFullPath(source).StartsWith(folderFull, SaveLocations.Comparison), Path.GetFileName(source) + " is already in the music folder.");
            var imported = new List<MusicTrack>();
            var buffer = new byte[1 << 20];
            foreach (string source in sources) {
                token.ThrowIfCancellationRequested();
                string name = Unique(folder, SafeName(source), taken);
                string staging = Path.Combine(folder, ".music-import-" + Guid.NewGuid().ToString("N") + ".tmp");
                if (progress != null) progress.Report("Importing " + Path.GetFileName(source) + "...");
                try {
                    using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write)) {
                        long copied = 0, expected = input.Length;
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                            // Size and length are checked again while copying because the source
                            // can change after CheckFile has run.
                            token.ThrowIfCancellationRequested();
                            copied += n;
                            Core.Require(copied <= MaxBytes, Path.GetFileName(source) + " grew past " + (MaxBytes >> 20) + " MiB while it was copied.");
                            output.Write(buffer, 0, n);
                        }
                        Core.Require(copied == expected, Path.GetFileName(source) + " changed while it was copied.");
                        // Flushes to disk before the move, so the final name appears only for a
                        // complete copy.
                        output.Flush(true);
                    }
                    File.Move(staging, Path.Combine(folder, name));
                } finally {
                    // After a successful move the staging file is gone; after any failure or
                    // cancellation the partial copy is deleted here.
                    if (File.Exists(staging)) File.Delete(staging);
                }
                // Recording the name stops a later source with the same cleaned-up name from
                // reusing it.
                taken.Add(name);
                imported.Add(new MusicTrack { Name = name, Bytes = new FileInfo(Path.Combine(folder, name)).Length });
            }
            return imported.ToArray();
        }
    }
    public static void Remove(string root, string name, Action<string> recycle, bool installationLockHeld = false) {
        Core.Require(recycle != null, "Removing music is not available here.");
        // The name must have no directory part, so the path built below stays inside the music
        // folder.
        Core.Require(GameName(name) && Path.GetFileName(name) == name, "That is not an imported track.");
        Directory.CreateDirectory(Core.PathIn(root, ".launcher"));
        using (LauncherPlatform.AcquireSaveLock(root, installationLockHeld)) {
            Core.Require(!Core.GameRunning(), "Close the game before removing music.");
            MusicTrack[] current = List(root);
            // Uses an exact, case-sensitive match against List, so an unusable or linked entry
            // can't be removed.
            Core.Require(current.Any(t => t.Name == name), name + " is no longer in the music folder.");
            string path = Path.Combine(Folder(root), name);
            Core.RequireUnlinked(path, "Linked music files are not supported.");
            recycle(path);
            // Confirms the file has left the folder, because the outcome of the recycle callback
            // is not checked anywhere else.
            Core.Require(!File.Exists(path), name + " could not be removed.");
        }
    }
}
}
