/*
 * Exercises the bootstrapper's launcher self-update through the assembly bound to the extern alias
 * bootstrap, whose Launcher namespace is reached as Boot. Staged builds an installation holding
 * launcher 1.8.4 and a source folder that publishes launcher 1.9.0 beside a game release. It then
 * checks for the update and stages it, so the apply tests start from a ready pending update. Other
 * tests cover a check that never gets an answer, how arguments are logged, and preview forwarding
 * when the app files are absent.
 */
extern alias bootstrap;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Boot = bootstrap::TimeSplitters.Launcher;

namespace TimeSplitters.Tests {
    /// <summary>The bootstrapper's launcher self-update: check, stage, and the --apply-launcher helper.</summary>
    public class BootstrapTests {
        /// <summary>
        /// The file contents embed the version, so reading a file after an update shows which
        /// release is in place, e.g. "app 1.9.0" against "app 1.8.4".
        /// </summary>
        static Dictionary<string, string> LauncherFiles(string version) {
            return new Dictionary<string, string> { { "TimeSplitters Launcher.exe", "bootstrapper " + version }, { "Bin/TimeSplitters.App.exe", "app " + version } };
        }

        /// <summary>An installation with launcher 1.8.4 and a published 1.9.0, staged as the startup window stages it.</summary>
        static async Task<ScratchRoot> Staged(ScratchRoot source) {
            var root = new ScratchRoot();
            // A game release is published next to the launcher release, so the check has to pick
            // out the launcher one; its tag "launcher-v1.9.0" is reported as Tag "1.9.0".
            ReleaseFolder.Publish(source.Root, ReleaseFolder.Launcher(source.Root, "1.9.0", LauncherFiles("1.9.0")), ReleaseFolder.Game(source.Root, "v1.0.0", ReleaseFolder.GameFiles("1")));
            var installed = LauncherFiles("1.8.4");
            // Parent folders are created first because "Bin/TimeSplitters.App.exe" sits in a
            // subfolder.
            foreach (var file in installed) { Directory.CreateDirectory(Path.GetDirectoryName(root[file.Key])); File.WriteAllText(root[file.Key], file.Value); }
            Directory.CreateDirectory(root["Support/Launcher"]);
            // The self manifest states 1.8.4 with one hash per installed file; the update and the
            // later InstalledVersion calls are judged against it.
            File.WriteAllText(root[Boot.Core.SelfManifest], Boot.Json.Encode(new Dictionary<string, object> { { "schema", "1" }, { "version", "1.8.4" }, { "files", installed.ToDictionary(f => f.Key, f => (object)ScratchRoot.Sha(f.Value)) } }));
            using (var client = new Boot.ReleaseClient(new Boot.LocalReleaseSource(source.Root))) {
                // The check gets eight seconds against the local source.
                var release = await Boot.SelfUpdate.CheckWithTimeout(client, false, TimeSpan.FromSeconds(8), CancellationToken.None);
                Assert.Equal("1.9.0", release.Tag);
                // Prepare must report success; the apply tests then rely on the staged payload
                // under .launcher/self-pending.
                Assert.True(await Boot.SelfUpdate.Prepare(root.Root, release, client, null, CancellationToken.None));
            }
            return root;
        }

        [Fact]
        public async Task TheHelperInstallsAStagedLauncherAndWritesTheResult() {
            using (var source = new ScratchRoot()) using (var root = await Staged(source)) {
                // On these inputs RunHelper returns 0 when the staged launcher was installed and 1
                // when it refused.
                Assert.Equal(0, Boot.Bootstrap.RunHelper(root.Root, int.MaxValue, false));
                Assert.Equal("1.9.0", Boot.SelfUpdate.InstalledVersion(root.Root));
                Assert.Equal("app 1.9.0", File.ReadAllText(root["Bin/TimeSplitters.App.exe"]));
                Assert.Equal("Launcher updated to v1.9.0. Your game version is unchanged.", File.ReadAllText(root[".launcher/self-last-result.txt"]));
                // A successful apply also removes the staging folder, so no update stays pending.
                Assert.False(Directory.Exists(root[".launcher/self-pending"]));
            }
        }

        [Fact]
        public async Task AStagedLauncherThatChangedLeavesTheInstalledOne() {
            using (var source = new ScratchRoot()) using (var root = await Staged(source)) {
                // Changing a staged payload file after staging must make the helper refuse, keep
                // every installed file at 1.8.4 and name the changed path in the result text.
                File.WriteAllText(root[".launcher/self-pending/payload/Bin/TimeSplitters.App.exe"], "tampered");
                Assert.Equal(1, Boot.Bootstrap.RunHelper(root.Root, int.MaxValue, false));
                Assert.Equal("1.8.4", Boot.SelfUpdate.InstalledVersion(root.Root));
                Assert.Equal("app 1.8.4", File.ReadAllText(root["Bin/TimeSplitters.App.exe"]));
                Assert.Equal("Launcher update did not complete. Staged launcher file changed: Bin/TimeSplitters.App.exe See launcher.log for recovery details.", File.ReadAllText(root[".launcher/self-last-result.txt"]));
            }
        }

        [Fact]
        public async Task ALauncherCheckThatDoesNotAnswerTimesOut() {
            // Silent holds each request until its token is cancelled, so only the 100 ms timeout
            // can end the check.
            using (var client = new Boot.ReleaseClient(new Silent())) {
                var error = await Assert.ThrowsAsync<TimeoutException>(() => Boot.SelfUpdate.CheckWithTimeout(client, false, TimeSpan.FromMilliseconds(100), CancellationToken.None));
                Assert.Equal("Launcher update check timed out; opening the installed launcher.", error.Message);
            }
        }

        [Fact]
        public void ArgumentsAreLoggedCutToEightOfAtMost256Characters() {
            // Ten arguments: one of 300 characters, then a1 to a9. The expected text cuts the long
            // one to 256 characters plus "...", keeps eight entries (the long one and a1 to a7)
            // and appends a note about the rest.
            var args = new[] { new string('x', 300) }.Concat(Enumerable.Range(1, 9).Select(i => "a" + i)).ToArray();
            var described = Boot.Bootstrap.DescribeArguments(args);
            Assert.Equal("[\"" + new string('x', 256) + "...\",\"a1\",\"a2\",\"a3\",\"a4\",\"a5\",\"a6\",\"a7\"] (additional arguments omitted)", described);
        }

        [Fact]
        public void TheDiscordSettingsRenderIsForwardedToTheApp() {
            using (var root = new ScratchRoot()) {
                int exitCode;
                // With an empty root the render request must be recognised and then fail on the
                // missing app files, instead of being passed over as an ordinary argument.
                var error = Assert.Throws<System.IO.InvalidDataException>(() => Boot.Bootstrap.TryForwardPreview(root.Root, new[] { "--render-settings-discord", root["out.png"] }, out exitCode));
                Assert.StartsWith("Launcher application files are missing", error.Message);
            }
        }

        /// <summary>A server that never answers.</summary>
        sealed class Silent : HttpMessageHandler {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
                // An infinite delay only ends by throwing when the token is cancelled, so no
                // response is ever produced.
                await Task.Delay(Timeout.Infinite, token);
                throw new OperationCanceledException();
            }
        }
    }
}
