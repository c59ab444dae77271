/*
 * Covers backing up, restoring and recovering the saves of a temporary installation, and choosing
 * where the saves live. SaveRoot builds a unique temp Base folder that holds the installation in
 * Base/Game and leaves room for other save folders beside it. AsPage imitates the Saves page,
 * where the test thread holds the installation mutex while a worker thread does the save work.
 * Snapshot turns a folder into sorted path-and-content strings, so two snapshots compare equal
 * only when they hold the same files with the same bytes. Each test writes saves, calls
 * SaveBackups or SaveLocations, and then compares snapshots or checks the exception message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using TimeSplitters.Launcher;
using Xunit;

namespace TimeSplitters.Tests {
    /// <summary>A temp folder holding the installation (Game) and room beside it for other save folders.</summary>
    internal sealed class SaveRoot : IDisposable {
        /// <summary>
        /// A new GUID per instance gives each test its own folder, so tests running side by side
        /// never share files; Dispose removes the whole tree, including any folders placed beside
        /// Game.
        /// </summary>
        public readonly string Base = Path.Combine(Path.GetTempPath(), "tsfp-saves-" + Guid.NewGuid().ToString("N"));
        public string Root => Path.Combine(Base, "Game");
        public string Saves => Path.Combine(Root, "Saves");
        public SaveRoot() { Directory.CreateDirectory(Root); }
        /// <summary>
        /// Paths are relative to Base, not Root, so "Game/..." lands inside the installation and
        /// other prefixes such as "Full/..." land beside it. Parent folders are created as needed,
        /// and an existing file is overwritten.
        /// </summary>
        public string Put(string relative, byte[] bytes) {
            string path = Path.Combine(Base, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }
        public void Dispose() { if (Directory.Exists(Base)) Directory.Delete(Base, true); }

        /// <summary>
        /// Runs a job as the Saves page does: on a worker thread with installationLockHeld, while
        /// the window's thread holds the installation mutex.
        /// </summary>
        public T AsPage<T>(Func<T> job) {
            // Created with initiallyOwned true, so the test thread owns the mutex named for this
            // installation before the job starts, just as the window would.
            var window = new Mutex(true, Core.MutexName(Root));
            T result = default(T); Exception error = null;
            // A thread of its own, because a waited task may run inline on the window's thread.
            var worker = new Thread(() => { try { result = job(); } catch (Exception e) { error = e; } });
            // Join comes before the release, so the whole job runs while the mutex is held.
            // ReleaseMutex must run on the owning thread, which is why the job gets its own thread
            // and the release stays here. The finally block releases the mutex even if Start
            // fails.
            try { worker.Start(); worker.Join(); }
            finally { window.ReleaseMutex(); window.Dispose(); }
            // Rethrows the worker's exception with its type and stack intact, so Assert.Throws
            // sees InvalidOperationException or IOException, not a wrapper.
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }
        /// <summary>
        /// Wraps the action in a Func that returns 0, so both overloads share one threading path.
        /// </summary>
        public void AsPage(Action job) { AsPage(() => { job(); return 0; }); }

        /// <summary>Every file under a folder with its bytes, for comparing save folders.</summary>
        public static string[] Snapshot(string folder) {
            // An ordinal sort makes the result independent of enumeration order. Each entry is the
            // path relative to the folder, a colon, then the Base64 of the bytes. Empty subfolders
            // leave no entry.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => f.Substring(folder.Length) + ":" + Convert.ToBase64String(File.ReadAllBytes(f))).ToArray();
        }
    }

    public class SavesTests {
        /// <summary>
        /// slot.sav is the text, then 70000 zero bytes, then the text again; for "first" that is 5
        /// + 70000 + 5 = 70010 bytes. Calling this again overwrites both files, which is how the
        /// tests make the saves differ from a backup.
        /// </summary>
        static void PutSaves(SaveRoot t, string text) {
            // A block of zeros in the middle is left out of the archive and must come back as zeros.
            var data = Encoding.ASCII.GetBytes(text).Concat(new byte[70000]).Concat(Encoding.ASCII.GetBytes(text)).ToArray();
            t.Put("Game/Saves/UserData/45410066/slot.sav", data);
            t.Put("Game/Saves/profile.bin", Encoding.ASCII.GetBytes("profile " + text));
        }

        [Fact]
        public void BackupThenRestoreBringsTheSavesBack() {
            using (var t = new SaveRoot()) {
                PutSaves(t, "first");
                var before = SaveRoot.Snapshot(t.Saves);
                // Runs on the worker with installationLockHeld true; the two files counted are
                // slot.sav and profile.bin.
                var made = t.AsPage(() => SaveBackups.Create(t.Root, "Manual", null, CancellationToken.None, true));
                Assert.Equal(2, made.Files);
                PutSaves(t, "second");
                // A file that did not exist at backup time; the whole-folder snapshot check below
                // proves the restore removes it rather than merging.
                t.Put("Game/Saves/extra.sav", new byte[] { 1 });
                var listed = SaveBackups.List(t.Root);
                // Only the manual backup exists at this point, so List must return exactly that
                // one record.
                Assert.Equal(made.Id, Assert.Single(listed).Id);
                t.AsPage(() => SaveBackups.Restore(t.Root, made.Id, null, CancellationToken.None, null, true));
                Assert.Equal(before, SaveRoot.Snapshot(t.Saves));
                // The saves that were replaced were backed up first.
                Assert.Equal(new[] { "Before restore", "Manual" }, SaveBackups.List(t.Root).Select(b => b.Reason).OrderBy(r => r).ToArray());
                // A completed restore leaves no temporary folder behind.
                Assert.False(Directory.Exists(Path.Combine(t.Root, ".launcher/save-restore")));
            }
        }

        [Fact]
        public void NoSavesGiveNoBackup() {
            using (var t = new SaveRoot())
                Assert.Null(t.AsPage(() => SaveBackups.Create(t.Root, "Manual", null, CancellationToken.None, true)));
        }

        [Fact]
        public void SaveWorkRefusesWhileTheInstallationOrTheSavesAreBusy() {
            using (var t = new SaveRoot()) {
                PutSaves(t, "first");
                // Without installationLockHeld a worker thread cannot take the mutex the window holds.
                var busy = Assert.Throws<InvalidOperationException>(() => t.AsPage(() => SaveBackups.Create(t.Root, "Manual", null, CancellationToken.None)));
                Assert.Contains("busy with this installation", busy.Message);
                // The test thread holds the save lock, so even a call that declares the
                // installation lock held is refused, this time with IOException.
                using (LauncherPlatform.AcquireSaveLock(t.Root, true)) {
                    var running = Assert.Throws<IOException>(() => t.AsPage(() => SaveBackups.Create(t.Root, "Manual", null, CancellationToken.None, true)));
                    Assert.Contains("Another save task is running", running.Message);
                }
            }
        }

        [Theory]
        [InlineData("data/000000", "Save backup checksum failed")]
        [InlineData("backup.json", "metadata checksum failed")]
        public void RestoreRefusesAnAlteredBackup(string entry, string message) {
            using (var t = new SaveRoot()) {
                PutSaves(t, "first");
                // Called straight from the test thread, where no mutex is held, with
                // installationLockHeld set.
                var made = SaveBackups.Create(t.Root, "Manual", null, CancellationToken.None, true);
                PutSaves(t, "second");
                var current = SaveRoot.Snapshot(t.Saves);
                // The backup archive is the record's Id with the .tsfpsave extension inside
                // SaveBackups.Folder; it is opened for update so one entry can be rewritten.
                using (var zip = ZipFile.Open(Path.Combine(t.Root, SaveBackups.Folder, made.Id + ".tsfpsave"), ZipArchiveMode.Update)) {
                    var old = zip.GetEntry(entry);
                    byte[] bytes;
                    using (var s = old.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); bytes = m.ToArray(); }
                    // Flips the lowest bit of the second-to-last byte. The data entry and
                    // backup.json each carry a checksum, so each case expects its own message.
                    bytes[bytes.Length - 2] ^= 1;
                    old.Delete();
                    using (var s = zip.CreateEntry(entry).Open()) s.Write(bytes, 0, bytes.Length);
                }
                var error = Assert.Throws<InvalidDataException>(() => SaveBackups.Restore(t.Root, made.Id, null, CancellationToken.None, null, true));
                Assert.Contains(message, error.Message);
                // The current saves are unchanged, so the checksums are checked before the restore
                // touches anything.
                Assert.Equal(current, SaveRoot.Snapshot(t.Saves));
            }
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void RestoreStoppedMidSwapKeepsOneWholeSaveFolder(int failAt, bool restored) {
            using (var t = new SaveRoot()) {
                PutSaves(t, "first");
                var old = SaveRoot.Snapshot(t.Saves);
                var made = SaveBackups.Create(t.Root, "Manual", null, CancellationToken.None, true);
                PutSaves(t, "second");
                var current = SaveRoot.Snapshot(t.Saves);
                // The step callback throws IOException at the chosen step index. Steps 0 and 1
                // must leave the current saves; step 2 falls after the swap.
                Action run = () => SaveBackups.Restore(t.Root, made.Id, null, CancellationToken.None, step => { if (step == failAt) throw new IOException("stopped"); }, true);
                // Once the swap is committed, a later failure only defers cleanup.
                if (restored) run(); else Assert.Equal("stopped", Assert.Throws<IOException>(run).Message);
                Assert.Equal(restored ? old : current, SaveRoot.Snapshot(t.Saves));
                // Only the committed restore leaves its temporary folder for Recover to clear.
                Assert.Equal(restored, SaveBackups.Recover(t.Root));
                Assert.Equal(restored ? old : current, SaveRoot.Snapshot(t.Saves));
            }
        }

        [Fact]
        public void RecoverPutsDisplacedSavesBack() {
            using (var t = new SaveRoot()) {
                // A restore that ended after moving the saves aside and before moving the new copy in.
                t.Put("Game/.launcher/save-restore/previous/profile.bin", new byte[] { 7 });
                t.Put("Game/.launcher/save-restore/owner", Encoding.ASCII.GetBytes("tsfp-save-restore-v1"));
                // The journal has HadSaves set, so Recover puts a Saves folder back instead of
                // leaving none.
                t.Put("Game/.launcher/save-restore/journal.json", Encoding.UTF8.GetBytes(Json.Encode(new SaveBackups.RestoreJournal { Owner = "tsfp-save-restore", HadSaves = true })));
                Assert.True(SaveBackups.Recover(t.Root));
                Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(t.Saves, "profile.bin")));
                Assert.False(Directory.Exists(Path.Combine(t.Root, ".launcher/save-restore")));
                // Unknown files in the recovery folder are kept and stop the recovery.
                t.Put("Game/.launcher/save-restore/stray.txt", new byte[] { 1 });
                Assert.Contains("Unknown files", Assert.Throws<InvalidDataException>(() => SaveBackups.Recover(t.Root)).Message);
            }
        }

        [Fact]
        public void ListSkipsADamagedRecordWithANotice() {
            using (var t = new SaveRoot()) {
                PutSaves(t, "first");
                var made = SaveBackups.Create(t.Root, "Manual", null, CancellationToken.None, true);
                // A three-byte file with a fresh GUID name and the backup extension sits beside
                // the real backup as a damaged record.
                t.Put("Game/Backups/Saves/" + Guid.NewGuid().ToString("N") + ".tsfpsave", new byte[] { 1, 2, 3 });
                string notice = null;
                // List returns only the valid backup and reports the skipped record through the
                // notice callback.
                Assert.Equal(made.Id, Assert.Single(SaveBackups.List(t.Root, n => notice = n)).Id);
                Assert.Contains("need attention", notice);
            }
        }

        [Fact]
        public void ChosenSaveFolderIsUsedForBackupsAndRestores() {
            using (var t = new SaveRoot()) {
                PutSaves(t, "first");
                var old = SaveRoot.Snapshot(t.Saves);
                string chosen = Path.Combine(t.Base, "Elsewhere");
                // With the copy flag true, the saves are copied into the chosen folder; the next
                // checks show both the chosen folder and the original hold the old snapshot.
                t.AsPage(() => SaveLocations.Choose(t.Root, chosen, true, CancellationToken.None, true));
                Assert.Equal(chosen, SaveLocations.Resolve(t.Root));
                Assert.Equal(old, SaveRoot.Snapshot(chosen));
                Assert.Equal(old, SaveRoot.Snapshot(t.Saves));
                var made = t.AsPage(() => SaveBackups.Create(t.Root, "Manual", null, CancellationToken.None, true));
                // The saves are changed in the chosen folder, so the restore must write there, not
                // to the default Saves folder.
                File.WriteAllText(Path.Combine(chosen, "profile.bin"), "changed");
                t.AsPage(() => SaveBackups.Restore(t.Root, made.Id, null, CancellationToken.None, null, true));
                Assert.Equal(old, SaveRoot.Snapshot(chosen));
                // Choosing the game folder again drops the preference.
                t.AsPage(() => SaveLocations.Choose(t.Root, SaveLocations.Default(t.Root), false, CancellationToken.None, true));
                Assert.Equal(SaveLocations.Default(t.Root), SaveLocations.Resolve(t.Root));
                // Returning to the default also deletes the preference file.
                Assert.False(File.Exists(SaveLocations.Preference(t.Root)));
            }
        }

        [Theory]
        [InlineData("relative/path", false, "absolute save folder")]
        [InlineData("Full", true, "empty folder")]
        [InlineData("Full", false, "existing TimeSplitters save folder")]
        [InlineData("Game/Saves/Inner", false, "outside the current save folder")]
        [InlineData("Game", false, "dedicated save folder")]
        public void ChooseRefusesUnsuitableFolders(string folder, bool copy, string message) {
            using (var t = new SaveRoot()) {
                PutSaves(t, "first");
                t.Put("Full/notes.txt", new byte[] { 1 });
                // Only the "relative/path" case stays relative; every other folder is rooted under
                // Base. "Full" holds notes.txt, "Game/Saves/Inner" lies inside the current save
                // folder, and "Game" is the installation itself.
                string selected = folder.StartsWith("relative") ? folder : Path.Combine(t.Base, folder);
                var error = Assert.Throws<InvalidDataException>(() => SaveLocations.Choose(t.Root, selected, copy, CancellationToken.None, true));
                Assert.Contains(message, error.Message);
                // A refused choice never writes the preference file.
                Assert.False(File.Exists(SaveLocations.Preference(t.Root)));
            }
        }

        [Fact]
        public void ResolveRefusesAChosenFolderThatIsGone() {
            using (var t = new SaveRoot()) {
                string chosen = Path.Combine(t.Base, "Elsewhere");
                // Choose without copying leaves an empty chosen folder, which the non-recursive
                // delete below removes.
                SaveLocations.Choose(t.Root, chosen, false, CancellationToken.None, true);
                Directory.Delete(chosen);
                Assert.Contains("unavailable", Assert.Throws<InvalidDataException>(() => SaveLocations.Resolve(t.Root)).Message);
                // Create resolves the save folder first, so it fails with the same "unavailable"
                // message.
                Assert.Contains("unavailable", Assert.Throws<InvalidDataException>(() => SaveBackups.Create(t.Root, "Manual", null, CancellationToken.None, true)).Message);
            }
        }
    }
}
