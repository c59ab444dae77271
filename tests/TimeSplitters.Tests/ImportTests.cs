/*
 * Tests importing the game from an Xbox disc image or an extracted folder. Image writes a minimal
 * XISO into a scratch folder with the media header at 64 KiB and hand-laid root directory entries
 * in sector 33. Each refusal is checked both for its message and for leaving nothing behind next
 * to the input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TimeSplitters.Tests {
    public class ImportTests {
        /// <summary>
        /// A default.xbe of exactly this size is refused as the wrong game version; other sizes, or
        /// no executable at all, are refused as not the supported release.
        /// </summary>
        const uint XbeSize = 6270976;

        /// <summary>An Xbox disc image: media header at 64 KiB, root folder in sector 33 holding the entries.</summary>
        static string Image(ScratchRoot t, params (string Name, bool Folder, uint Sector, uint Size)[] entries) {
            // Each entry puts its sector at +4, its size at +8, the folder flag 0x10 at +12, the
            // name length at +13 and the name from +14.
            var root = new byte[2048]; int at = 0;
            foreach (var e in entries) {
                BitConverter.GetBytes(e.Sector).CopyTo(root, at + 4); BitConverter.GetBytes(e.Size).CopyTo(root, at + 8);
                root[at + 12] = (byte)(e.Folder ? 0x10 : 0); root[at + 13] = (byte)e.Name.Length;
                Encoding.ASCII.GetBytes(e.Name).CopyTo(root, at + 14);
                // Entries are padded to 4 bytes: "pak" needs 14 + 3 = 17, and (17 + 3) & ~3 = 20;
                // "default.xbe" needs 25, which rounds to 28.
                at += (14 + e.Name.Length + 3) & ~3;
            }
            string path = t["game.iso"];
            using (var file = new FileStream(path, FileMode.Create)) {
                // The image covers at least 36 sectors, or more when an entry's data reaches
                // further, e.g. default.xbe at sector 36 ends at 36 * 2048 + its size.
                file.SetLength(Math.Max(36 * 2048L, entries.Max(e => e.Sector * 2048L + e.Size)));
                file.Position = 65536; file.Write(Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA"), 0, 20);
                // After the magic come the root directory's sector (33) and its size (2048).
                file.Write(BitConverter.GetBytes(33u), 0, 4); file.Write(BitConverter.GetBytes(2048u), 0, 4);
                file.Position = 33 * 2048; file.Write(root, 0, root.Length);
            }
            return path;
        }

        [Theory]
        [InlineData(XbeSize, "Wrong game version")]
        [InlineData(4096u, "not the supported US Xbox release")]
        [InlineData(0u, "not the supported US Xbox release")]
        public void DiscImagesWithoutTheSupportedExecutableAreRefused(uint xbeSize, string message) {
            using (var t = new ScratchRoot()) {
                var entries = new[] { ("pak", true, 34u, 2048u), ("xmv", true, 35u, 2048u), ("default.xbe", false, 36u, xbeSize) };
                // A size of 0 drops default.xbe from the entries, which covers an image with no
                // executable at all.
                string iso = Image(t, xbeSize == 0 ? entries.Take(2).ToArray() : entries);
                Assert.Contains(message, Assert.Throws<InvalidDataException>(() => TsfpImport.ValidateIso(iso)).Message);
                Assert.Contains(message, Assert.Throws<InvalidDataException>(() => TsfpImport.ImportIso(iso, t["Data"])).Message);
                // Only the image may remain, so a refused import must not leave a Data folder.
                Assert.Equal(new[] { "game.iso" }, Directory.GetFileSystemEntries(t.Root).Select(Path.GetFileName).ToArray());
            }
        }

        [Fact]
        public void ValidateIsoRefusesOtherFilesAndLoopingFolders() {
            using (var t = new ScratchRoot()) {
                // 70000 zero bytes are long enough to reach offset 65536 but carry no media magic
                // there.
                string other = t.Put("other.iso", new byte[70000]);
                Assert.Contains("Select an extracted Xbox XISO", Assert.Throws<InvalidDataException>(() => TsfpImport.ValidateIso(other)).Message);
                // The "pak" folder points back to sector 33, the root itself, so walking the tree
                // would never end unless the repeat is caught.
                string loop = Image(t, ("pak", true, 33u, 2048u));
                Assert.Contains("Repeated directory", Assert.Throws<InvalidDataException>(() => TsfpImport.ValidateIso(loop)).Message);
            }
        }

        [Fact]
        public void ImportFolderRefusesAWrongExecutableOrExistingData() {
            using (var t = new ScratchRoot()) {
                t.Put("game/default.xbe", new byte[XbeSize]);
                t.Put("game/pak/a.pak", "x"); t.Put("game/xmv/a.xmv", "x");
                Assert.Contains("supported US Xbox default.xbe", Assert.Throws<InvalidDataException>(() => TsfpImport.ImportFolder(t["game"], t["Data"])).Message);
                Assert.Equal(new[] { "game" }, Directory.GetFileSystemEntries(t.Root).Select(Path.GetFileName).ToArray());
                Directory.CreateDirectory(t["Data"]);
                // The executable is still wrong here, yet the existing-data message is the one
                // that comes back, so an existing target is refused before the executable is
                // examined.
                Assert.Contains("will not be overwritten", Assert.Throws<InvalidDataException>(() => TsfpImport.ImportFolder(t["game"], t["Data"])).Message);
            }
        }
    }
}
