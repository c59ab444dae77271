/*
 * Tests installing, recovering, checking and downloading replacement texture packs. Dds builds
 * small test textures, and Sidecar builds the JSON file that names each texture's key and
 * checksum. Local installs go through TexturePack.Install and Recover, which stage work in
 * .launcher/texture-install. Publish writes a manifest and one zip part to a local release source,
 * which ReleaseClient, TextureUpdateCheck and TextureDownload then read, check and install.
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
    public class TextureTests {
        /// <summary>
        /// Texture keys are 16 hex digits, and files are named after them.
        /// </summary>
        const string Key1 = "0000000000000001", Key2 = "0000000000000002";

        /// <summary>A 4×4 uncompressed DDS with its full mip chain; mips 2 leaves the chain short.</summary>
        static byte[] Dds(byte fill, uint mips = 3) {
            var header = new uint[32];
            header[0] = 0x20534444; header[1] = 124; header[3] = 4; header[4] = 4; header[7] = mips; header[19] = 32; header[20] = 0x41;
            header[22] = 32; header[23] = 0xff0000; header[24] = 0xff00; header[25] = 0xff; header[26] = 0xff000000;
            return header.SelectMany(BitConverter.GetBytes).Concat(Enumerable.Repeat(fill, 84)).ToArray();
        }
        /// <summary>
        /// Lists the key and the SHA-256 of the DDS bytes, the pairing that installs check.
        /// </summary>
        static string Sidecar(string key, byte[] dds) { return Json.Encode(new { key = key, sha256 = ScratchRoot.Sha(dds) }); }
        static int Install(ScratchRoot t, string source) { return TexturePack.Install(t.Root, t[source], null, CancellationToken.None); }

        [Fact]
        public void InstallAddsKeyedTexturesWithMetadata() {
            using (var t = new ScratchRoot()) {
                Assert.StartsWith("No texture pack installed", TexturePack.Summary(t.Root));
                var dds = Dds(1);
                t.Put("pack/" + Key1 + ".dds", dds);
                // One DDS is installed; its sidecar is written with the DDS checksum, and the
                // staging folder is gone.
                Assert.Equal(1, Install(t, "pack"));
                Assert.Equal(dds, File.ReadAllBytes(t["Textures/" + Key1 + ".dds"]));
                Assert.Equal(ScratchRoot.Sha(dds), Json.String(Json.Object(t.Text("Textures/" + Key1 + ".json")), "sha256"));
                Assert.StartsWith("1 replacement textures installed", TexturePack.Summary(t.Root));
                Assert.False(Directory.Exists(t[".launcher/texture-install"]));
            }
        }

        [Theory]
        [InlineData(Key1 + ".dds", Key2 + ".json", "no matching DDS")]
        [InlineData(Key1 + ".dds", Key1 + ".json", "checksum or key does not match")]
        [InlineData(Key1 + ".dds", Key2 + ".dds", "missing its complete mip chain")]
        public void AFailedInstallKeepsTheInstalledTextures(string first, string second, string message) {
            using (var t = new ScratchRoot()) {
                t.Put("old/" + Key1 + ".dds", Dds(1));
                Install(t, "old");
                var before = Directory.GetFiles(t["Textures"]).OrderBy(f => f).Select(File.ReadAllBytes).ToArray();
                // Each pack holds a valid Key1 DDS plus one faulty entry, chosen by extension. It
                // is either a Key2 sidecar whose DDS is missing or does not match it, or a Key2
                // DDS with only two mips.
                t.Put("pack.zip", ScratchRoot.Zip(("pack/" + first, Dds(2)), ("pack/" + second, second.EndsWith(".json") ? ScratchRoot.Bytes(Sidecar(Key2, Dds(2))) : Dds(2, 2))));
                Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Install(t, "pack.zip")).Message);
                // The installed textures keep their bytes after the failed install.
                Assert.Equal(before, Directory.GetFiles(t["Textures"]).OrderBy(f => f).Select(File.ReadAllBytes).ToArray());
                Assert.False(Directory.Exists(t[".launcher/texture-install"]));
            }
        }

        [Theory]
        [InlineData(false, "tsfp-textures-v1", true)]
        [InlineData(true, "tsfp-textures-v1", false)]
        [InlineData(false, "someone-else", false)]
        public void RecoverUndoesOnlyAnUnfinishedInstall(bool committed, string owner, bool undone) {
            using (var t = new ScratchRoot()) {
                t.Put("Textures/" + Key1 + ".dds", "new"); t.Put("Textures/" + Key1 + ".json", "new");
                t.Put(".launcher/texture-install/old/" + Key1 + ".dds", "old");
                // The journal lists Key1.dds as having existed, with its old copy staged, and
                // Key1.json as new. Undoing therefore restores "old" and deletes the JSON.
                t.Put(".launcher/texture-install/journal.json", Json.Encode(new TexturePack.Journal { Owner = owner, Committed = committed,
                    Files = { new Original { Name = Key1 + ".dds", Existed = true }, new Original { Name = Key1 + ".json", Existed = false } } }));
                // An unknown owner is refused as invalid, and the folder is kept; a committed
                // install is not undone, and Recover returns false.
                if (owner != "tsfp-textures-v1") Assert.Contains("invalid", Assert.ThrowsAny<Exception>(() => TexturePack.Recover(t.Root)).Message);
                else Assert.Equal(undone, TexturePack.Recover(t.Root));
                Assert.Equal(undone ? "old" : "new", t.Text("Textures/" + Key1 + ".dds"));
                Assert.Equal(!undone, File.Exists(t["Textures/" + Key1 + ".json"]));
                // With a known owner, Recover removes the staging folder whether or not it undid
                // anything.
                Assert.Equal(owner != "tsfp-textures-v1", Directory.Exists(t[".launcher/texture-install"]));
            }
        }

        /// <summary>Publishes a one-part indexed pack in the release source; returns the part's size.</summary>
        static int Publish(ScratchRoot t, Action<Dictionary<string, object>> change = null, string jsonHash = null) {
            // The part zip holds the DDS and its sidecar. The manifest lists the zip's hash and
            // size and each file's hash; jsonHash replaces the sidecar's listed hash, and change
            // can edit the manifest before it is written.
            var dds = Dds(3); var sidecar = ScratchRoot.Bytes(Sidecar(Key1, dds));
            var zip = ScratchRoot.Zip((Key1 + ".dds", dds), (Key1 + ".json", sidecar));
            t.Put("source/textures-v1.0.0/textures-001.zip", zip);
            var part = new Dictionary<string, object> { { "name", "textures-001.zip" }, { "sha256", ScratchRoot.Sha(zip) }, { "size", zip.Length },
                { "files", new Dictionary<string, object> { { Key1 + ".dds", ScratchRoot.Sha(dds) }, { Key1 + ".json", jsonHash ?? ScratchRoot.Sha(sidecar) } } } };
            var manifest = new Dictionary<string, object> { { "schema", "3" }, { "version", "1.0.0" }, { "installed_bytes", 1000 }, { "texture_count", 1 }, { "parts", new[] { part } } };
            if (change != null) change(manifest);
            t.Put("source/texture-pack.json", Json.Encode(manifest));
            return zip.Length;
        }

        [Fact]
        public async Task TheCheckOffersThePackAndInstallBringsItUpToDate() {
            using (var t = new ScratchRoot())
            using (var client = new ReleaseClient(new LocalReleaseSource(t["source"])))
            using (var check = new TextureUpdateCheck(t.Root, token => TextureDownload.Check(client, token))) {
                int size = Publish(t);
                await check.CheckAsync();
                Assert.Equal("Texture download available", check.Status);
                // DownloadBytes equals the single part's zip size.
                Assert.Equal(size, check.DownloadBytes);
                await TextureDownload.Install(t.Root, client, check.Release, null, CancellationToken.None);
                Assert.Equal(Sidecar(Key1, Dds(3)), t.Text("Textures/" + Key1 + ".json"));
                Assert.Equal("1.0.0", TextureDownload.InstalledVersion(t.Root));
                // Both indexed files, the DDS and its sidecar, match after install.
                Assert.Equal(2, TextureDownload.Verify(t.Root, check.Release, CancellationToken.None).Matched);
                await check.CheckAsync();
                Assert.Equal("Textures up to date", check.Status);
                // Once installed, the same release needs nothing to download.
                Assert.Equal(0, check.DownloadBytes);
            }
        }

        [Fact]
        public async Task AnArchiveDifferingFromItsIndexIsNotInstalled() {
            using (var t = new ScratchRoot())
            using (var client = new ReleaseClient(new LocalReleaseSource(t["source"]))) {
                // No manifest exists yet, so Check refuses.
                Assert.Contains("not been published", (await Assert.ThrowsAnyAsync<Exception>(() => TextureDownload.Check(client, CancellationToken.None))).Message);
                // The listed sidecar hash differs from the real one; Check accepts the manifest,
                // and only Install compares the extracted files.
                Publish(t, null, new string('0', 64));
                var pack = await TextureDownload.Check(client, CancellationToken.None);
                var error = await Assert.ThrowsAnyAsync<Exception>(() => TextureDownload.Install(t.Root, client, pack, null, CancellationToken.None));
                Assert.Contains("Indexed texture checksum mismatch", error.Message);
                // The failed install leaves neither textures nor the installed-pack record.
                Assert.False(Directory.Exists(t["Textures"]));
                Assert.False(File.Exists(t[".launcher/texture-pack.json"]));
            }
        }

        [Theory]
        [InlineData("published", false, "not published yet")]
        [InlineData("texture_count", 2, "does not match the file index")]
        public async Task UnsupportedPackDescriptionsAreRefused(string key, object value, string message) {
            using (var t = new ScratchRoot())
            using (var client = new ReleaseClient(new LocalReleaseSource(t["source"]))) {
                // Each case replaces one manifest value: published false, or a texture count of 2
                // when the index lists one texture.
                Publish(t, manifest => manifest[key] = value);
                Assert.Contains(message, (await Assert.ThrowsAnyAsync<Exception>(() => TextureDownload.Check(client, CancellationToken.None))).Message);
            }
        }
    }
}
