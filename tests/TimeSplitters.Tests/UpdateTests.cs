/*
 * Tests the game update path end to end against release folders published into scratch
 * directories: checking a channel, downloading with resume and digest checks, unpacking, and the
 * helper's --apply and --rollback runs. Most tests first publish releases with ReleaseFolder, then
 * stage one through Stage the way the window would, and then run Program.RunHelper against the
 * install root. Later checks read the outcome back from the installed version, the game files,
 * .launcher/last-result.txt and the save backups. Two tests skip staging: one builds an
 * interrupted transaction journal by hand for Core.Recover, and one corrupts staged files before
 * UpdateRestart.ApplyGame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TimeSplitters.Launcher;
using Xunit;

namespace TimeSplitters.Tests {
    /// <summary>Game release checks, downloads, the --apply and --rollback helper, and recovery.</summary>
    public class UpdateTests {
        /// <summary>
        /// Passed as the helper's third argument in every apply and rollback run in these tests.
        /// </summary>
        const int GoneParent = int.MaxValue;

        /// <summary>As the window does: download, unpack into .launcher/pending and mark it with release.json.</summary>
        static async Task Stage(string root, ReleaseClient client, Release release, bool specific = false) {
            var pending = Core.PathIn(root, ".launcher/pending"); Directory.CreateDirectory(pending);
            var archive = Path.Combine(pending, "release.zip");
            // The last argument is the prefix under which partial download state is kept; the
            // first test reads that state back through DownloadTransfer.SavedBytes with the same
            // prefix.
            await client.Download(release, archive, null, CancellationToken.None, Core.PathIn(root, ".launcher/downloads/game"));
            Core.Unpack(archive, Path.Combine(pending, "payload"), release.Tag);
            // game_only records the specific flag; with true, the apply keeps the installed
            // Bin/TimeSplitters.App.exe, as AChosenVersionKeepsTheInstalledLauncher checks.
            Core.Write(Path.Combine(pending, "release.json"), Json.Encode(new { version = release.Tag, game_only = specific }));
            // The archive is removed once unpacked, so pending holds only the payload folder and
            // release.json when the helper runs.
            File.Delete(archive);
        }

        [Fact]
        public async Task TheDefaultClientReadsTheLocalSourceAndADownloadResumes() {
            using (var source = new ScratchRoot()) using (var root = new ScratchRoot()) {
                ReleaseFolder.Publish(source.Root, ReleaseFolder.Game(source.Root, "v1.0.0", ReleaseFolder.GameFiles("1")),
                    ReleaseFolder.Game(source.Root, "v1.1.0", ReleaseFolder.GameFiles("2")), ReleaseFolder.Game(source.Root, "v1.2.0-beta.1", ReleaseFolder.GameFiles("3")));
                Release release;
                // A ReleaseClient built with no arguments reads its source from this variable. The
                // finally block clears it so that no other test sees this folder.
                Environment.SetEnvironmentVariable(LocalReleaseSource.Variable, source.Root);
                try { using (var client = new ReleaseClient()) release = await client.Check("stable", CancellationToken.None); }
                finally { Environment.SetEnvironmentVariable(LocalReleaseSource.Variable, null); }
                // The stable channel yields v1.1.0, not the higher v1.2.0-beta.1 that is also
                // published.
                Assert.Equal("v1.1.0", release.Tag);

                // The first transfer breaks off halfway; the second asks for the rest only.
                string prefix = root["game"], destination = root["release.zip"];
                // With cut on, the zip body stops at half its length, so the first Download must
                // throw IOException.
                var broken = new HttpClientHandlerStub(new LocalReleaseSource(source.Root), cut: true);
                using (var client = new ReleaseClient(broken))
                    await Assert.ThrowsAsync<IOException>(() => client.Download(release, destination, null, CancellationToken.None, prefix));
                long saved = DownloadTransfer.SavedBytes(prefix, release);
                // A count strictly between 1 and Size - 1 shows that part of the file, but not all
                // of it, was kept after the break.
                Assert.InRange(saved, 1, release.Size - 1);
                var resumed = new HttpClientHandlerStub(new LocalReleaseSource(source.Root), cut: false);
                using (var client = new ReleaseClient(resumed)) await client.Download(release, destination, null, CancellationToken.None, prefix);
                // The resumed request asks only for bytes from the saved count onward, so the
                // Range start must equal what the first attempt kept.
                Assert.Equal(saved, resumed.RangeStart);
                // The release digest has the form "sha256:" followed by the hash of the finished
                // file.
                Assert.Equal(release.Digest, "sha256:" + Core.Hash(destination));
            }
        }

        [Fact]
        public async Task TheApplyHelperInstallsAStagedReleaseAfterBackingUpSaves() {
            using (var source = new ScratchRoot()) using (var root = new ScratchRoot()) {
                ReleaseFolder.Publish(source.Root, ReleaseFolder.Game(source.Root, "v1.0.0", ReleaseFolder.GameFiles("1")));
                // A save must exist so the apply has something to back up before it installs.
                Directory.CreateDirectory(root["Saves"]); File.WriteAllText(root["Saves/slot1.bin"], "progress");
                using (var client = new ReleaseClient(new LocalReleaseSource(source.Root))) await Stage(root.Root, client, await client.Check("stable", CancellationToken.None));
                Assert.Equal(0, Program.RunHelper("--apply", root.Root, GoneParent, false));
                Assert.Equal("v1.0.0", Core.InstalledVersion(root.Root));
                Assert.Equal("game 1", File.ReadAllText(root["Bin/futureperfect_recomp.exe"]));
                Assert.Equal("Release files installed and verified successfully.", File.ReadAllText(root[".launcher/last-result.txt"]));
                // Exactly one backup is made, and it is tagged with the update as its reason.
                Assert.Equal("Before game update", SaveBackups.List(root.Root).Single().Reason);
                // A successful apply removes the staged folder, so the same release is not applied
                // again.
                Assert.False(Directory.Exists(root[".launcher/pending"]));
            }
        }

        [Fact]
        public async Task AChosenVersionKeepsTheInstalledLauncher() {
            using (var source = new ScratchRoot()) using (var root = new ScratchRoot()) {
                // The game release ships its own launcher exe, so the test can tell which copy
                // survives.
                var files = ReleaseFolder.GameFiles("2"); files.Add("Bin/TimeSplitters.App.exe", "app from the game release");
                ReleaseFolder.Publish(source.Root, ReleaseFolder.Game(source.Root, "v1.1.0", files));
                ReleaseFolder.Install(root.Root, "v1.0.0", ReleaseFolder.GameFiles("1"));
                File.WriteAllText(root["Bin/TimeSplitters.App.exe"], "installed app");
                using (var client = new ReleaseClient(new LocalReleaseSource(source.Root))) await Stage(root.Root, client, await client.Check("stable", CancellationToken.None), specific: true);
                Assert.Equal(0, Program.RunHelper("--apply", root.Root, GoneParent, false));
                Assert.Equal("v1.1.0", Core.InstalledVersion(root.Root));
                Assert.Equal("installed app", File.ReadAllText(root["Bin/TimeSplitters.App.exe"]));
            }
        }

        [Fact]
        public async Task RollbackRestoresTheFilesTheUpdateReplaced() {
            using (var source = new ScratchRoot()) using (var root = new ScratchRoot()) {
                // Bin/extra.dll exists only in the newer release, so rollback has to delete it
                // instead of restoring it.
                var newer = ReleaseFolder.GameFiles("2"); newer.Add("Bin/extra.dll", "added");
                ReleaseFolder.Publish(source.Root, ReleaseFolder.Game(source.Root, "v1.1.0", newer));
                ReleaseFolder.Install(root.Root, "v1.0.0", ReleaseFolder.GameFiles("1"));
                using (var client = new ReleaseClient(new LocalReleaseSource(source.Root))) await Stage(root.Root, client, await client.Check("stable", CancellationToken.None));
                Assert.Equal(0, Program.RunHelper("--apply", root.Root, GoneParent, false));
                Assert.Equal("v1.1.0", Core.InstalledVersion(root.Root));
                // The apply keeps the replaced files, so a rollback is possible.
                Assert.True(Core.CanRollback(root.Root));

                Assert.Equal(0, Program.RunHelper("--rollback", root.Root, GoneParent, false));
                Assert.Equal("v1.0.0", Core.InstalledVersion(root.Root));
                // "launch 1" is the Launch.ps1 content from the v1.0.0 files installed above.
                Assert.Equal("launch 1", File.ReadAllText(root["Launch.ps1"]));
                Assert.False(File.Exists(root["Bin/extra.dll"]));
                Assert.Equal("Previous release restored.", File.ReadAllText(root[".launcher/last-result.txt"]));
            }
        }

        [Fact]
        public void RecoverReplaysAnInterruptedJournal() {
            using (var root = new ScratchRoot()) {
                ReleaseFolder.Install(root.Root, "v1.0.0", ReleaseFolder.GameFiles("1"));
                // A crash after Launch.ps1 was replaced and Bin/extra.dll added, before the commit.
                Directory.CreateDirectory(root[".launcher/transaction/files"]);
                // The saved copy holds the pre-update content, "launch 1", so recovery has
                // something to restore.
                File.Copy(root["Launch.ps1"], root[".launcher/transaction/files/Launch.ps1"]);
                // Existed=true entries are restored from transaction/files; Existed=false entries
                // were added by the update and must be deleted.
                File.WriteAllText(root[".launcher/transaction/journal.json"], Json.Encode(new[] { new Original { Name = "Launch.ps1", Existed = true }, new Original { Name = "Bin/extra.dll", Existed = false } }));
                File.WriteAllText(root["Launch.ps1"], "half-installed");
                File.WriteAllText(root["Bin/extra.dll"], "added");

                Assert.True(Core.Recover(root.Root));
                Assert.Equal("launch 1", File.ReadAllText(root["Launch.ps1"]));
                Assert.False(File.Exists(root["Bin/extra.dll"]));
                Assert.False(Directory.Exists(root[".launcher/transaction"]));
                // The transaction folder is gone after replay, so a second call finds nothing to
                // recover and returns false.
                Assert.False(Core.Recover(root.Root));
            }
        }

        [Fact]
        public async Task AChecksumThatDoesNotMatchIsRefused() {
            using (var source = new ScratchRoot()) using (var root = new ScratchRoot()) {
                // The published digest is sixty-four zeros instead of the archive's real hash, so
                // the check after download must fail.
                ReleaseFolder.Publish(source.Root, ReleaseFolder.Game(source.Root, "v1.0.0", ReleaseFolder.GameFiles("1"), "sha256:" + new string('0', 64)));
                using (var client = new ReleaseClient(new LocalReleaseSource(source.Root))) {
                    var release = await client.Check("stable", CancellationToken.None);
                    var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(release, root["release.zip"], null, CancellationToken.None, root["game"]));
                    Assert.StartsWith("Checksum mismatch.", error.Message);
                    // On a mismatch the finished file is removed and no saved bytes remain, so a
                    // retry starts from scratch.
                    Assert.False(File.Exists(root["release.zip"]));
                    Assert.Equal(0, DownloadTransfer.SavedBytes(root["game"], release));
                }

                // A package whose file differs from its BUILD.json is refused while unpacking.
                var files = ReleaseFolder.GameFiles("1");
                // A clean archive is built first, so BUILD.json lists the original Launch.ps1
                // hash.
                File.WriteAllBytes(root["bad.zip"], ReleaseFolder.GameArchive("v1.0.0", files).ToArray());
                using (var zip = System.IO.Compression.ZipFile.Open(root["bad.zip"], System.IO.Compression.ZipArchiveMode.Update)) {
                    // The entry is deleted and written again to change its content while
                    // BUILD.json in the same zip stays stale.
                    zip.GetEntry("Launch.ps1").Delete();
                    using (var writer = new StreamWriter(zip.CreateEntry("Launch.ps1").Open())) writer.Write("tampered");
                }
                var unpack = Assert.Throws<InvalidDataException>(() => Core.Unpack(root["bad.zip"], root["payload"], "v1.0.0"));
                Assert.Equal("Package file checksum mismatch: Launch.ps1", unpack.Message);
            }
        }

        [Fact]
        public void AFailedInstallLeavesTheInstalledReleaseAndReportsIt() {
            using (var root = new ScratchRoot()) {
                ReleaseFolder.Install(root.Root, "v1.0.0", ReleaseFolder.GameFiles("1"));
                // Staged files that changed after unpacking stop the install.
                var payload = root[".launcher/pending/payload"];
                // The staged payload is a complete v1.1.0 install placed under pending, as if it
                // had been unpacked.
                ReleaseFolder.Install(payload, "v1.1.0", ReleaseFolder.GameFiles("2"));
                File.WriteAllText(Path.Combine(payload, "Launch.ps1"), "changed after staging");
                // Staged release.json carries no game_only flag here.
                Core.Write(root[".launcher/pending/release.json"], Json.Encode(new { version = "v1.1.0" }));
                Exception reported = null;
                // ApplyGame returns 1 on failure and passes the exception to the last callback
                // instead of throwing it.
                Assert.Equal(1, UpdateRestart.ApplyGame(root.Root, GoneParent, false, () => { }, error => reported = error));
                Assert.Equal("Staged file changed: Launch.ps1", reported.Message);
                // The installed release and its files stay as they were, showing that nothing was
                // replaced before the staged check failed.
                Assert.Equal("v1.0.0", Core.InstalledVersion(root.Root));
                Assert.Equal("launch 1", File.ReadAllText(root["Launch.ps1"]));
            }
        }
    }

    /// <summary>Passes requests to a release source; with cut, the body of a download stops halfway.</summary>
    sealed class HttpClientHandlerStub : DelegatingHandler {
        readonly bool cut;
        /// <summary>
        /// Holds the start offset of the last Range header seen; it stays -1 when no request
        /// carried a range or the range had no start.
        /// </summary>
        public long RangeStart = -1;
        public HttpClientHandlerStub(HttpMessageHandler inner, bool cut) : base(inner) { this.cut = cut; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
            if (request.Headers.Range != null) RangeStart = request.Headers.Range.Ranges.First().From ?? -1;
            var response = await base.SendAsync(request, token);
            // Only .zip downloads are cut, so release checks and other requests pass through
            // intact.
            if (!cut || !request.RequestUri.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal)) return response;
            var body = await response.Content.ReadAsByteArrayAsync();
            // Half of the body is kept; with integer division a 101-byte body gives 50 bytes.
            var half = new ByteArrayContent(body, 0, body.Length / 2);
            // The declared length stays the full size, so the short body reads as a broken
            // transfer and not as a complete smaller file.
            half.Headers.ContentLength = body.Length;
            response.Content = half;
            return response;
        }
    }
}
