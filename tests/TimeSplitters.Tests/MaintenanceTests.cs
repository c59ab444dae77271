/*
 * Tests installation maintenance against scratch installations: file verification, staging a game
 * repair, the support report and the known-issues list. ReleaseFolder writes the installed files
 * and their BUILD.json hashes, and publishes releases into a "source" folder that a
 * LocalReleaseSource serves. A repair is staged under .launcher/pending, and Core.InstallPending
 * then applies it to the installation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TimeSplitters.Launcher;
using Xunit;

namespace TimeSplitters.Tests {
    public class MaintenanceTests {
        /// <summary>
        /// Settings/pc-controls.json is part of these files, and verification counts it as personal
        /// and skips it.
        /// </summary>
        static readonly Dictionary<string, string> Game = ReleaseFolder.GameFiles("1");

        static void Install(ScratchRoot t, string version) { ReleaseFolder.Install(t.Root, version, Game); }
        /// <summary>Publishes the game release zip of version in the release source, with its digest.</summary>
        static void Publish(ScratchRoot t, string version, string digest = null) {
            // The source folder must exist before Publish writes releases.json into it.
            Directory.CreateDirectory(t["source"]);
            ReleaseFolder.Publish(t["source"], ReleaseFolder.Game(t["source"], version, Game, digest));
        }
        static VerificationResult Verify(ScratchRoot t, bool launcher) { return InstallationMaintenance.Verify(t.Root, launcher, null, CancellationToken.None); }
        static async Task Repair(ScratchRoot t, string version) {
            using (var client = new ReleaseClient(new LocalReleaseSource(t["source"])))
                await InstallationMaintenance.PrepareGameRepair(t.Root, version, client, null, CancellationToken.None);
        }

        [Fact]
        public void VerifyFindsMissingAndChangedGameFiles() {
            using (var t = new ScratchRoot()) {
                Install(t, "v1.0.0");
                t.Put("Settings/pc-controls.json", "{\"mine\":1}");
                // Editing the personal settings file alone produces no issue.
                Assert.Empty(Verify(t, false).Issues);
                t.Put("Launch.ps1", "changed");
                File.Delete(t["Bin/futureperfect_recomp.exe"]);
                var result = Verify(t, false);
                Assert.Equal("v1.0.0", result.Version);
                Assert.Equal(new[] { "Bin/futureperfect_recomp.exe: missing", "Launch.ps1: checksum mismatch" }, result.Issues.OrderBy(i => i).ToArray());
                // BUILD.json lists three files; one is personal and skipped, which leaves two
                // checked, and both of those now fail.
                Assert.Equal("Game files: 2 problems found (2 checked, 1 personal files skipped)", result.Summary);
            }
        }

        [Fact]
        public void VerifyChecksLauncherFilesAndReportsAMissingManifest() {
            using (var t = new ScratchRoot()) {
                // With no launcher manifest at all, verification reports exactly one issue.
                Assert.Contains("Manifest missing", Verify(t, true).Issues.Single());
                t.Put("TimeSplitters Launcher.exe", "boot"); t.Put("Bin/TimeSplitters.App.exe", "app");
                // The recorded app hash is that of "other" while the file holds "app", so only the
                // app file mismatches, and both launcher files count as checked.
                t.Put("Support/Launcher/manifest.json", Json.Encode(new { schema = 1, version = "1.8.4", files = new Dictionary<string, string> {
                    { "TimeSplitters Launcher.exe", ScratchRoot.Sha("boot") }, { "Bin/TimeSplitters.App.exe", ScratchRoot.Sha("other") } } }));
                var result = Verify(t, true);
                Assert.Equal(new[] { "Bin/TimeSplitters.App.exe: checksum mismatch" }, result.Issues);
                Assert.Equal(2, result.Checked);
            }
        }

        [Fact]
        public async Task RepairStagesTheInstalledReleaseAndInstallPendingRestoresIt() {
            using (var t = new ScratchRoot()) {
                Install(t, "v1.0.0");
                Publish(t, "v1.0.0");
                t.Put("Launch.ps1", "changed");
                t.Put("Settings/pc-controls.json", "{\"mine\":1}");
                await Repair(t, "v1.0.0");
                var staged = Json.Object(t.Text(".launcher/pending/release.json"));
                // A staged repair is marked by the repair flag in the staged release.json.
                Assert.True(Json.Flag(staged, "repair"));
                // Staging a repair leaves no release.zip in the pending folder.
                Assert.False(File.Exists(t[".launcher/pending/release.zip"]));
                // Applying the staged repair brings Launch.ps1 back to the release text but keeps
                // the personal settings file as the user changed it.
                Core.InstallPending(t.Root);
                Assert.Equal("launch 1", t.Text("Launch.ps1"));
                Assert.Equal("{\"mine\":1}", t.Text("Settings/pc-controls.json"));
                Assert.Empty(Verify(t, false).Issues);
            }
        }

        [Theory]
        [InlineData("v1.0.1", "v1.0.1", false, null, "installed game version is unknown or changed")]
        [InlineData("v1.0.0", "v1.0.0", true, null, "already staged")]
        [InlineData("v1.0.0", "v1.0.1", false, null, "not available for repair")]
        [InlineData("v1.0.0", "v1.0.0", false, "sha256:0000000000000000000000000000000000000000000000000000000000000000", "Checksum mismatch")]
        public async Task RepairRefusesWithoutStagingAnything(string version, string published, bool pending, string digest, string message) {
            using (var t = new ScratchRoot()) {
                Install(t, "v1.0.0");
                Publish(t, published, digest);
                if (pending) t.Put(".launcher/pending/release.json", "{}");
                var error = await Assert.ThrowsAnyAsync<Exception>(() => Repair(t, version));
                Assert.Contains(message, error.Message);
                // The pending folder exists afterwards only when the test created it, so no
                // refused repair stages anything or removes an existing pending release.
                Assert.Equal(pending, Directory.Exists(t[".launcher/pending"]));
            }
        }

        [Fact]
        public void ReportGathersVersionsVerificationIncidentsAndErrorTypes() {
            using (var t = new ScratchRoot()) {
                Install(t, "v1.0.0");
                t.Put(".launcher/launcher.log", "2024-01-02 03:04:05Z System.IO.IOException: C:\\Users\\me\\secret\nnoise System.Exception\n2024-01-02 03:04:06Z started\n");
                // Only lines that start with a timestamp and name an exception type are kept, cut
                // after the type; the "noise" line and the "started" line are dropped.
                Assert.Equal("2024-01-02 03:04:05Z System.IO.IOException", InstallationMaintenance.RecentErrors(t.Root));
                var game = Verify(t, false);
                // Carriage returns are stripped so the "\n"-joined expected parts match whichever
                // newline the report uses.
                string report = InstallationMaintenance.Report(t.Root, game, null, "Test adapter").Replace("\r", "");
                // Passing null for the launcher verification produces "Not checked this session."
                // in the report.
                foreach (string part in new[] { "Installed game: v1.0.0\n", "Graphics: Test adapter\n", game + "\n", "Last launcher verification:\nNot checked this session.", "\n2024-01-02 03:04:05Z System.IO.IOException\n" })
                    Assert.Contains(part, report);
                // The text that follows the exception type on the log line must not reach the
                // report.
                Assert.DoesNotContain("secret", report);
            }
        }

        [Fact]
        public async Task KnownIssuesAreReadAndFiltered() {
            using (var t = new ScratchRoot()) {
                // An empty release list yields no known issues.
                t.Put("source/releases.json", "[]");
                using (var client = new ReleaseClient(new LocalReleaseSource(t["source"])))
                    Assert.Empty((await client.ReadKnownIssues(CancellationToken.None)).Items);
            }
            bool more;
            // The first entry's title has a line break and its label is an object; the second
            // entry has a string label and a pull_request field. Only the first is kept, with its
            // line break turned into a space.
            var issues = KnownIssues.ParsePage("[" +
                "{\"number\":7,\"title\":\"Crash\\non load\",\"state\":\"open\",\"labels\":[{\"name\":\"Bug\"}]}," +
                "{\"number\":10,\"title\":\"PR\",\"state\":\"open\",\"labels\":[\"bug\"],\"pull_request\":{}}]", out more);
            Assert.Equal("7:Crash on load", string.Join(",", issues.Select(i => i.Number + ":" + i.Title)));
            // An unknown state makes the whole page invalid instead of skipping that entry.
            Assert.Throws<InvalidDataException>(() => KnownIssues.ParsePage("[{\"number\":1,\"title\":\"x\",\"state\":\"draft\",\"labels\":[]}]", out more));
        }
    }
}
