/*
 * Loads, checks and writes the game settings, which are split across the relative paths from
 * LauncherPlatform.Settings: index 0 is a JSON controls document, and indices 1 to 8 are small
 * text records for display, runtime key=value lines, Discord, frame rate, audio, graphics, audio
 * mix and textures. Load snapshots every file's raw bytes, parses each into public fields and runs
 * Validate in loading mode. Callers then edit fields or call Assign, SetPlayerDevices or
 * SetControllerDeadzone. Save validates again and refuses if any file differs from the snapshot or
 * the game is running; it then replaces every file and restores the snapshot if a write fails.
 * StartInfo loads from disk again and turns the settings into the game process's environment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TimeSplitters.Launcher {
    /// <summary>
    /// Instances come only from Load, because the constructor is private. Each one holds the parsed
    /// JSON document plus a byte snapshot that Save compares against.
    /// </summary>
    public sealed class GameSettings {
        readonly string root;
        /// <summary>
        /// Relative settings paths whose order is fixed: Load and Save pick each format by index,
        /// and Save writes contents[i] to Files[i].
        /// </summary>
        readonly string[] Files;
        /// <summary>
        /// The parsed controls JSON. Save encodes this whole dictionary back, so keys the launcher
        /// does not know survive a round trip.
        /// </summary>
        Dictionary<string, object> document;
        /// <summary>
        /// The Player 1 profile found by ReadController. It is the same dictionary object that sits
        /// inside document, so writes through Device land in the saved JSON.
        /// </summary>
        Dictionary<string, object> controller;
        /// <summary>
        /// The "bindings" map of the Player 1 profile, shared with controller. Assign and
        /// MigrateWeaponSlots write here, and ResetControls replaces it and re-links it into
        /// controller.
        /// </summary>
        Dictionary<string, object> bindings;
        /// <summary>
        /// The runtime key=value text as loaded, or as inherited when this root had no runtime
        /// file. Save rewrites only the keys it owns through UpdateRuntime, so any other lines and
        /// comments in it are kept.
        /// </summary>
        string runtime;
        /// <summary>
        /// These are parallel to PadLabels by index. The position of each entry is the action
        /// number used by Binding, Assign and Conflict, and MigrateWeaponSlots depends on "black"
        /// being index 4 and "white" index 5.
        /// </summary>
        static readonly string[] PadActions = {
            "a", "b", "x", "y", "black", "white", "start", "back", "ltrigger", "rtrigger", "dpad_up",
            "dpad_down", "dpad_left", "dpad_right", "lstick_up", "lstick_down", "lstick_left", "lstick_right", "lthumb",
            "rstick_up", "rstick_down", "rstick_left", "rstick_right", "rthumb" };
        static readonly string[] PadLabels = {
            "Interact / confirm (A)", "Melee / back (B)", "Reload (X)", "Y action", "Black button action", "White button action", "Pause / Start", "Objectives / Back", "Throw grenade", "Fire",
            "Weapon mode / zoom in", "Grenade type / zoom out", "Previous weapon", "Next weapon", "Move forward", "Move backward", "Strafe left", "Strafe right", "Crouch",
            "Look up", "Look down", "Look left", "Look right", "Aim" };
        /// <summary>
        /// Parses the embedded default controls and takes the first controller profile. It then
        /// keeps the binding keys that start with "weapon_slot_" and sorts them by the number after
        /// that 12-character prefix, so weapon_slot_10 comes after weapon_slot_9 rather than after
        /// weapon_slot_1 as an ordinal sort would place it.
        /// </summary>
        static string[] WeaponActions() {
            Dictionary<string, object> doc = Json.Object(DefaultControls());
            Dictionary<string, object> profile = Map(((IEnumerable)doc["controllers"]).Cast<object>().First());
            return Map(profile["bindings"]).Keys.Where(k => k.StartsWith("weapon_slot_", StringComparison.Ordinal))
                .OrderBy(k => int.Parse(k.Substring(12), CultureInfo.InvariantCulture)).ToArray();
        }
        /// <summary>
        /// The action index space has three parts: the pad actions, then every weapon slot in
        /// numeric order, then the three developer actions. With N weapon slots the array holds 24
        /// + N + 3 entries, and Labels below is built in the same order so that index i labels
        /// action i.
        /// </summary>
        public static readonly string[] Actions = PadActions.Concat(WeaponActions()).Concat(new[] { "developer_tools", "developer_noclip", "developer_freecam" }).ToArray();
        public static readonly string[] Labels = PadLabels.Concat(WeaponActions().Select(k => "Weapon slot " + k.Substring(12))).Concat(new[] { "Developer Tools", "Toggle no-clip", "Toggle free-cam" }).ToArray();
        /// <summary>
        /// Binding always returns exactly two slots, and Assign accepts only slot 0 or 1.
        /// </summary>
        public const int BindingSlots = 2;
        public bool DiscordEnabled = false;
        public string DiscordApplicationId = "100000000000000000";
        public bool DeveloperToolsEnabled = false;
        public static readonly string[] ImpactRangeLabels = { "Original", "Reduced", "Night" };
        public static readonly string[] AudioVolumeLabels = { "Master", "Effects", "Music", "Dialogue", "Ambience", "Movies" };
        public bool EnhancedTextures = false;
        /// <summary>
        /// Raw bytes of each settings file at load or after the last successful save, keyed by
        /// relative path, with null for a missing file. Save uses it to detect edits made outside
        /// the launcher and to roll back a failed write.
        /// </summary>
        readonly Dictionary<string, byte[]> originals = new Dictionary<string, byte[]>();
        public double Sensitivity = 0.1;
        public bool MouseEnabled = true;
        public bool EnhancedAudio = false;
        public bool SpatialAudio = true;
        public bool ExtendedGunfire = true;
        public bool EnvironmentalAudio = true;
        public bool AmbientAudio = true;
        public bool DialogueFocus = false;
        /// <summary>
        /// Index into ImpactRangeLabels. It is written only to the V2 audio-mix record, and Save
        /// requires it to be 0 to 2.
        /// </summary>
        public int ImpactRange = 0;
        /// <summary>
        /// Percent volumes parallel to AudioVolumeLabels. The audio-mix file stores them in this
        /// order, and each must be 0 to 100.
        /// </summary>
        public readonly int[] AudioVolumes = { 100, 100, 100, 100, 100, 100 };
        public bool ShowCounter = false;
        public const int FovDefault = 55;
        public const int FovMin = 40;
        public const int FovMax = 100;
        public const int MapMakerAliveDefault = 64;
        public const int MapMakerAliveMin = 1;
        public const int MapMakerAliveMax = 64;
        public static readonly int[] MapMakerAliveChoices = { 64, 48, 32, 24, 20 };
        /// <summary>
        /// Only 64 and 20 get annotated labels; any other count is shown as a plain
        /// invariant-culture number.
        /// </summary>
        public static string MapMakerAliveLabel(int alive) {
            return alive == MapMakerAliveDefault ? "64 (Default)" : alive == 20 ? "20 (Original game)" : alive.ToString(CultureInfo.InvariantCulture);
        }
        public bool MapMakerLimits, MapMakerOverlap, MapMakerStackItems;
        public int EdgeSmoothing = 0, AmbientOcclusion = 0, Supersampling = 0;
        /// <summary>
        /// Sample count. The graphics record and Save accept only 1, 2, 4 or 8.
        /// </summary>
        public int Msaa = 1;
        public bool ShaderCache = true;
        public bool Vrr = true;
        public bool InvertY = false, Smaa = false, Fullscreen = false, VSync = false, FpsOverlay = false, SkipStartupSplashes = false;
        public string Renderer = "vulkan";
        public string LanguagePack = "en";
        public static readonly string[] Renderers = { "vulkan", "opengl" };
        public static readonly string[] RendererLabels = { "Vulkan (Default)", "OpenGL" };
        /// <summary>
        /// Combines two stored settings into one choice: 0 is off, 1 is EdgeSmoothing (FXAA) and 2
        /// is Smaa. The getter gives Smaa priority if both are set. The setter keeps them
        /// exclusive, so setting 2 gives Smaa true and EdgeSmoothing 0, and setting 1 gives Smaa
        /// false and EdgeSmoothing 1.
        /// </summary>
        public int PostAntiAliasing {
            get { return Smaa ? 2 : EdgeSmoothing; }
            set { Core.Require(value >= 0 && value <= 2, "Choose Off, FXAA, or SMAA."); Smaa = value == 2; EdgeSmoothing = value == 1 ? 1 : 0; }
        }
        public static readonly string[] LanguagePacks = { "en", "fr", "de", "it", "es" };
        public static readonly string[] LanguagePackLabels = { "English", "Français", "Deutsch", "Italiano", "Español" };
        GameSettings(string path) {
            // A full path is needed because Core.PathIn and process-path comparisons in Running
            // work against this root.
            root = Path.GetFullPath(path);
            Files = LauncherPlatform.Settings(root);
        }
        /// <summary>
        /// Without a manifest, any renderer in Renderers is accepted. A "supported_renderers" value
        /// must be a non-string sequence, and the renderer must appear in it as a string. Otherwise
        /// the older single "renderer" field decides: "gl" allows only "opengl" and any other value
        /// allows only "vulkan".
        /// </summary>
        public bool SupportsRenderer(string renderer) {
            string manifestPath = Core.PathIn(root, LauncherPlatform.ManifestPath(root));
            if (!File.Exists(manifestPath)) return Renderers.Contains(renderer);
            Dictionary<string, object> manifest = Json.Object(Text(Read(manifestPath)));
            object backends;
            if (manifest.TryGetValue("supported_renderers", out backends)) {
                return !(backends is string) && backends is IEnumerable
                    && ((IEnumerable)backends).Cast<object>().Any(item => item is string && (string)item == renderer);
            }
            string legacy = Json.String(manifest, "renderer") == "gl" ? "opengl" : "vulkan";
            return renderer == legacy;
        }
        /// <summary>
        /// True when there is no manifest. When the manifest exists, its "language_packs" flag
        /// decides, and any read or parse failure counts as unsupported.
        /// </summary>
        public bool CanSelectLanguagePack {
            get {
                string manifestPath = Core.PathIn(root, LauncherPlatform.ManifestPath(root));
                if (!File.Exists(manifestPath)) return true;
                try {
                    Dictionary<string, object> manifest = Json.Object(Text(Read(manifestPath)));
                    return Json.Flag(manifest, "language_packs");
                } catch { return false; }
            }
        }
        public static readonly int[] NativeFrameRates = { 0, 120, 180, 240 };
        public static readonly string[] NativeFrameRateLabels = { "60 FPS (Original)", "120 FPS (Beta)", "180 FPS (Beta)", "240 FPS (Beta)" };
        /// <summary>
        /// A missing key reads as false. A present key that is not a JSON boolean stops loading
        /// with an error, so a typo never silently turns a MapMaker option off.
        /// </summary>
        static bool LauncherFlag(Dictionary<string, object> launcher, string key, string label) {
            object value;
            if (!launcher.TryGetValue(key, out value)) return false;
            Core.Require(value is bool, label + " must be true or false. No settings were changed.");
            return (bool)value;
        }
        /// <summary>
        /// An empty installed version is treated as supported. Otherwise the installed version must
        /// be strictly newer than v0.2.0-alpha.4, and a parse failure counts as unsupported. This
        /// gates custom FOV and heights above 2160.
        /// </summary>
        bool SupportsExtendedDisplay {
            get {
                try {
                    string version = Core.InstalledVersion(root);
                    return version.Length == 0 || GameVersion.Parse(version).CompareTo(GameVersion.Parse("v0.2.0-alpha.4")) > 0;
                } catch { return false; }
            }
        }
        public bool CanAdjustFov { get { return SupportsExtendedDisplay; } }
        /// <summary>
        /// A missing BUILD.json gives 5, the highest level used here. A file without
        /// "display_settings_version", a boolean or string value, or any read or conversion error
        /// gives 3. Level 4 enables crosshair size and level 5 enables weapon FOV in degrees.
        /// </summary>
        int DisplaySettingsVersion {
            get {
                try {
                    string build = Core.PathIn(root, "BUILD.json");
                    if (!File.Exists(build)) return 5;
                    object value;
                    if (!Json.Object(Text(Read(build))).TryGetValue("display_settings_version", out value)) return 3;
                    return value is bool || value is string ? 3 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
                } catch { return 3; }
            }
        }
        public bool CanAdjustCrosshair {
            get { return DisplaySettingsVersion >= 4; }
        }
        public bool CanUseWeaponFovDegrees {
            get { return DisplaySettingsVersion >= 5; }
        }
        /// <summary>
        /// A missing BUILD.json counts as supported. Otherwise "auto_display_resolution" must be
        /// present and literally true, and any error gives false.
        /// </summary>
        public bool CanAutoResolution {
            get {
                try {
                    string build = Core.PathIn(root, "BUILD.json");
                    if (!File.Exists(build)) return true;
                    object value;
                    return Json.Object(Text(Read(build))).TryGetValue("auto_display_resolution", out value) && value is bool && (bool)value;
                } catch { return false; }
            }
        }
        public bool SupportsResolution(int width, int height) {
            // 1×1 is the auto-resolution sentinel and passes the first test only when
            // CanAutoResolution allows it. Every size must also pass DisplayMode.Valid, and
            // heights above 2160 need SupportsExtendedDisplay, so 3840×2160 works on older builds
            // while 7680×4320 does not.
            return (width != 1 || height != 1 || CanAutoResolution) && DisplayMode.Valid(width, height) && (SupportsExtendedDisplay || height <= 2160);
        }
        /// <summary>
        /// Width and Height of 1×1 mean automatic resolution. Scale and Anisotropy come from the
        /// runtime file, and a graphics record then overrides Anisotropy.
        /// </summary>
        public int Width, Height, Scale = 1, Anisotropy = 1;
        /// <summary>
        /// These fixed getters supply the frame-pacing values that Save writes to the runtime file,
        /// and StartInfo passes the same constants in the environment.
        /// </summary>
        public int Interpolation { get { return 1; } }
        public int NativeFps = 0;
        public int PresentationFps { get { return 0; } }
        public int RefreshRate { get { return 0; } }
        public int VerticalFov = FovDefault;
        /// <summary>
        /// Percent. Load, Validate and Save compare it with FovMax (100) to decide whether it is
        /// the default, and Save writes a V4 or V5 display record only when it differs.
        /// </summary>
        public int CrosshairSize = 100;
        public int WeaponFov = 100;
        /// <summary>
        /// Zero means that weapon FOV is stored as the WeaponFov percentage. A non-zero value in
        /// degrees selects the V5 display record and must be between FovMin and FovMax.
        /// </summary>
        public int WeaponFovDegrees = 0;
        public int MapMakerAlive = MapMakerAliveDefault;
        public string FrameCap { get { return "60"; } }
        public string Device {
            // Reads and writes the Player 1 profile inside document directly, so a change here is
            // saved with the JSON. It assumes ReadController has run, which Load always does.
            get { return Convert.ToString(controller["device"], CultureInfo.InvariantCulture); }
            set { controller["device"] = value; }
        }
        public string PlayerDevice(int player) {
            // A player with no profile defaults to "gamepad:N" for its own index. Stored "xinput:"
            // prefixes are rewritten to "gamepad:", so "xinput:1" is returned as "gamepad:1". Only
            // player 0 may use "keyboard", and any other value stops with an error.
            Core.Require(player >= 0 && player < 4, "Invalid local player.");
            Dictionary<string, object> profile = PlayerProfile(player, false);
            object raw;
            string value = profile != null && profile.TryGetValue("device", out raw) ? Convert.ToString(raw, CultureInfo.InvariantCulture).Replace("xinput:", "gamepad:") : "gamepad:" + player;
            Core.Require(value == "none" || (player == 0 && value == "keyboard") || new[] { "gamepad:0", "gamepad:1", "gamepad:2", "gamepad:3" }.Contains(value), "Player " + (player + 1) + " has an unsupported input device. No settings were changed.");
            return value;
        }
        Dictionary<string, object> PlayerProfile(int player, bool create) {
            // The profiles are copied into a list, so a newly created profile must be written back
            // as a new array at the end.
            var profiles = ((IEnumerable)document["controllers"]).Cast<object>().ToList();
            Dictionary<string, object> result = null;
            int index = 0;
            foreach (object raw in profiles) {
                var profile = Map(raw);
                object value;
                // "port" is 1-based; without it the profile's list position is used. For example,
                // an entry with port 3 maps to player 2, and the second entry with no port maps to
                // player 1. Out-of-range ports and two profiles for one player both throw.
                int currentPlayer = profile.TryGetValue("port", out value) ? Convert.ToInt32(value) - 1 : index;
                Core.Require(currentPlayer >= 0 && currentPlayer < 4, "Local player ports must be between 1 and 4.");
                if (currentPlayer == player) {
                    Core.Require(result == null, "Duplicate local player profiles.");
                    result = profile;
                }
                index++;
            }
            if (result == null && create) {
                // New profiles start with no device; callers such as SetPlayerDevices and
                // SetControllerDeadzone fill in the field they need.
                result = new Dictionary<string, object> { { "port", player + 1 }, { "device", "none" } };
                profiles.Add(result);
                // This replaces the controllers value with a new array holding the same
                // dictionaries, so the controller and bindings references stay valid.
                document["controllers"] = profiles.ToArray();
            }
            return result;
        }
        public void SetPlayerDevices(string[] devices) {
            // All four choices are checked before anything is written: each must be a supported
            // device, keyboard is allowed only for Player 1, each gamepad may be used once, and
            // Player 1 cannot be "none".
            Core.Require(devices != null && devices.Length == 4, "Choose devices for all four players.");
            var used = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < 4; i++) {
                string value = devices[i];
                Core.Require(value == "none" || (i == 0 && value == "keyboard") || new[] { "gamepad:0", "gamepad:1", "gamepad:2", "gamepad:3" }.Contains(value), "Choose a supported player device.");
                // HashSet.Add returns false for a device already taken, so "none" may repeat while
                // a gamepad may not.
                Core.Require(value == "none" || used.Add(value), "Each controller can be assigned to only one player.");
            }
            Core.Require(devices[0] != "none", "Player 1 needs an input device.");
            // The first pass runs the port and duplicate checks on every profile without creating
            // anything. A bad document therefore throws before the second pass adds profiles or
            // changes devices.
            for (int i = 0; i < 4; i++) PlayerProfile(i, false);
            for (int i = 0; i < 4; i++) PlayerProfile(i, true)["device"] = devices[i];
        }
        static Dictionary<string, object> Map(object value) {
            // The JSON reader represents objects as Dictionary<string, object>, so any other
            // shape, including null, is rejected with a single error message.
            var result = value as Dictionary<string, object>;
            Core.Require(result != null, "Settings contain an invalid object.");
            return result;
        }
        static byte[] Read(string path) {
            // A missing file returns null rather than throwing, and every caller treats null as
            // "no file". Files over 1 MiB throw before any bytes are read.
            if (!File.Exists(path)) return null;
            Core.Require(new FileInfo(path).Length <= 1024 * 1024, "Settings file exceeds 1 MiB.");
            return File.ReadAllBytes(path);
        }
        static string Text(byte[] bytes) {
            // Null becomes an empty string, which the record parsers read as "not present".
            // Leading byte-order-mark characters are stripped so that the header regexes anchored
            // at \A still match.
            return bytes == null ? "" : Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        }
        static string DefaultControls() {
            // The default controls come from an embedded resource; they are used for a missing
            // controls file, for the weapon-slot list and by ResetControls.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-controls-default.json")) using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
        /// <summary>
        /// Every parse failure goes through Core.Require or throws during parsing before the object
        /// is returned, so a bad file aborts the load and nothing is written. inheritedRuntime is a
        /// path to read only when this root has no runtime file of its own.
        /// </summary>
        public static GameSettings Load(string root, string inheritedRuntime) {
            GameSettings settings = new GameSettings(root);
            string manifestPath = Core.PathIn(root, LauncherPlatform.ManifestPath(root));
            // An older manifest naming "gl" sets the starting renderer. A valid launcher.renderer
            // value in the controls JSON, read later, overrides it.
            if (File.Exists(manifestPath) && Json.String(Json.Object(Text(Read(manifestPath))), "renderer") == "gl") settings.Renderer = "opengl";
            string[] files = settings.Files;
            foreach (string file in files) settings.originals[file] = Read(Core.PathIn(root, file));
            // A missing controls file falls back to the embedded defaults while originals keeps
            // null for it, so Save treats the file as new and a rollback deletes it.
            settings.document = Json.Object(settings.originals[files[0]] == null ? DefaultControls() : Text(settings.originals[files[0]]));
            settings.ReadController();
            if (Text(settings.originals[files[3]]).Length > 0) {
                // The record is a header, a 0/1 enabled flag and 1 to 20 digits, with only
                // whitespace between and after. A stored ID of "0" means no ID and loads as an
                // empty string, which Validate accepts only while presence is disabled.
                Match discord = Regex.Match(Text(settings.originals[files[3]]), "\\ATSFP_DISCORD_V1\\s+([01])\\s+([0-9]{1,20})\\s*\\z");
                Core.Require(discord.Success, "Discord settings are invalid. No settings were changed.");
                settings.DiscordEnabled = discord.Groups[1].Value == "1";
                settings.DiscordApplicationId = discord.Groups[2].Value == "0" ? "" : discord.Groups[2].Value;
            }
            object value;
            if (settings.document.TryGetValue("developer_tools_enabled", out value)) {
                Core.Require(value is bool, "Developer Tools enabled must be true or false. No settings were changed.");
                settings.DeveloperToolsEnabled = (bool)value;
            }
            if (settings.document.TryGetValue("launcher", out value)) {
                Dictionary<string, object> launcher = Map(value);
                // An unknown or non-string renderer value is silently ignored, unlike the other
                // launcher keys, which stop the load when their type is wrong.
                if (launcher.TryGetValue("renderer", out value) && value is string && Renderers.Contains((string)value)) settings.Renderer = (string)value;
                if (launcher.TryGetValue("language_pack", out value)) { Core.Require(value is string, "Language pack must be a language code. No settings were changed."); settings.LanguagePack = (string)value; }
                if (launcher.TryGetValue("enhanced_textures", out value)) { Core.Require(value is bool, "Enhanced textures must be true or false. No settings were changed."); settings.EnhancedTextures = (bool)value; }
                if (launcher.TryGetValue("skip_startup_splashes", out value)) { Core.Require(value is bool, "Skip startup splash screens must be true or false. No settings were changed."); settings.SkipStartupSplashes = (bool)value; }
                settings.MapMakerLimits = LauncherFlag(launcher, "mapmaker_limits", "Raised MapMaker limits");
                settings.MapMakerOverlap = LauncherFlag(launcher, "mapmaker_overlap", "Overlapping MapMaker tiles");
                settings.MapMakerStackItems = LauncherFlag(launcher, "mapmaker_stack_items", "Stacked MapMaker items");
                if (launcher.TryGetValue("mapmaker_alive", out value)) {
                    // Only int or long values between 1 and 64 pass, so a fractional number or a
                    // string is rejected rather than rounded.
                    Core.Require((value is int || value is long) && Convert.ToInt64(value) >= MapMakerAliveMin && Convert.ToInt64(value) <= MapMakerAliveMax, "MapMaker characters alive at once must be a whole number from 1 to 64. No settings were changed.");
                    settings.MapMakerAlive = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }
            object debug;
            if (settings.document.TryGetValue("debug", out debug) && Map(debug).TryGetValue("show_counter", out value)) {
                Core.Require(value is bool, "FPS / Ping must be true or false. No settings were changed.");
                settings.ShowCounter = (bool)value;
            }
            object mouse;
            if (settings.document.TryGetValue("mouse", out mouse)) {
                Dictionary<string, object> values = Map(mouse);
                // The mouse values are converted without a type check, and Validate later enforces
                // the sensitivity range of 0.001 to 10.
                if (values.TryGetValue("sensitivity", out value)) settings.Sensitivity = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (values.TryGetValue("enabled", out value)) settings.MouseEnabled = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                if (values.TryGetValue("invert_y", out value)) settings.InvertY = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            // When auto resolution is available, it becomes the starting size, so a missing
            // display file means automatic. Otherwise Width and Height stay at zero unless the
            // display file sets them.
            if (settings.CanAutoResolution) settings.Width = settings.Height = 1;
            string display = Text(settings.originals[files[1]]);
            if (display.Length > 0) {
                    // The display record has five forms. V1 is "W H", V2 adds the vertical FOV,
                    // and V3 adds the weapon percentage. V4 is "W H fov weapon% extra crosshair".
                    // V5 is "W H fov weaponDegrees crosshair", where the crosshair value fills the
                    // group named extra because the optional groups fill in order.
                    Match match = Regex.Match(display, @"^\s*TSFP_DISPLAY_V(?<version>[12345])\s+(\d+)\s+(\d+)(?:\s+(?<fov>\d+))?(?:\s+(?<weapon>\d+))?(?:\s+(?<extra>\d+))?(?:\s+(?<crosshair>\d+))?\s*$");
                    // Each version must have exactly its own fields. "fov" is present from V2 on,
                    // "weapon" from V3 on and "extra" from V4 on, and only V4 fills the group
                    // named crosshair. A V2 record with a weapon field is therefore rejected.
                    Core.Require(match.Success && (match.Groups["version"].Value != "1") == match.Groups["fov"].Success && (int.Parse(match.Groups["version"].Value) >= 3) == match.Groups["weapon"].Success && (int.Parse(match.Groups["version"].Value) >= 4) == match.Groups["extra"].Success && (match.Groups["version"].Value == "4") == match.Groups["crosshair"].Success, "The display settings file is invalid. No settings were changed.");
                    if (match.Groups["fov"].Success) settings.VerticalFov = int.Parse(match.Groups["fov"].Value, CultureInfo.InvariantCulture);
                    if (match.Groups["weapon"].Success) {
                        int weapon = int.Parse(match.Groups["weapon"].Value, CultureInfo.InvariantCulture);
                        // V5 stores weapon FOV in degrees and older versions store a percentage.
                        // For example, "TSFP_DISPLAY_V5 1920 1080 70 60 100" gives a vertical FOV
                        // of 70, weapon FOV of 60 degrees and crosshair 100.
                        if (match.Groups["version"].Value == "5") settings.WeaponFovDegrees = weapon; else settings.WeaponFov = weapon;
                    }
                    if (match.Groups["version"].Value == "4") {
                        int extra = int.Parse(match.Groups["extra"].Value, CultureInfo.InvariantCulture);
                        // The V4 extra field is checked to be 50 to 100 in steps of five, and its
                        // value is then discarded. Save always writes FovMax in that position.
                        Core.Require(extra >= 50 && extra <= FovMax && extra % 5 == 0, "The display settings file is invalid.");
                    }
                    if (match.Groups["crosshair"].Success) settings.CrosshairSize = int.Parse(match.Groups["crosshair"].Value, CultureInfo.InvariantCulture);
                    if (match.Groups["version"].Value == "5") {
                        settings.CrosshairSize = int.Parse(match.Groups["extra"].Value, CultureInfo.InvariantCulture);
                        Core.Require(settings.WeaponFovDegrees >= FovMin && settings.WeaponFovDegrees <= FovMax, "Weapon FOV must be between " + FovMin + " and " + FovMax + " degrees.");
                    }
                    // .NET numbers unnamed groups before named ones, so groups 1 and 2 are the
                    // width and height even though the named version group appears first in the
                    // pattern.
                    settings.Width = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    settings.Height = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                string frameRate = Text(settings.originals[files[4]]);
                if (frameRate.Length > 0) {
                    // 144 is accepted on read but mapped to 120 just below, so "TSFP_FRAME_RATE_V1
                    // 144" loads as 120 and is saved back as 120, one of the NativeFrameRates
                    // choices.
                    Match match = Regex.Match(frameRate, @"\ATSFP_FRAME_RATE_V1\s+(0|120|144|180|240)\s*\z");
                    Core.Require(match.Success, "Frame-rate settings are invalid. No settings were changed.");
                    settings.NativeFps = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (settings.NativeFps == 144) settings.NativeFps = 120;
                }
                string audio = Text(settings.originals[files[5]]);
                if (audio.Length > 0) {
                    // V1 carries only the enhanced-audio flag, and the other four options keep
                    // their defaults of true. V2 adds four flags for spatial, extended gunfire,
                    // environmental and ambient audio. AudioPreference writes V1 whenever all four
                    // are true, so the two forms round-trip.
                    bool v2 = audio.TrimStart().StartsWith("TSFP_AUDIO_V2", StringComparison.Ordinal);
                    Match match = Regex.Match(audio, v2 ? @"\A\s*TSFP_AUDIO_V2\s+([01])\s+([01])\s+([01])\s+([01])\s+([01])\s*\z" : @"\A\s*TSFP_AUDIO_V1\s+([01])\s*\z");
                    Core.Require(match.Success, "Enhanced Audio settings are invalid. No settings were changed.");
                    settings.EnhancedAudio = match.Groups[1].Value == "1";
                    if (v2) {
                        settings.SpatialAudio = match.Groups[2].Value == "1";
                        settings.ExtendedGunfire = match.Groups[3].Value == "1";
                        settings.EnvironmentalAudio = match.Groups[4].Value == "1";
                        settings.AmbientAudio = match.Groups[5].Value == "1";
                    }
                }
                byte[] volumes = settings.originals[files[7]];
                if (volumes != null) {
                    // The explicit whitespace class stands in for \s, which in .NET also matches
                    // Unicode spaces. The text is decoded without Text, so a leading byte-order
                    // mark makes the match fail.
                    string ws = @"[ \t\r\n\f\v]";
                    // The pattern allows 0 to 100 with no leading zeros: "07" and "101" are both
                    // rejected.
                    string number = @"(0|[1-9][0-9]?|100)";
                    string text = Encoding.UTF8.GetString(volumes);
                    bool v2 = text.TrimStart(' ', '\t', '\r', '\n', '\f', '\v').StartsWith("TSFP_AUDIO_MIX_V2", StringComparison.Ordinal);
                    // Six volumes follow the header. V2 adds a 0/1 dialogue-focus flag and an
                    // impact range from 0 to 2; for example, "TSFP_AUDIO_MIX_V2 100 80 60 100 100
                    // 100 1 2" turns dialogue focus on and sets ImpactRange to 2.
                    Match match = Regex.Match(text, @"\A" + ws + @"*TSFP_AUDIO_MIX_V" + (v2 ? "2" : "1") + string.Concat(Enumerable.Repeat(ws + "+" + number, 6)) + (v2 ? ws + @"+([01])" + ws + @"+([012])" : "") + ws + @"*\z");
                    Core.Require(volumes.Length < 255 && match.Success, "Audio volume settings are invalid. No settings were changed.");
                    for (int i = 0; i < 6; i++) settings.AudioVolumes[i] = int.Parse(match.Groups[i + 1].Value, CultureInfo.InvariantCulture);
                    if (v2) {
                        settings.DialogueFocus = match.Groups[7].Value == "1";
                        settings.ImpactRange = int.Parse(match.Groups[8].Value, CultureInfo.InvariantCulture);
                    }
                }
                // This record is read after the JSON launcher section, so its value overrides any
                // launcher.enhanced_textures value.
                string textures = Text(settings.originals[files[8]]);
                if (textures.Length > 0) {
                    Match match = Regex.Match(textures, "\\ATSFP_TEXTURES_V1\\s+([01])\\s*\\z");
                    Core.Require(match.Success, "Enhanced textures settings are invalid. No settings were changed.");
                    settings.EnhancedTextures = match.Groups[1].Value == "1";
                }
                settings.runtime = Text(settings.originals[files[2]]);
                // The inherited runtime text seeds the values, but originals keeps null for this
                // path. Save therefore creates the file, and a failed save deletes it again.
                if (settings.originals[files[2]] == null && !string.IsNullOrEmpty(inheritedRuntime)) {
                    settings.runtime = Text(Read(inheritedRuntime));
                }
                // Missing keys fall back to the defaults given here. A non-numeric, non-boolean
                // value makes Number throw, which aborts the load.
                Dictionary<string, string> runtimeValues = ParseRuntime(settings.runtime);
                settings.Scale = Number(runtimeValues, "resolution_scale", 1);
                settings.Anisotropy = Number(runtimeValues, "anisotropy", 1);
                settings.Smaa = Number(runtimeValues, "smaa", 0) != 0;
                settings.Fullscreen = Number(runtimeValues, "fullscreen", 0) != 0;
                settings.Vrr = Number(runtimeValues, "vrr", 1) != 0;
                settings.VSync = Number(runtimeValues, "vsync", 0) != 0;
                settings.FpsOverlay = Number(runtimeValues, "fps_overlay", 0) != 0;
                string graphics = Text(settings.originals[files[6]]);
                if (graphics.Length > 0) {
                    // Unlike the audio records, the version test here does not trim, so the header
                    // must be the first character. V1 gets a Supersampling of 0 below, and V2
                    // appends a supersampling level from 0 to 3.
                    bool v2 = graphics.StartsWith("TSFP_GRAPHICS_V2", StringComparison.Ordinal);
                    // The fields are MSAA samples, edge smoothing 0/1, anisotropy from 1 to 16,
                    // ambient occlusion 0/1 and the shader-cache flag. For example,
                    // "TSFP_GRAPHICS_V1 4 0 16 1 1" gives 4× MSAA, 16× anisotropy, ambient
                    // occlusion on and the shader cache on.
                    Match match = Regex.Match(graphics, "\\ATSFP_GRAPHICS_V" + (v2 ? "2" : "1") + @"\s+(1|2|4|8)\s+([01])\s+([1-9]|1[0-6])\s+([01])\s+([01])" + (v2 ? @"\s+([0-3])" : "") + @"\s*\z");
                    Core.Require(match.Success, "Graphics settings are invalid. No settings were changed.");
                    settings.Msaa = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    settings.EdgeSmoothing = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                    settings.Anisotropy = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                    settings.AmbientOcclusion = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
                    settings.ShaderCache = match.Groups[5].Value == "1";
                    settings.Supersampling = v2 ? int.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture) : 0;
                }
                // Loading mode skips the checks tied to the installed build, so files written for
                // a newer build still load. It still enforces ranges and calls Binding on every
                // action.
                settings.Validate(true);
                return settings;
        }
        void ReadController() {
            object value;
            // The first controller profile with port 1 is Player 1; without a port, the first
            // entry in the list is Player 1. Two matches throw, so the controller and bindings
            // references always point at a single profile.
            Core.Require(document.TryGetValue("controllers", out value) && value is IEnumerable, "Controls file has no controller profiles.");
            int index = 0;
            foreach (object raw in (IEnumerable)value) {
                Dictionary<string, object> profile = Map(raw);
                object port;
                if ((profile.TryGetValue("port", out port) && Convert.ToInt32(port) == 1) || (!profile.ContainsKey("port") && index == 0)) {
                    Core.Require(controller == null, "Controls file contains duplicate Player 1 profiles.");
                    controller = profile;
                }
                index++;
            }
            Core.Require(controller != null, "Controls file has no Player 1 profile.");
            // A missing device or bindings entry is added into the profile itself, so it becomes
            // part of the JSON that Save writes.
            if (!controller.ContainsKey("device")) controller["device"] = "keyboard";
            if (!controller.TryGetValue("bindings", out value)) controller["bindings"] = value = new Dictionary<string, object>();
            bindings = Map(value);
            MigrateWeaponSlots();
        }
        void MigrateWeaponSlots() {
            // The digit-key defaults below apply only to keyboard users; gamepad profiles are left
            // unchanged.
            if (Device != "keyboard") return;
            // This runs only when no weapon-slot binding exists yet. The black action (index 4),
            // if bound only to key 50 ("2"), moves to 88 ("X"), and the white action (index 5), if
            // bound only to key 49 ("1"), moves to 90 ("Z"). A move that would conflict leaves the
            // action unbound. This frees the digits that the next loop gives to the weapon slots.
            if (!bindings.ContainsKey("weapon_slot_1")) {
                foreach (int action in new[] { 4, 5 }) {
                    string[] bound = Binding(action).Where(k => k != "none").ToArray();
                    if (bound.Length == 1 && KeyCode(bound[0]) == (action == 4 ? 50 : 49)) {
                        int key = action == 4 ? 88 : 90;
                        bindings[Actions[action]] = Conflict(action, key) < 0 ? "key:#" + key : "none";
                    }
                }
            }
            for (int i = PadActions.Length; i < Actions.Length; i++) {
                if (bindings.ContainsKey(Actions[i])) continue;
                int slot = i - PadActions.Length;
                // Each action added after the pad actions that has no binding gets a default.
                // developer_tools gets 112 (F1). Offsets 0 to 8 get 49 to 57 ("1" to "9"), offset
                // 9 gets 48 ("0"), and later offsets get no key. For example, the first weapon
                // slot sits at offset 0 and gets "key:#49". A default key already used elsewhere
                // leaves the action unbound.
                int key = Actions[i] == "developer_tools" ? 112 : slot < 9 ? 49 + slot : slot == 9 ? 48 : 0;
                bindings[Actions[i]] = key != 0 && Conflict(i, key) < 0 ? "key:#" + key : "none";
            }
        }
        public int ControllerDeadzone(int player, bool aim) {
            Dictionary<string, object> profile = PlayerProfile(player, false);
            object value;
            int raw;
            // A per-stick "aim_deadzone" or "move_deadzone" value within 0 to 32767 wins.
            // Otherwise the single "deadzone" value is used, clamped to that range, and a missing
            // or unparsable value gives 7849.
            if (profile != null && profile.TryGetValue(aim ? "aim_deadzone" : "move_deadzone", out value) && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out raw) && raw >= 0 && raw <= 32767) return raw;
            if (profile != null && profile.TryGetValue("deadzone", out value) && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out raw)) return Math.Max(0, Math.Min(32767, raw));
            return 7849;
        }
        public void SetControllerDeadzone(int player, bool aim, int raw) {
            Core.Require(raw >= 0 && raw <= 32767, "Deadzone must be between 0% and 100%.");
            // This creates a profile with device "none" for a player who has none, so that the
            // deadzone is stored.
            PlayerProfile(player, true)[aim ? "aim_deadzone" : "move_deadzone"] = raw;
        }
        public static int CaptureKey(int key) {
            // Collapses the left and right Shift, Ctrl and Alt codes (160 to 165) into the generic
            // 16, 17 and 18, so 162 becomes 17. This means a captured key matches bindings stored
            // with either form.
            switch (key) { case 160: case 161: return 16; case 162: case 163: return 17; case 164: case 165: return 18; default: return key; }
        }
        /// <summary>
        /// These wheel codes share their values with F23 and F24 in KeyCode's F-key range (111 + 23
        /// = 134). BindingLabel checks the wheel cases first, so 134 and 135 always display as the
        /// wheel.
        /// </summary>
        public const int WheelUpKey = 134;
        public const int WheelDownKey = 135;
        public static string BindingLabel(string token) {
            if (string.IsNullOrEmpty(token) || token == "none") return "Unbound";
            int key = KeyCode(token);
            switch (key) { case 1: return "Mouse 1"; case 2: return "Mouse 2"; case 4: return "Mouse 3"; case 5: return "Mouse 4"; case 6: return "Mouse 5"; case 8: return "Backspace"; case 13: return "Enter"; case 16: return "Shift"; case 17: return "Ctrl"; case 18: return "Alt"; case 27: return "Escape"; case 32: return "Space"; case WheelUpKey: return "Wheel up"; case WheelDownKey: return "Wheel down"; }
            // Codes 48 to 57 and 65 to 90 are shown as their ASCII character, so "key:#65" shows
            // "A". Codes 112 upward show as F-keys, so "key:#113" shows "F2".
            if ((key >= 48 && key <= 57) || (key >= 65 && key <= 90)) return ((char)key).ToString();
            if (key >= 112 && key <= WheelDownKey) return "F" + (key - 111);
            // A token that resolves to no known label is shown as its text after "key:". A token
            // without that prefix is shown unchanged.
            return token.StartsWith("key:", StringComparison.OrdinalIgnoreCase) ? token.Substring(4) : token;
        }
        public static bool KeyAllowed(int key) {
            // Rejects codes outside 0 to 255, 113 (F2 in KeyCode's numbering), 120 to 123 (F9 to
            // F12), and 91 and 92. Key 0 passes, and Assign treats it as a request to clear a
            // slot.
            return !(key < 0 || key > 255 || key == 113 || (key >= 120 && key <= 123) || key == 91 || key == 92);
        }
        public static int KeyCode(string token) {
            // Tokens without the "key:" prefix resolve to 0, which Conflict and Assign never treat
            // as a key.
            if (!token.StartsWith("key:", StringComparison.OrdinalIgnoreCase)) return 0;
            string name = token.Substring(4);
            int value;
            if (name.StartsWith("#") && int.TryParse(name.Substring(1), out value)) return value;
            // "key:#N" gives N directly, and a single letter or digit gives its uppercase
            // character code, so "key:a" gives 65. Named keys come from the table, and "F1" to
            // "F24" give 112 to 135, so "key:f5" gives 116.
            if (name.Length == 1 && char.IsLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
            var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
                { "LBUTTON", 1 }, { "RBUTTON", 2 }, { "MBUTTON", 4 }, { "XBUTTON1", 5 }, { "XBUTTON2", 6 },
                { "UP", 38 }, { "DOWN", 40 }, { "LEFT", 37 }, { "RIGHT", 39 }, { "RETURN", 13 }, { "ENTER", 13 },
                { "BACK", 8 }, { "BACKSPACE", 8 }, { "SPACE", 32 }, { "TAB", 9 }, { "ESCAPE", 27 },
                { "SHIFT", 16 }, { "CTRL", 17 }, { "CONTROL", 17 }, { "ALT", 18 }, { "LSHIFT", 160 }, { "RSHIFT", 161 }, { "LCTRL", 162 }, { "RCTRL", 163 }, { "LALT", 164 }, { "RALT", 165 }, { "CAPSLOCK", 20 },
                { "INSERT", 45 }, { "DELETE", 46 }, { "HOME", 36 }, { "END", 35 }, { "PAGEUP", 33 }, { "PAGEDOWN", 34 } };
            if (names.TryGetValue(name, out value)) return value;
            if (name.StartsWith("F", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.Substring(1), out value) && value >= 1 && value <= 24) return 111 + value;
            return 0;
        }
        public int Conflict(int action, int key) {
            // Returns the index of the first other action with either slot on this key, or -1 if
            // none. Key 0 never conflicts. The action's own slots are skipped, so re-binding a key
            // to the same action is never reported as a clash.
            for (int i = 0; i < Actions.Length; i++) if (i != action && Binding(i).Any(t => KeyCode(t) == key && key != 0)) return i;
            return -1;
        }
        public void Assign(int action, int slot, int key, bool move) {
            // Fails for an out-of-range action or slot, or for a reserved key. Without move, a key
            // held by another action also fails.
            Core.Require(action >= 0 && action < Actions.Length && slot >= 0 && slot < BindingSlots && KeyAllowed(key), "That key is reserved by the game. Choose another key.");
            Core.Require(move || Conflict(action, key) < 0, "This key is already assigned to another action.");
            // With move, the key is first removed from every slot of every action, including the
            // target action's other slot. For example, if key 70 is on action 2, slot 0, then
            // Assign(9, 1, 70, true) leaves action 2, slot 0 at "none" and sets action 9, slot 1
            // to "key:#70".
            if (key != 0) {
                for (int i = 0; i < Actions.Length; i++) {
                    string[] current = Binding(i);
                    bool changed = false;
                    for (int s = 0; s < BindingSlots; s++)
                        if (KeyCode(current[s]) == key) { current[s] = "none"; changed = true; }
                    if (changed) bindings[Actions[i]] = current;
                }
            }
            // The target is re-read after the clearing loop so it reflects any slot just cleared.
            // Its value is always written back as a two-element array, replacing a single-string
            // form.
            string[] values = Binding(action);
            values[slot] = key == 0 ? "none" : "key:#" + key;
            bindings[Actions[action]] = values;
        }
        public void ResetControls() {
            // Only the first default profile's bindings are used. They replace Player 1's map and
            // are re-linked into controller, so that both fields and document see them. The mouse
            // fields return to their declared defaults; other players' profiles and
            // DeveloperToolsEnabled are left unchanged.
            var defaults = Json.Object(DefaultControls());
            foreach (object raw in (IEnumerable)defaults["controllers"]) {
                bindings = Map(Map(raw)["bindings"]);
                break;
            }
            controller["bindings"] = bindings;
            Device = "keyboard"; Sensitivity = 0.1; MouseEnabled = true; InvertY = false;
        }
        public static Dictionary<string, string> ParseRuntime(string text) {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in text.Split('\n')) {
                // Each line must be "key = value". Trailing spaces and a comment starting with #
                // or ; are dropped, and \r is excluded from the value so CRLF files parse. For
                // example, "vsync = 1 ; comment" gives vsync = "1". Non-matching lines are
                // ignored, keys compare without case, and a later duplicate wins.
                Match match = Regex.Match(line, @"^\s*([a-zA-Z_]+)\s*=\s*([^#;\r]*?)\s*(?:[#;].*)?$");
                if (match.Success) result[match.Groups[1].Value] = match.Groups[2].Value;
            }
            return result;
        }
        static int Number(Dictionary<string, string> values, string key, int fallback) {
            // A missing key returns the fallback, and integers parse directly. The lower-case
            // words "true", "on" and "yes" give 1, and "false", "off" and "no" give 0, so "on"
            // gives 1. Anything else throws InvalidDataException, which stops Load.
            string raw; if (!values.TryGetValue(key, out raw)) return fallback;
            int value; if (int.TryParse(raw, out value)) return value;
            if (raw == "true" || raw == "on" || raw == "yes") return 1;
            if (raw == "false" || raw == "off" || raw == "no") return 0;
            throw new InvalidDataException("Invalid runtime setting: " + key);
        }
        public void Validate(bool loading = false) {
            Core.Require(Renderers.Contains(Renderer), "Choose Vulkan or OpenGL.");
            Core.Require(LanguagePacks.Contains(LanguagePack), "Choose a supported game language pack.");
            // The checks that depend on the installed build use "loading ||", so Load accepts
            // values from a newer build, while Save and StartInfo enforce them.
            Core.Require(loading || LanguagePack == "en" || CanSelectLanguagePack, "Update the game to a release with language-pack support before selecting another language.");
            Core.Require(NativeFrameRates.Contains(NativeFps), "Choose 60 FPS (Original), 120 FPS (Beta), 180 FPS (Beta), or 240 FPS (Beta).");
            Core.Require(MapMakerAlive >= MapMakerAliveMin && MapMakerAlive <= MapMakerAliveMax, "MapMaker characters alive at once must be from 1 to 64.");
            ulong applicationId;
            // A disabled integration with an empty ID passes. Any other state needs a 17 to 20
            // digit ID with no leading zero that fits in a ulong, so a 20-digit value above
            // 18446744073709551615 fails.
            Core.Require((!DiscordEnabled && DiscordApplicationId.Length == 0) || (Regex.IsMatch(DiscordApplicationId, "\\A[1-9][0-9]{16,19}\\z") && ulong.TryParse(DiscordApplicationId, out applicationId)), "Enter the public numeric Discord Application ID (17–20 digits), or turn off Rich Presence and clear the ID.");
            Core.Require(!double.IsNaN(Sensitivity) && !double.IsInfinity(Sensitivity) && Sensitivity >= .001 && Sensitivity <= 10, "Mouse sensitivity must be between 0.001 and 10.");
            // This check has no loading exemption, so on an older build a saved custom vertical
            // FOV stops the load itself.
            Core.Require(CanAdjustFov || VerticalFov == FovDefault, "Custom FOV requires a game release newer than v0.2.0-alpha.4. Reset FOV to 55 degrees before saving.");
            Core.Require(loading || CanAdjustCrosshair || CrosshairSize == FovMax, "Crosshair Size requires a newer game build. No settings were changed.");
            Core.Require(loading || CanUseWeaponFovDegrees || WeaponFovDegrees == 0, "Weapon FOV degrees require a newer game build. No settings were changed.");
            Core.Require(CrosshairSize >= 25 && CrosshairSize <= 150 && CrosshairSize % 5 == 0, "Crosshair Size must be 25–150 percent in steps of five.");
            Core.Require(WeaponFovDegrees == 0 || (WeaponFovDegrees >= FovMin && WeaponFovDegrees <= FovMax), "Weapon FOV must be between " + FovMin + " and " + FovMax + " degrees.");
            Core.Require(WeaponFov >= 80 && WeaponFov <= 150 && WeaponFov % 5 == 0, "Weapon FOV must be 80–150 percent in steps of five.");
            Core.Require(VerticalFov >= FovMin && VerticalFov <= FovMax, "Vertical FOV must be between 40 and 100 degrees.");
            Core.Require(loading || Width != 1 || Height != 1 || CanAutoResolution, "Auto resolution requires a newer game build. Choose a manual resolution or update the game.");
            // On load, the 1×1 auto sentinel passes even if this build no longer reports auto
            // support. Every other size must pass SupportsResolution.
            Core.Require((loading && Width == 1 && Height == 1) || SupportsResolution(Width, Height), "Choose a supported landscape resolution from 640×480, with an aspect ratio no wider than 4:1, or 0 × 0 for the console default. Maximum: " + (SupportsExtendedDisplay ? "7680×4320." : "7680×2160 for this game release."));
            Core.Require(Scale >= 1 && Scale <= 8 && Anisotropy >= 1 && Anisotropy <= 16, "A graphics setting is outside the supported range.");
            // Player 1 may still carry the legacy "xinput:" names here, although PlayerDevice
            // shows them as "gamepad:".
            Core.Require(new[] { "keyboard", "none", "gamepad:0", "gamepad:1", "gamepad:2", "gamepad:3", "xinput:0", "xinput:1", "xinput:2", "xinput:3" }.Contains(Device), "Unsupported Player 1 input device.");
            // Calls Binding only for its checks, so a malformed or over-long binding fails
            // validation without changing anything.
            for (int i = 0; i < Actions.Length; i++) Binding(i);
        }
        public string[] Binding(int action) {
            var list = new List<string>();
            object value;
            // A single string becomes one slot and a sequence must contain only strings; any other
            // value throws. For example, "key:#87" becomes ["key:#87", "none"], and a missing
            // action becomes ["none", "none"].
            if (bindings.TryGetValue(Actions[action], out value)) {
                if (value is string) list.Add((string)value);
                else if (value is IEnumerable) foreach (object item in (IEnumerable)value) { Core.Require(item is string, "Invalid binding source."); list.Add((string)item); }
                else throw new InvalidDataException("Invalid binding value.");
            }
            // Up to four entries are tolerated and only the first two are kept, so the result
            // always has exactly BindingSlots entries. The array is new each call, so callers
            // change a copy and write it back.
            Core.Require(list.Count <= 4, "This profile has more than four bindings on an action; it was left unchanged.");
            if (list.Count > BindingSlots) list.RemoveRange(BindingSlots, list.Count - BindingSlots);
            while (list.Count < BindingSlots) list.Add("none");
            return list.ToArray();
        }
        public static bool Running(string root) {
            // Only processes with that name whose main module path matches this root's game
            // executable, ignoring case, count as running.
            bool result = false;
            string executable = Core.PathIn(root, LauncherPlatform.GamePath(root));
            foreach (Process process in Process.GetProcessesByName("futureperfect_recomp")) using (process) {
                try {
                    if (!process.HasExited && string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase)) result = true;
                } catch (InvalidOperationException) {
                } catch (Win32Exception) { result = true; }
            }
            return result;
        }
        static string UpdateRuntime(string text, Dictionary<string, string> values) {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each existing line for a key this method manages is rewritten to "key = value",
            // which also drops any inline comment on that line; all other lines stay as they are.
            // Keys not found are appended, and the text always ends in exactly one newline. For
            // example, "vsync=0 # x" becomes "vsync = 1".
            string result = Regex.Replace(text, @"(?m)^\s*([a-zA-Z_]+)[ \t]*=[^\r\n]*", match => {
                string key = match.Groups[1].Value;
                if (!values.ContainsKey(key)) return match.Value;
                seen.Add(key);
                return key + " = " + values[key];
            });
            foreach (KeyValuePair<string, string> item in values)
                if (!seen.Contains(item.Key)) result += "\n" + item.Key + " = " + item.Value;
            return result.TrimEnd('\r', '\n') + "\n";
        }
        static void Replace(string path, byte[] data, bool backup) {
            // The temporary name is unique and sits next to the target, so the final replace or
            // move stays in one directory. CreateNew refuses to overwrite an existing file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(data, 0, data.Length);
                    // Flush(true) forces the bytes to disk before the swap, so the target never
                    // points at unwritten data.
                    stream.Flush(true);
                }
                // An existing file is swapped in by Core.AtomicReplace, optionally keeping the
                // previous file as ".bak". A new file is moved into place. The finally block
                // removes the temporary file if either step failed.
                if (File.Exists(path)) Core.AtomicReplace(temporary, path, backup ? path + ".bak" : null);
                else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        public int ClearShaderCache() {
            Core.Require(!Running(root), "Close the game before clearing the shader cache from the launcher.");
            // On Windows the cache is under the roaming application-data folder. Elsewhere it is
            // under XDG_CONFIG_HOME, or "~/.config" when that variable is unset or empty.
            string directory = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "xboxrecomp", "shadercache", "45410066")
                : Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is string xdg && xdg.Length > 0 ? xdg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "xboxrecomp", "shadercache", "45410066");
            return ClearShaderCacheDirectory(directory);
        }
        internal static int ClearShaderCacheDirectory(string directory) {
            if (!Directory.Exists(directory)) return 0;
            // A linked top-level folder throws. Linked backend folders and linked files are
            // skipped, so deletion never follows a link out of the cache.
            Core.Require((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0, "Shader cache is a linked folder; it was not cleared.");
            int deleted = 0; bool incomplete = false;
            foreach (string backend in Directory.GetDirectories(directory)) {
                if ((File.GetAttributes(backend) & FileAttributes.ReparsePoint) != 0) continue;
                foreach (string file in Directory.GetFiles(backend)) {
                    string name = Path.GetFileName(file);
                    // Only "pipelines.bin" and names made of 16 hex digits plus ".bin" in each
                    // immediate backend folder are deleted. Other files and deeper folders are
                    // kept.
                    if (name == "pipelines.bin" || Regex.IsMatch(name, "\\A[0-9A-Fa-f]{16}\\.bin\\z")) {
                        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
                        try { File.Delete(file); deleted++; }
                        catch (IOException) { incomplete = true; }
                        catch (UnauthorizedAccessException) { incomplete = true; }
                    }
                }
            }
            // Locked or denied files do not stop the loop. The error is raised only after every
            // other file has been tried, so the deletions already done remain even when this
            // throws.
            Core.Require(!incomplete, "Could not clear some shader cache files. Close other game instances and try again.");
            return deleted;
        }
        string AudioPreference() {
            // When all four sub-options are on, which are their defaults, the short V1 form is
            // written; any other combination needs V2. Load reads both forms back to the same
            // fields.
            if (SpatialAudio && ExtendedGunfire && EnvironmentalAudio && AmbientAudio) return "TSFP_AUDIO_V1 " + (EnhancedAudio ? "1" : "0") + "\n";
            string[] values = {
                EnhancedAudio ? "1" : "0", SpatialAudio ? "1" : "0", ExtendedGunfire ? "1" : "0", EnvironmentalAudio ? "1" : "0", AmbientAudio ? "1" : "0"
            };
            return "TSFP_AUDIO_V2 " + string.Join(" ", values) + "\n";
        }
        public void Save() {
            // Audio ranges, the impact range, graphics values and Validate are all checked before
            // the disk is touched, so a bad value leaves every file unchanged.
            Core.Require(AudioVolumes.All(percent => percent >= 0 && percent <= 100), "Audio volumes must be between 0 and 100 percent. No settings were changed.");
            Core.Require(ImpactRange >= 0 && ImpactRange <= 2, "Choose Original, Reduced, or Night impact range. No settings were changed.");
            Core.Require((new[] { 1, 2, 4, 8 }).Contains(Msaa) && (EdgeSmoothing == 0 || EdgeSmoothing == 1) && Anisotropy >= 1 && Anisotropy <= 16 && (AmbientOcclusion == 0 || AmbientOcclusion == 1) && Supersampling >= 0 && Supersampling <= 3, "Graphics settings are invalid. No settings were changed.");
            Validate();
            Core.Require(!Running(root), "Close the game before saving settings.");
            foreach (string file in Files) {
                string destination = Core.PathIn(root, file);
                // Each file on disk must match its snapshot byte for byte, or be absent when the
                // snapshot is null. This stops a save from overwriting edits made elsewhere since
                // the load.
                byte[] current = Read(destination), original = originals[file];
                string backupPath = Core.PathIn(root, file + ".bak");
                Core.Require(!Directory.Exists(destination), "A settings path is a directory. No settings were saved.");
                Core.Require(
                    (current == null && original == null) || (current != null && original != null && current.SequenceEqual(original)),
                    "Settings changed outside the launcher. Close and reopen Settings before saving.");
                Core.Require(!File.Exists(destination) || (File.GetAttributes(destination) & FileAttributes.ReadOnly) == 0, "A settings file is read-only. No settings were saved.");
            }
            // Keyboard bindings are rewritten to the normalized two-slot form from Binding.
            // Gamepad profiles keep the format they were stored in.
            if (Device == "keyboard") foreach (int action in Enumerable.Range(0, Actions.Length)) bindings[Actions[action]] = Binding(action);
            document["developer_tools_enabled"] = DeveloperToolsEnabled;
                // Sections missing from the document are created before being filled, so a minimal
                // controls file gains "mouse", "launcher" and "debug" objects.
                object mouse;
                if (!document.TryGetValue("mouse", out mouse)) document["mouse"] = mouse = new Dictionary<string, object>();
                Dictionary<string, object> values = Map(mouse);
                values["sensitivity"] = Sensitivity;
                values["enabled"] = MouseEnabled;
                values["invert_y"] = InvertY;
                object launcher;
                if (!document.TryGetValue("launcher", out launcher)) document["launcher"] = launcher = new Dictionary<string, object>();
                Map(launcher)["skip_startup_splashes"] = SkipStartupSplashes;
                Map(launcher)["renderer"] = Renderer;
                Map(launcher)["enhanced_textures"] = EnhancedTextures;
                Map(launcher)["mapmaker_limits"] = MapMakerLimits;
                Map(launcher)["mapmaker_overlap"] = MapMakerOverlap;
                Map(launcher)["mapmaker_stack_items"] = MapMakerStackItems;
                Map(launcher)["mapmaker_alive"] = MapMakerAlive;
                Map(launcher)["language_pack"] = LanguagePack;
                object debug;
                if (!document.TryGetValue("debug", out debug)) document["debug"] = debug = new Dictionary<string, object>();
                Map(debug)["show_counter"] = ShowCounter;
                // Keys that the launcher does not edit are written from the fixed getters on every
                // save. UpdateRuntime keeps all other runtime lines.
                Dictionary<string, string> runtimeValues = new Dictionary<string, string>() { { "resolution_scale", Scale.ToString() }, { "anisotropy", Anisotropy.ToString() }, { "smaa", Smaa ? "1" : "0" }, { "frame_interp", Interpolation.ToString() }, { "fullscreen", Fullscreen ? "1" : "0" }, { "vrr", Vrr ? "1" : "0" }, { "vsync", VSync ? "1" : "0" }, { "fps_overlay", FpsOverlay ? "1" : "0" }, { "frame_cap", FrameCap }, { "frame_target", PresentationFps.ToString() }, { "refresh_rate", RefreshRate.ToString() } };
                // The order must match Files: JSON, display, runtime, Discord, frame rate and
                // audio come first, then graphics, with audio mix and textures appended below. The
                // display header picks the smallest version that can hold the values, so FOV 70
                // with everything else at default writes "TSFP_DISPLAY_V2 1920 1080 70".
                string[] contents = {
                    Json.Encode(document) + "\n", (WeaponFovDegrees != 0 ? "TSFP_DISPLAY_V5 " + Width + " " + Height + " " + VerticalFov + " " + WeaponFovDegrees + " " + CrosshairSize : CrosshairSize != FovMax ? "TSFP_DISPLAY_V4 " + Width + " " + Height + " " + VerticalFov + " " + WeaponFov + " " + FovMax + " " + CrosshairSize : WeaponFov != FovMax ? "TSFP_DISPLAY_V3 " + Width + " " + Height + " " + VerticalFov + " " + WeaponFov : VerticalFov == FovDefault ? "TSFP_DISPLAY_V1 " + Width + " " + Height : "TSFP_DISPLAY_V2 " + Width + " " + Height + " " + VerticalFov) + "\n", UpdateRuntime(runtime, runtimeValues),
                    "TSFP_DISCORD_V1 " + (DiscordEnabled ? "1" : "0") + " " + (DiscordApplicationId.Length == 0 ? "0" : DiscordApplicationId) + "\n",
                    "TSFP_FRAME_RATE_V1 " + NativeFps.ToString(CultureInfo.InvariantCulture) + "\n",
                    AudioPreference(),
                    (Supersampling == 0 ? "TSFP_GRAPHICS_V1 " : "TSFP_GRAPHICS_V2 ") + Msaa.ToString(CultureInfo.InvariantCulture) + " " + EdgeSmoothing.ToString(CultureInfo.InvariantCulture) + " " + Anisotropy.ToString(CultureInfo.InvariantCulture) + " " + AmbientOcclusion.ToString(CultureInfo.InvariantCulture) + " " + (ShaderCache ? "1" : "0") + (Supersampling == 0 ? "" : " " + Supersampling.ToString(CultureInfo.InvariantCulture)) + "\n" };
                {
                    // The V2 mix record is needed only when dialogue focus is on or the impact
                    // range is not Original. Otherwise the V1 form holding the six volumes is
                    // written.
                    bool mixV2 = DialogueFocus || ImpactRange != 0;
                    contents = contents.Concat(new[] { "TSFP_AUDIO_MIX_V" + (mixV2 ? "2" : "1") + " " + string.Join(" ", AudioVolumes.Select(percent => percent.ToString(CultureInfo.InvariantCulture)).ToArray()) + (mixV2 ? " " + (DialogueFocus ? "1" : "0") + " " + ImpactRange.ToString(CultureInfo.InvariantCulture) : "") + "\n" }).ToArray();
                }
                contents = contents.Concat(new[] { "TSFP_TEXTURES_V1 " + (EnhancedTextures ? "1" : "0") + "\n" }).ToArray();
            // written counts the files already replaced. On any failure they are restored in
            // reverse order: a file that did not exist before is deleted, and the others are
            // rewritten from the snapshot without a backup. A failure during the restore stops the
            // rollback and replaces the original exception.
            int written = 0;
            try {
                for (int i = 0; i < Files.Length; i++) { Replace(Core.PathIn(root, Files[i]), Encoding.UTF8.GetBytes(contents[i]), true); written++; }
            } catch {
                for (int i = written - 1; i >= 0; i--) {
                    string destination = Core.PathIn(root, Files[i]);
                    if (originals[Files[i]] == null) File.Delete(destination); else Replace(destination, originals[Files[i]], false);
                }
                throw;
            }
            // The snapshot is refreshed from disk so that the next Save passes its external-change
            // check. runtime takes the text just written, so later updates start from it.
            foreach (string file in Files) originals[file] = Read(Core.PathIn(root, file));
            runtime = contents[2];
        }
        public Dictionary<string, string> MapMakerEnvironment() {
            // Only non-default values are added, so a launch with default MapMaker options sets
            // none of these variables.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (MapMakerLimits) values["TSFP_MAPMAKER_LIMITS"] = "1";
            if (MapMakerOverlap) values["TSFP_MAPMAKER_OVERLAP"] = "1";
            if (MapMakerStackItems) values["TSFP_MAPMAKER_STACK_ITEMS"] = "1";
            if (MapMakerAlive != MapMakerAliveDefault) values["TSFP_MAPMAKER_ALIVE"] = MapMakerAlive.ToString(CultureInfo.InvariantCulture);
            return values;
        }
        public static ProcessStartInfo StartInfo(string root) {
            // This reads the files fresh from disk, so unsaved edits on another instance are not
            // used. It also applies the full, non-loading Validate before launch.
            var settings = Load(root, null); settings.Validate();
            Core.Require(settings.SupportsRenderer(settings.Renderer), "The installed game does not support the selected renderer. Update the game or choose a supported renderer in Settings > Graphics.");
            string saves = SaveLocations.Resolve(root);
            if (settings.LanguagePack != "en") {
                // Each non-English pack needs its localized sound archive. That archive must exist
                // and begin with the four ASCII bytes "P5CK"; any other language code fails at the
                // dictionary lookup.
                string suffix = new Dictionary<string, string> { { "fr", "f" }, { "de", "g" }, { "it", "i" }, { "es", "s" } }[settings.LanguagePack];
                string pack = Core.PathIn(root, LauncherPlatform.Data(root) + "/pak/sounds_" + suffix + ".pak");
                Core.Require(File.Exists(pack), "The selected language pack is missing. Import your complete supported US Xbox game data again, or choose English.");
                using (FileStream stream = File.OpenRead(pack)) { var magic = new byte[4]; Core.Require(stream.Read(magic, 0, 4) == 4 && Encoding.ASCII.GetString(magic) == "P5CK", "The selected language pack is invalid. Import your game data again."); }
            }
            // Output is redirected and no window is created. UseShellExecute must be false for
            // EnvironmentVariables and redirection to take effect.
            string[] files = settings.Files; ProcessStartInfo psi = new ProcessStartInfo(Core.PathIn(root, LauncherPlatform.GamePath(root))) { WorkingDirectory = Core.PathIn(root, "Bin"), UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // EnvironmentVariables starts as a copy of the launcher's environment. Every inherited
            // RECOMP_ or TSFP_ variable is removed first so the parent's values cannot reach the
            // game. The keys are copied to an array because removing entries during enumeration is
            // not allowed.
            foreach (string name in psi.EnvironmentVariables.Keys.Cast<string>().ToArray()) {
                if (name.StartsWith("RECOMP_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("TSFP_", StringComparison.OrdinalIgnoreCase)) psi.EnvironmentVariables.Remove(name);
            }
            // Each value here is a relative path turned into a full path under the root by
            // Core.PathIn. The input and display entries point at Files[0], Files[2] and Files[1].
            foreach (var pair in new Dictionary<string, string>() {
                { "TSFP_CRASH_DIR", "Logs/Crashes" },
                { "RECOMP_GAME_DIR", LauncherPlatform.Data(root) },
                { "RECOMP_SAVE_DIR", LauncherPlatform.Saves(root) },
                { "RECOMP_INPUT_CONFIG", files[0] },
                { "RECOMP_FFMPEG_DIR", "Bin" },
                { "RECOMP_DISPLAY_CONFIG", files[2] },
                { "TSFP_DISPLAY_CONFIG", files[1] },
                { "TSFP_TEXTURE_PACK_DIR", LauncherPlatform.Textures(root) },
                { "TSFP_MUSIC_DIR", LauncherPlatform.Music(root) },
                { "TSFP_ONLINE_SETTINGS", "Settings/pc-online.json" } }) psi.EnvironmentVariables[pair.Key] = Core.PathIn(root, pair.Value);
            // The save folder the player chose, which may lie outside the root.
            psi.EnvironmentVariables["RECOMP_SAVE_DIR"] = saves;
            psi.EnvironmentVariables["TSFP_GAME_UPDATE_NOTICE"] = GameUpdateNotice.Path(root);
            psi.EnvironmentVariables["TSFP_GAME_INSTALLED_VERSION"] = Core.InstalledVersion(root);
            psi.EnvironmentVariables["TSFP_CRASH_EXTENDED"] = CrashReports.ExtendedForNextLaunch ? "1" : "0";
            psi.EnvironmentVariables["RECOMP_D3D8_BACKEND"] = settings.Renderer;
            psi.EnvironmentVariables["TSFP_NATIVE_FPS"] = settings.NativeFps.ToString(CultureInfo.InvariantCulture);
            psi.EnvironmentVariables["TSFP_GAME_LANGUAGE"] = settings.LanguagePack;
            // These frame-pacing values match the constant Interpolation, PresentationFps,
            // FrameCap and RefreshRate getters that Save writes to the runtime file.
            psi.EnvironmentVariables["RECOMP_FRAME_INTERP"] = "1";
            psi.EnvironmentVariables["RECOMP_FRAME_TARGET"] = "0";
            psi.EnvironmentVariables["RECOMP_FPS_CAP"] = "60";
            psi.EnvironmentVariables["RECOMP_REFRESH_RATE"] = "0";
            psi.EnvironmentVariables["RECOMP_TRACE_BUDGET"] = "0";
            psi.EnvironmentVariables["TSFP_DISCORD_CONFIG"] = Core.PathIn(root, files[3]);
            psi.EnvironmentVariables["RECOMP_XMV_PLAY"] = settings.SkipStartupSplashes ? "0" : "1";
            psi.EnvironmentVariables["RECOMP_PC_MOUSE"] = settings.MouseEnabled ? "1" : "0";
            psi.EnvironmentVariables["RECOMP_MOUSE_INVERT_Y"] = settings.InvertY ? "1" : "0";
            // The "R" format with the invariant culture keeps a value such as 0.1 exact and uses a
            // dot as the decimal separator whatever the system locale.
            psi.EnvironmentVariables["RECOMP_MOUSE_SENSITIVITY"] = settings.Sensitivity.ToString("R", CultureInfo.InvariantCulture);
            psi.EnvironmentVariables["TSFP_TEXTURE_MODE"] = settings.EnhancedTextures ? "4k" : "classic";
            // The MapMaker variables are added last, and only for non-default options; an absent
            // variable is left to the game's own default.
            foreach (KeyValuePair<string, string> pair in settings.MapMakerEnvironment()) psi.EnvironmentVariables[pair.Key] = pair.Value;
            return psi;
        }
    }
}
