/*
 * Tests moving map saves: listing them, exporting them as .tsmap packages with or without their
 * custom music, reading packages back and importing them as copies. Map builds a minimal map file
 * in memory, taking its CRC and signature from MapTransfer itself, so the file is valid unless a
 * test damages it. PutMap lays that file out in the save tree together with its UTF-16 metadata.
 * Wav is shared with the music tests as an audio source.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TimeSplitters.Launcher;
using Xunit;

namespace TimeSplitters.Tests {
    public class MapTests {
        /// <summary>
        /// Writes v at offset o in BitConverter's byte order.
        /// </summary>
        static void Put32(byte[] b, int o, uint v) { BitConverter.GetBytes(v).CopyTo(b, o); }

        /// <summary>
        /// The smallest map: header, the 588-byte info chunk (pieces, tileset, name, used length),
        /// an optional custom music chunk, the end chunk, the CRC and the signature trailer.
        /// </summary>
        internal static byte[] Map(string name, string music = null, Encoding musicEncoding = null) {
            // The file fills the first tier exactly, with the signature appended after it; bytes
            // the chunks do not use stay zero.
            var f = new byte[MapTransfer.Tiers[0] + MapTransfer.SignatureSize];
            Put32(f, 0, 0x00C77667); Put32(f, 4, 301); Put32(f, 8, 0x00C77668); Put32(f, 12, 588);
            // A piece count of 12 at offset 20 and a tileset of 2 at offset 26, which List reports
            // back as Pieces and Tileset.
            Put32(f, 20, 12); f[26] = 2;
            Encoding.ASCII.GetBytes(name).CopyTo(f, 114);
            // Chunks begin at 604: two 8-byte chunk headers plus the 588-byte info chunk.
            int cursor = 604;
            if (music != null) {
                // Maps with custom music also set bytes 30 and 31 to 0xFF.
                f[30] = 0xFF; f[31] = 0xFF;
                Put32(f, cursor, 0xC776F7); Put32(f, cursor + 4, 68); f[cursor + 8] = 1;
                // The name length is stored at +10 and the name itself from +12, in whatever
                // encoding the caller gives, so tests can store a name that is not UTF-8.
                var bytes = (musicEncoding ?? Encoding.UTF8).GetBytes(music); f[cursor + 10] = (byte)bytes.Length; bytes.CopyTo(f, cursor + 12);
                // The music chunk takes 76 bytes: its 8-byte header plus the 68 it declares.
                cursor += 76;
            }
            Put32(f, cursor, 0x00C7766A); Put32(f, cursor + 4, (uint)cursor);
            // The used length ends after the end chunk and is stored in the info chunk at 600,
            // e.g. 612 without music and 688 with it.
            int used = cursor + 8; Put32(f, 600, (uint)used);
            // The CRC covers the used bytes and is stored right after them, so changing any byte
            // before used, such as offset 300, fails the CRC check.
            Put32(f, used, MapTransfer.Crc32(f, used));
            // The signature is computed over the whole tier, including the CRC and the zero
            // padding.
            MapTransfer.Signature(f, MapTransfer.Tiers[0]).CopyTo(f, MapTransfer.Tiers[0]);
            return f;
        }

        /// <summary>Writes a map save as the game lays it out and returns its folder name.</summary>
        internal static string PutMap(SaveRoot t, string name, byte[] file) {
            // The folder name is derived from "MapMaker: " plus the name, and the metadata names
            // the map the same way, in UTF-16 with a byte order mark.
            string folder = MapTransfer.DirectoryName("MapMaker: " + name), dir = "Game/Saves/" + MapTransfer.TitleFolder + "/" + folder + "/";
            t.Put(dir + MapTransfer.MapFile, file);
            t.Put(dir + MapTransfer.MetaFile, Encoding.Unicode.GetBytes("\uFEFFName=MapMaker: " + name + "\r\n"));
            return folder;
        }

        internal static byte[] Wav(int length) {
            // The pattern (i * 7 + 1) keeps the bytes from being uniform; "RIFF" at 0 and "WAVE"
            // at 8 are enough for the music imports in these tests to accept the data.
            var bytes = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 1)).ToArray();
            Encoding.ASCII.GetBytes("RIFF").CopyTo(bytes, 0); Encoding.ASCII.GetBytes("WAVE").CopyTo(bytes, 8);
            return bytes;
        }

        [Fact]
        public void ExportedMapImportsAsACopyAfterABackup() {
            using (var t = new SaveRoot()) {
                string folder = PutMap(t, "Temple", Map("Temple"));
                var map = Assert.Single(MapTransfer.List(t.Saves));
                Assert.True(map.Valid, map.Problem);
                Assert.Equal(new object[] { "Temple", 12, 2, folder }, new object[] { map.Name, map.Pieces, map.Tileset, map.Folder });
                string exported = t.AsPage(() => MapTransfer.Export(t.Root, folder, null, true));
                // Without a target, the export goes to Backups/Maps/<name>.tsmap under the root.
                Assert.Equal(Path.Combine(t.Root, "Backups/Maps/Temple.tsmap"), exported);
                var package = MapTransfer.ReadPackage(exported);
                Assert.Equal("Temple", package.Map.Name);
                Assert.Null(package.Music);
                var imported = t.AsPage(() => MapTransfer.Import(t.Root, exported, null, CancellationToken.None, true, false, package.Identity));
                // Importing into the same saves adds a copy; the name already taken gets " (2)"
                // appended.
                Assert.Equal("Temple (2)", imported.Name);
                Assert.Equal(new[] { "Temple", "Temple (2)" }, MapTransfer.List(t.Saves).Select(m => m.Name).OrderBy(n => n).ToArray());
                // The saves as they were before the import are kept as a backup.
                Assert.Equal(MapTransfer.BackupReason, Assert.Single(SaveBackups.List(t.Root)).Reason);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MapMusicTravelsOnlyWhenAsked(bool withMusic) {
            using (var t = new SaveRoot()) {
                var song = Wav(5000);
                t.Put("Game/Music/song.wav", song);
                string folder = PutMap(t, "Disco", Map("Disco", "song.wav"));
                Assert.Equal("song.wav", Assert.Single(MapTransfer.List(t.Saves)).MusicName);
                // The package is written outside the installation, so the second SaveRoot receives
                // it as a foreign file.
                string target = Path.Combine(t.Base, "Shared", "disco.tsmap");
                t.AsPage(() => MapTransfer.Export(t.Root, folder, target, true, true));
                var package = MapTransfer.ReadPackage(target);
                Assert.Equal(song, package.Music);
                // Another installation receives it.
                using (var other = new SaveRoot()) {
                    // The argument after true decides whether the packaged music is installed
                    // along with the map.
                    var imported = other.AsPage(() => MapTransfer.Import(other.Root, target, null, CancellationToken.None, true, withMusic, package.Identity));
                    var tracks = MusicLibrary.List(other.Root);
                    if (withMusic) {
                        // With music, the track joins the music library, and the imported map
                        // refers to it by the name it got there.
                        Assert.Equal(Assert.Single(tracks).Name, imported.MusicName);
                        Assert.Equal(song, File.ReadAllBytes(Path.Combine(other.Root, "Music", imported.MusicName)));
                    } else {
                        Assert.Empty(tracks);
                        // Without music, the map is imported with no music name and still counts
                        // as valid.
                        Assert.Null(imported.MusicName);
                    }
                    Assert.True(imported.Valid);
                }
            }
        }

        [Fact]
        public void ExportWithMusicNeedsTheTrack() {
            using (var t = new SaveRoot()) {
                string folder = PutMap(t, "Disco", Map("Disco", "song.wav"));
                // No song.wav exists in this installation, so exporting with music fails while
                // exporting without it succeeds.
                var error = Assert.Throws<InvalidDataException>(() => MapTransfer.Export(t.Root, folder, null, true, true));
                Assert.Contains("music is missing", error.Message);
                // Without the music the map exports alone.
                Assert.Null(MapTransfer.ReadPackage(MapTransfer.Export(t.Root, folder, null, true, false)).Music);
            }
        }

        [Fact]
        public void PackageWhoseChecksumDoesNotMatchIsRefused() {
            using (var t = new SaveRoot()) {
                string folder = PutMap(t, "Temple", Map("Temple"));
                string exported = MapTransfer.Export(t.Root, folder, null, true);
                var bytes = File.ReadAllBytes(exported);
                // Flipping one bit in the middle of the package must be caught by both ReadPackage
                // and Import, and no map may be added.
                bytes[bytes.Length / 2] ^= 0x20;
                File.WriteAllBytes(exported, bytes);
                Assert.Contains("checksum mismatch", Assert.Throws<InvalidDataException>(() => MapTransfer.ReadPackage(exported)).Message);
                Assert.Contains("checksum mismatch", Assert.Throws<InvalidDataException>(() => MapTransfer.Import(t.Root, exported, null, CancellationToken.None, true)).Message);
                Assert.Single(MapTransfer.List(t.Saves));
            }
        }

        [Fact]
        public void ImportRefusesAPackageChangedSinceItWasChosen() {
            using (var t = new SaveRoot()) {
                string exported = MapTransfer.Export(t.Root, PutMap(t, "Temple", Map("Temple")), null, true);
                string identity = MapTransfer.ReadPackage(exported).Identity;
                // The Temple package file is overwritten with the Bunker package, so the identity
                // read earlier no longer matches the file on disk.
                File.Copy(MapTransfer.Export(t.Root, PutMap(t, "Bunker", Map("Bunker")), null, true), exported, true);
                var error = Assert.Throws<InvalidDataException>(() => MapTransfer.Import(t.Root, exported, null, CancellationToken.None, true, false, identity));
                Assert.Contains("selected file changed", error.Message);
                // Only the two original saves remain, so the refused import added nothing.
                Assert.Equal(2, MapTransfer.List(t.Saves).Length);
            }
        }

        [Fact]
        public void DamagedMapIsListedButNotExported() {
            using (var t = new SaveRoot()) {
                var file = Map("Temple");
                file[300] = 1; // inside the info chunk, which the CRC covers
                string folder = PutMap(t, "Temple", file);
                var map = Assert.Single(MapTransfer.List(t.Saves));
                Assert.Contains("CRC check failed", map.Problem);
                Assert.Contains("cannot be exported", Assert.Throws<InvalidDataException>(() => MapTransfer.Export(t.Root, folder, null, true)).Message);
                // A refused export must not create the export folder either.
                Assert.False(Directory.Exists(Path.Combine(t.Root, MapTransfer.ExportFolder)));
            }
        }

        [Fact]
        public void UnreadableMapsDoNotStopTheListing() {
            using (var t = new SaveRoot()) {
                PutMap(t, "Temple", Map("Temple"));
                // Too large metadata, read twice: for the map and again for its raw name.
                string big = PutMap(t, "Big", Map("Big"));
                // 4096 extra characters push the metadata over the size the listing accepts.
                t.Put("Game/Saves/" + MapTransfer.TitleFolder + "/" + big + "/" + MapTransfer.MetaFile, Encoding.Unicode.GetBytes("\uFEFFName=MapMaker: Big\r\n" + new string('x', 4096)));
                // A music file name that is not UTF-8.
                PutMap(t, "Disco", Map("Disco", "\u00C3song.wav", Encoding.GetEncoding("iso-8859-1")));
                var maps = MapTransfer.List(t.Saves);
                Assert.Equal(3, maps.Length);
                Assert.Single(maps, m => m.Valid && m.Name == "Temple");
                Assert.Single(maps, m => m.Problem == "Oversized save metadata.");
                // Each damaged map is listed with its own problem, and the listing still returns
                // all three.
                Assert.Single(maps, m => m.Problem == "The map's custom music filename is damaged.");
            }
        }

        [Fact]
        public void ExportRefusesATargetInsideTheSaveFolder() {
            using (var t = new SaveRoot()) {
                string folder = PutMap(t, "Temple", Map("Temple"));
                // A target inside the save folder is refused even though its name is an ordinary
                // .tsmap.
                var error = Assert.Throws<InvalidDataException>(() => MapTransfer.Export(t.Root, folder, Path.Combine(t.Saves, "Temple.tsmap"), true));
                Assert.Contains("outside the save folder", error.Message);
            }
        }
    }
}
