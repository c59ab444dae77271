/*
 * Tests the music library: importing WAV and MP3 files, listing them and removing them in a
 * SaveRoot. Import checks every source before copying anything, names the copies uniquely and
 * stops at MaxTracks. Remove takes the delete action as a parameter, and afterwards checks that
 * the file is really gone.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TimeSplitters.Launcher;
using Xunit;

namespace TimeSplitters.Tests {
    public class MusicTests {
        /// <summary>
        /// A short fixed byte array that the import accepts as MP3 content.
        /// </summary>
        static readonly byte[] Mp3 = new byte[] { 0xFF, 0xFB, 0x90, 0x64, 1, 2, 3, 4, 5, 6, 7, 8 };

        [Fact]
        public void ImportListAndRemoveTracks() {
            using (var t = new SaveRoot()) {
                var wav = MapTests.Wav(3000);
                // Two sources whose cleaned names collide get unique names.
                string[] sources = { t.Put("In/a/My Song?.wav", wav), t.Put("In/b/My Song#.WAV", wav), t.Put("In/Beat.mp3", Mp3) };
                var imported = t.AsPage(() => MusicLibrary.Import(t.Root, sources, null, CancellationToken.None, true));
                Assert.Equal(new[] { "My Song.wav", "My Song (2).wav", "Beat.mp3" }, imported.Select(i => i.Name).ToArray());
                var listed = MusicLibrary.List(t.Root);
                // Listing is ordered by name, and Bytes carries each file's size.
                Assert.Equal(new[] { "Beat.mp3", "My Song (2).wav", "My Song.wav" }, listed.Select(i => i.Name).ToArray());
                Assert.Equal(new long[] { Mp3.Length, wav.Length, wav.Length }, listed.Select(i => i.Bytes).ToArray());
                Assert.Equal(wav, File.ReadAllBytes(Path.Combine(MusicLibrary.Folder(t.Root), "My Song.wav")));
                // Importing copies the sources and leaves them in place.
                Assert.True(File.Exists(sources[0]));
                t.AsPage(() => MusicLibrary.Remove(t.Root, "Beat.mp3", File.Delete, true));
                Assert.Equal(new[] { "My Song (2).wav", "My Song.wav" }, MusicLibrary.List(t.Root).Select(i => i.Name).ToArray());
            }
        }

        [Theory]
        [InlineData("notes.txt", "is not a WAV or MP3 file")]
        [InlineData("fake.wav", "is not a WAV file")]
        [InlineData("fake.mp3", "is not an MP3 file")]
        [InlineData("empty.mp3", "is empty")]
        public void ImportRefusesFilesThatAreNotWavOrMp3(string name, string message) {
            using (var t = new SaveRoot()) {
                var good = t.Put("In/good.wav", MapTests.Wav(100));
                // The bad file is either empty or plain text under an audio extension, which tests
                // both the content check and the extension check.
                var bad = t.Put("In/" + name, name.StartsWith("empty") ? new byte[0] : Encoding.ASCII.GetBytes("just some text, not audio"));
                var error = Assert.Throws<InvalidDataException>(() => MusicLibrary.Import(t.Root, new[] { good, bad }, null, CancellationToken.None, true));
                Assert.Contains(message, error.Message);
                // One bad file stops the whole batch before anything is copied.
                Assert.Empty(MusicLibrary.List(t.Root));
            }
        }

        [Fact]
        public void ImportRefusesPastTheGamesTrackLimit() {
            using (var t = new SaveRoot()) {
                // The library is filled to exactly MaxTracks, so a single further track is already
                // one too many.
                for (int i = 0; i < MusicLibrary.MaxTracks; i++) t.Put("Game/Music/t" + i + ".mp3", Mp3);
                var source = t.Put("In/one.mp3", Mp3);
                var error = Assert.Throws<InvalidDataException>(() => MusicLibrary.Import(t.Root, new[] { source }, null, CancellationToken.None, true));
                Assert.Contains("up to 64 tracks", error.Message);
                // The refused import leaves the count at the limit.
                Assert.Equal(MusicLibrary.MaxTracks, MusicLibrary.List(t.Root).Length);
            }
        }

        [Fact]
        public void RemoveTakesOnlyListedTracksAndChecksTheyLeft() {
            using (var t = new SaveRoot()) {
                t.Put("Game/Music/Beat.mp3", Mp3);
                Action<string> refuse = name => Assert.Throws<InvalidDataException>(() => MusicLibrary.Remove(t.Root, name, File.Delete, true));
                // A name with a folder part is refused, as is a name that is not in the list.
                refuse("Sub/Beat.mp3");
                refuse("Gone.mp3");
                // A delete action that does nothing leaves the file in place, and Remove must
                // notice this and throw.
                var kept = Assert.Throws<InvalidDataException>(() => MusicLibrary.Remove(t.Root, "Beat.mp3", path => { }, true));
                Assert.Contains("could not be removed", kept.Message);
                Assert.Single(MusicLibrary.List(t.Root));
            }
        }
    }
}
