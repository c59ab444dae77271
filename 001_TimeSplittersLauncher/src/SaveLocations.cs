/*
 * Decides where the game's saves live. Resolve reads a preference file holding a chosen path, or
 * falls back to the default Saves folder. Choose checks a new folder under the save lock, may copy
 * saves into it, then writes or deletes that preference. SaveBackup formats one backup for
 * display.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Threading;

namespace TimeSplitters.Launcher {
public static class SaveLocations {
  public static StringComparison Comparison {
    // Path comparisons ignore case only where the separator is a backslash, as on Windows.
    get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
  }
  public static string Default(string root) { return Core.PathIn(root, LauncherPlatform.Saves(root)); }
  public static string Preference(string root) { return Core.PathIn(root, Path.GetDirectoryName(LauncherPlatform.Settings(root)[0]).Replace('\\', '/') + "/save-location.txt"); }
  public static string Validate(string path) {
    Core.Require(!string.IsNullOrWhiteSpace(path) && Encoding.UTF8.GetByteCount(path) < 4095 && !path.Any(char.IsControl) && Path.IsPathRooted(path), "Choose an absolute save folder path.");
    string full = Path.GetFullPath(path);
    // Rejects rooted paths that aren't fully qualified: "\Games" has root "\" and "C:Games" has
    // root "C:", while their full paths begin with a drive and a backslash.
    Core.Require(string.Equals(Path.GetPathRoot(path).Replace('\\', '/'), Path.GetPathRoot(full).Replace('\\', '/'), Comparison), "Choose a fully qualified folder path.");
    string normalized = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    // Refuses a drive root: "D:\" trims to "D:", which is no longer than its trimmed root.
    Core.Require(normalized.Length > Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length, "Choose a folder, not the root of a drive.");
    Core.PathIn(normalized, ".tsfp-location-check");
    return normalized;
  }
  public static string Resolve(string root) {
    string preference = Preference(root);
    if (!File.Exists(preference)) return Default(root);
    Core.Require(new FileInfo(preference).Length < 4096, "The saved location is invalid. Choose a save folder again.");
    // Invalid UTF-8 throws instead of being replaced, and the newline that Choose writes is
    // trimmed before validation.
    string selected = Validate(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(preference)).TrimEnd('\r', '\n'));
    Core.Require(Directory.Exists(selected), "The selected save folder is unavailable. Reconnect its drive or choose another folder. Existing saves were kept.");
    return selected;
  }
  public static void Choose(string root, string selected, bool copy, CancellationToken token, bool installationLockHeld = false) {
    Directory.CreateDirectory(Core.PathIn(root, ".launcher"));
    using (IDisposable saveLock = LauncherPlatform.AcquireSaveLock(root, installationLockHeld)) {
      Core.Require(!Core.GameRunning(), "Close the game before changing the save folder.");
      SaveBackups.Recover(root);
      string destination = Validate(selected);
      string source = null;
      // Errors finding the current folder are tolerated only when not copying, and only for IO or
      // data errors. In that case source stays null and the checks that need it are skipped.
      try { source = Resolve(root); }
      catch (Exception error) { if (copy || !(error is IOException || error is InvalidDataException)) throw; }
      if (source != null && string.Equals(source, destination, Comparison)) return;
      Core.Require(!string.Equals(destination, Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), Comparison), "Choose a dedicated save folder, such as the game's Saves folder.");
      // The trailing separators stop a sibling such as "Saves2" from counting as inside "Saves".
      Core.Require(source == null || !(destination + Path.DirectorySeparatorChar).StartsWith(source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, Comparison), "Choose a folder outside the current save folder.");
      Directory.CreateDirectory(destination);
      // Switching without copying also accepts a folder that already has a UserData folder.
      if (copy) Core.Require(!Directory.EnumerateFileSystemEntries(destination).Any(), "Copy saves into an empty folder. Existing destination files were kept.");
      else Core.Require(!Directory.EnumerateFileSystemEntries(destination).Any() || Directory.Exists(Core.PathIn(destination, "UserData")), "Choose an empty folder or an existing TimeSplitters save folder.");
      string writeProbe = Core.PathIn(destination, ".tsfp-write-check-" + Guid.NewGuid().ToString("N"));
      // A uniquely named one-byte file, deleted on close, proves the folder is writable before
      // anything is copied or recorded.
      using (var probe = new FileStream(writeProbe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { probe.WriteByte(0); probe.Flush(true); }
      if (copy && Directory.Exists(source)) SaveBackups.CopyLocation(source, destination, token);
      // Checked before the preference changes, so cancelling keeps the old location in use.
      token.ThrowIfCancellationRequested();
      // The default folder is recorded by having no preference file.
      if (string.Equals(destination, Default(root), Comparison)) { if (File.Exists(Preference(root))) File.Delete(Preference(root)); }
      else Core.Write(Preference(root), destination + "\n");
    }
  }
}
public sealed class SaveBackup {
  public string Id, Created, Game, Reason;
  public long LogicalBytes, StoredBytes;
  public int Files;
  /// <summary>
  /// Created is parsed as a round-trip timestamp and shown in local time.
  /// </summary>
  public override string ToString() { return DateTime.Parse(Created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " · " + Game + " · " + Reason; }
}
}
