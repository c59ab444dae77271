/*
 * Defines ScratchRoot, a temporary installation used by several test classes, and tests
 * GameSettings against it. Settings are loaded from the files listed by LauncherPlatform.Settings,
 * changed in memory, then written back by Save, which checks the files are unchanged since load
 * and validates every value before writing. Further tests build the game's ProcessStartInfo, check
 * the language pack, rebind keys, set player devices and deadzones, and clear shader cache files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TimeSplitters.Launcher;
using Xunit;

namespace TimeSplitters.Tests {
    /// <summary>A temp installation folder; names are relative, with forward slashes.</summary>
    internal sealed class ScratchRoot : IDisposable {
        /// <summary>
        /// A fresh GUID per instance keeps each test's files apart; Dispose deletes the folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tsfp-" + Guid.NewGuid().ToString("N"));
        public ScratchRoot() { Directory.CreateDirectory(Root); }
        /// <summary>
        /// Maps a forward-slash relative name to a full path under Root with the platform
        /// separator, e.g. "Settings/pc-runtime.txt".
        /// </summary>
        public string this[string relative] => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
        public string Put(string relative, byte[] bytes) {
            string path = this[relative];
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }
        /// <summary>
        /// Text is stored as UTF-8; GetBytes adds no byte-order mark.
        /// </summary>
        public string Put(string relative, string text) { return Put(relative, Bytes(text)); }
        public string Text(string relative) { return File.ReadAllText(this[relative]); }
        public static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }
        public static string Sha(string text) { return Sha(Bytes(text)); }
        /// <summary>
        /// Lowercase hex with the dashes removed, 64 characters for SHA-256, matching the sha256
        /// values written into sidecars and manifests.
        /// </summary>
        public static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        public static byte[] Zip(params (string Name, byte[] Bytes)[] files) {
            using (var memory = new MemoryStream()) {
                // The archive must be disposed before ToArray, because only disposal writes its
                // central directory; that is why the inner using closes first.
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
                    foreach (var file in files) using (var stream = archive.CreateEntry(file.Name).Open()) stream.Write(file.Bytes, 0, file.Bytes.Length);
                return memory.ToArray();
            }
        }
        public void Dispose() { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
    }

    public class SettingsTests {
        /// <summary>
        /// Accepts any exception type and returns its message for Assert.Contains.
        /// </summary>
        static string Msg(Action action) { return Assert.ThrowsAny<Exception>(action).Message; }

        [Fact]
        public void SavedSettingsLoadBackAndKeepForeignRuntimeLines() {
            using (var t = new ScratchRoot()) {
                // A comment line and an unknown key that Save must keep while rewriting the keys
                // it owns.
                t.Put("Settings/pc-runtime.txt", "# mine\nvsync = on\ncustom = 5\n");
                var settings = GameSettings.Load(t.Root, null);
                settings.Width = 1920; settings.Height = 1080; settings.VerticalFov = 70; settings.Renderer = "opengl";
                settings.NativeFps = 120; settings.AudioVolumes[2] = 50; settings.VSync = false;
                settings.DiscordEnabled = true; settings.DiscordApplicationId = "12345678901234567";
                settings.Save();
                settings.Save(); // the snapshot follows the files just written
                // The display file is written in its V2 form: width, height and vertical field of
                // view.
                Assert.Equal("TSFP_DISPLAY_V2 1920 1080 70\n", t.Text("Settings/pc-display.txt"));
                string runtime = t.Text("Settings/pc-runtime.txt");
                // VSync false is written as "vsync = 0", replacing "on", while the foreign lines
                // are kept.
                Assert.Contains("# mine", runtime); Assert.Contains("custom = 5", runtime); Assert.Contains("vsync = 0", runtime);
                var again = GameSettings.Load(t.Root, null);
                Assert.Equal(new[] { 1920, 1080, 70, 120, 50 }, new[] { again.Width, again.Height, again.VerticalFov, again.NativeFps, again.AudioVolumes[2] });
                Assert.Equal("opengl 12345678901234567 False", again.Renderer + " " + again.DiscordApplicationId + " " + again.VSync);
            }
        }

        [Theory]
        [InlineData(1, "TSFP_DISPLAY_V4 1920 1080 55 100 100 50\n")]
        [InlineData(1, "TSFP_DISPLAY_V5 1920 1080 70 60 100\n")]
        [InlineData(6, "TSFP_GRAPHICS_V2 4 1 16 1 0 2\n")]
        [InlineData(7, "TSFP_AUDIO_MIX_V2 100 80 60 100 100 100 1 2\n")]
        public void EachRecordFormSurvivesASave(int file, string record) {
            using (var t = new ScratchRoot()) {
                // The index picks a file from LauncherPlatform.Settings; the cases cover the
                // display (1), graphics (6) and audio (7) files.
                string path = LauncherPlatform.Settings(t.Root)[file];
                t.Put(path, record);
                // Loading and saving without changes must reproduce each record version exactly,
                // without upgrading it.
                GameSettings.Load(t.Root, null).Save();
                Assert.Equal(record, t.Text(path));
            }
        }

        [Fact]
        public void SaveRefusesFilesChangedSinceLoad() {
            using (var t = new ScratchRoot()) {
                var settings = GameSettings.Load(t.Root, null);
                // The display file appears after Load, so Save must refuse.
                t.Put("Settings/pc-display.txt", "TSFP_DISPLAY_V1 1280 720\n");
                Assert.Contains("changed outside the launcher", Msg(settings.Save));
                // pc-controls.json was never written, so the refusal happens before any file is
                // written.
                Assert.False(File.Exists(t["Settings/pc-controls.json"]));
            }
        }

        [Theory]
        [InlineData(0, "Audio volumes")]
        [InlineData(1, "Graphics settings are invalid")]
        [InlineData(2, "Discord Application ID")]
        [InlineData(3, "landscape resolution")]
        public void SaveRefusesInvalidValuesBeforeWriting(int fault, string message) {
            using (var t = new ScratchRoot()) {
                var settings = GameSettings.Load(t.Root, null);
                // Each case sets one out-of-range value: a volume of 101, MSAA 3, an empty
                // application ID while that feature is enabled, or a portrait size of 800×1000.
                switch (fault) {
                    case 0: settings.AudioVolumes[0] = 101; break;
                    case 1: settings.Msaa = 3; break;
                    case 2: settings.DiscordEnabled = true; settings.DiscordApplicationId = ""; break;
                    case 3: settings.Width = 800; settings.Height = 1000; break;
                }
                Assert.Contains(message, Msg(settings.Save));
                // No Settings folder exists afterwards, so validation runs before anything reaches
                // disk.
                Assert.False(Directory.Exists(t["Settings"]));
            }
        }

        [Theory]
        [InlineData(1, "TSFP_DISPLAY_V2 1920 1080 70 100", "display settings file is invalid")]
        [InlineData(3, "TSFP_DISCORD_V1 2 1", "Discord settings are invalid")]
        [InlineData(4, "TSFP_FRAME_RATE_V1 90", "Frame-rate settings are invalid")]
        [InlineData(0, "{\"controllers\":[{\"port\":1},{\"port\":1}]}", "duplicate Player 1")]
        public void LoadRefusesMalformedFiles(int file, string content, string message) {
            using (var t = new ScratchRoot()) {
                // Index 0 is the controls JSON, where two controllers on port 1 are refused; the
                // other indexes hold records with a wrong field count or an out-of-range value.
                t.Put(LauncherPlatform.Settings(t.Root)[file], content);
                Assert.Contains(message, Msg(() => GameSettings.Load(t.Root, null)));
            }
        }

        [Fact]
        public void StartInfoCarriesTheSavedSettingsAndDropsInheritedVariables() {
            using (var t = new ScratchRoot()) {
                var settings = GameSettings.Load(t.Root, null);
                settings.Renderer = "opengl"; settings.Sensitivity = 0.25; settings.SkipStartupSplashes = true; settings.MapMakerAlive = 32;
                settings.Save();
                // A variable set in the test process must not reach the game, which shows
                // StartInfo does not inherit the launcher's environment.
                Environment.SetEnvironmentVariable("TSFP_SETTINGS_TEST_LEAK", "1");
                // The .keep file makes the chosen folder exist, and save-location.txt names it as
                // the save folder.
                t.Put("Chosen/.keep", ""); t.Put("Settings/save-location.txt", t["Chosen"]);
                var info = GameSettings.StartInfo(t.Root);
                Assert.Equal(t["Chosen"], info.EnvironmentVariables["RECOMP_SAVE_DIR"]);
                Assert.Equal(t["Bin/futureperfect_recomp.exe"], info.FileName);
                Assert.False(info.EnvironmentVariables.ContainsKey("TSFP_SETTINGS_TEST_LEAK"));
                // Sensitivity 0.25 is passed as "0.25", and SkipStartupSplashes true becomes
                // RECOMP_XMV_PLAY "0".
                Assert.Equal(new[] { "opengl", "0.25", "0", "32", t["Settings/pc-controls.json"], t["Settings/pc-runtime.txt"] },
                    new[] { "RECOMP_D3D8_BACKEND", "RECOMP_MOUSE_SENSITIVITY", "RECOMP_XMV_PLAY", "TSFP_MAPMAKER_ALIVE", "RECOMP_INPUT_CONFIG", "RECOMP_DISPLAY_CONFIG" }
                        .Select(key => info.EnvironmentVariables[key]).ToArray());
            }
        }

        [Theory]
        [InlineData(null, "language pack is missing")]
        [InlineData("XXXX", "language pack is invalid")]
        [InlineData("P5CK", null)]
        public void StartInfoNeedsTheSelectedLanguagePack(string magic, string message) {
            using (var t = new ScratchRoot()) {
                var settings = GameSettings.Load(t.Root, null);
                settings.LanguagePack = "fr";
                settings.Save();
                if (magic != null) t.Put("Data/pak/sounds_f.pak", magic + "data");
                if (message != null) Assert.Contains(message, Msg(() => GameSettings.StartInfo(t.Root)));
                else Assert.Equal("fr", GameSettings.StartInfo(t.Root).EnvironmentVariables["TSFP_GAME_LANGUAGE"]);
            }
        }

        [Fact]
        public void AssignMovesAKeyOnlyWhenAskedAndResetControlsUndoesIt() {
            using (var t = new ScratchRoot()) {
                var settings = GameSettings.Load(t.Root, null);
                // By default, binding 3 has key 70 in its first slot.
                Assert.Equal("key:#70", settings.Binding(3)[0]);
                // Key 70 is already used, so it is refused unless moving is allowed; key 113 is
                // refused even when moving is allowed.
                Assert.Contains("already assigned", Msg(() => settings.Assign(9, 1, 70, false)));
                Assert.Contains("reserved", Msg(() => settings.Assign(9, 1, 113, true)));
                // Moving takes key 70 from binding 3, leaving "none" there, and puts it in the
                // second slot of binding 9.
                settings.Assign(9, 1, 70, true);
                Assert.Equal("none", settings.Binding(3)[0]);
                settings.Save();
                var again = GameSettings.Load(t.Root, null);
                Assert.Equal(new[] { "key:#1", "key:#70" }, again.Binding(9));
                again.Sensitivity = 2; again.Device = "gamepad:0";
                // ResetControls restores the default bindings, the keyboard device and a
                // sensitivity of 0.1, undoing both the move and the changes just made.
                again.ResetControls();
                Assert.Equal(new[] { "key:#70", "key:#1", "none", "keyboard" }, new[] { again.Binding(3)[0], again.Binding(9)[0], again.Binding(9)[1], again.Device });
                Assert.Equal(0.1, again.Sensitivity);
            }
        }

        [Fact]
        public void PlayerDevicesAndDeadzonesAreSaved() {
            using (var t = new ScratchRoot()) {
                t.Put("Settings/pc-controls.json", "{\"controllers\":[{\"port\":1,\"device\":\"keyboard\"},{\"port\":3,\"device\":\"xinput:1\"}]}");
                var settings = GameSettings.Load(t.Root, null);
                // One gamepad for two players is refused, and so is a first player with no device.
                Assert.Contains("only one player", Msg(() => settings.SetPlayerDevices(new[] { "keyboard", "gamepad:1", "none", "gamepad:1" })));
                Assert.Contains("Player 1 needs", Msg(() => settings.SetPlayerDevices(new[] { "none", "gamepad:0", "none", "none" })));
                // The refused calls left the loaded devices unchanged.
                Assert.Equal("keyboard gamepad:1 gamepad:1", settings.PlayerDevice(0) + " " + settings.PlayerDevice(1) + " " + settings.PlayerDevice(2));
                settings.SetPlayerDevices(new[] { "gamepad:0", "gamepad:2", "none", "gamepad:3" });
                // A deadzone of 1000 is accepted, while 40000 is refused for the other stick;
                // after reload, that stick still reads 7849.
                settings.SetControllerDeadzone(1, true, 1000);
                Assert.Contains("Deadzone", Msg(() => settings.SetControllerDeadzone(1, false, 40000)));
                settings.Save();
                var again = GameSettings.Load(t.Root, null);
                Assert.Equal(new[] { "gamepad:0", "gamepad:2", "none", "gamepad:3" }, Enumerable.Range(0, 4).Select(again.PlayerDevice).ToArray());
                Assert.Equal(1000, again.ControllerDeadzone(1, true));
                Assert.Equal(7849, again.ControllerDeadzone(1, false));
            }
        }

        [Fact]
        public void ClearShaderCacheDeletesOnlyCacheFiles() {
            using (var t = new ScratchRoot()) {
                t.Put("cache/vulkan/pipelines.bin", "x");
                t.Put("cache/vulkan/0123456789abcdef.bin", "x");
                t.Put("cache/vulkan/notes.txt", "x");
                t.Put("cache/pipelines.bin", "x");
                // Only the two .bin files inside the subfolder count: notes.txt stays, and so does
                // pipelines.bin at the top level.
                Assert.Equal(2, GameSettings.ClearShaderCacheDirectory(t["cache"]));
                Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(t["cache/vulkan"]).Select(Path.GetFileName).ToArray());
                Assert.True(File.Exists(t["cache/pipelines.bin"]));
                // A missing folder gives 0 instead of an exception.
                Assert.Equal(0, GameSettings.ClearShaderCacheDirectory(t["missing"]));
            }
        }
    }
}
