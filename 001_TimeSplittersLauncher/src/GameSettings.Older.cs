/*
 * Loads, validates, edits and saves the launcher's game settings, which are spread across a JSON
 * controls document and several small versioned text files, and builds the start info for the game
 * process. Load reads every settings file into a byte snapshot, parses each file into public
 * fields or into the live controls document, and ends with a relaxed Validate. Callers then change
 * fields and bindings. Save validates, checks that no file changed on disk since the snapshot,
 * writes every file through a temporary file, and rolls back if any write fails. StartInfo reloads
 * the saved settings and turns them into paths and environment variables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TimeSplitters.Launcher {
 /// <summary>
 /// Instances come only from Load because the constructor is private. The controller and bindings
 /// fields point into document, so any binding edit changes the JSON that Save writes.
 /// </summary>
 public sealed class GameSettings {
  /// <summary>
  /// BindingSlots gives every action exactly two key slots. WheelUpKey and WheelDownKey fall inside
  /// the range that BindingLabel shows as F keys, but its explicit wheel cases are checked first.
  /// </summary>
  public const int BindingSlots = 2, FovDefault = 55, FovMin = 40, FovMax = 100, WheelUpKey = 134, WheelDownKey = 135;
  /// <summary>
  /// Gamepad action names in binding order. PadLabels holds one label per entry in the same order,
  /// and MigrateWeaponSlots reads entries 4 and 5 by position.
  /// </summary>
  static readonly string[] PadActions = new[] { "a", "b", "x", "y", "black", "white", "start", "back", "ltrigger", "rtrigger", "dpad_up", "dpad_down", "dpad_left", "dpad_right", "lstick_up", "lstick_down", "lstick_left", "lstick_right", "lthumb", "rstick_up", "rstick_down", "rstick_left", "rstick_right", "rthumb" };
  static readonly string[] PadLabels = new[] { "Interact / confirm (A)", "Melee / back (B)", "Reload (X)", "Y action", "Black button action", "White button action", "Pause / Start", "Objectives / Back", "Throw grenade", "Fire", "Weapon mode / zoom in", "Grenade type / zoom out", "Previous weapon", "Next weapon", "Move forward", "Move backward", "Strafe left", "Strafe right", "Crouch", "Look up", "Look down", "Look left", "Look right", "Aim" };
  /// <summary>
  /// Actions and Labels are parallel arrays: pad actions, then weapon slots in numeric order, then
  /// the three developer actions. A slot label takes the text after the twelve-character
  /// weapon_slot_ prefix, so weapon_slot_3 becomes Weapon slot 3.
  /// </summary>
  public static readonly string[] Actions = PadActions.Concat(WeaponActions()).Concat(new[] { "developer_tools", "developer_noclip", "developer_freecam" }).ToArray(), Labels = PadLabels.Concat(WeaponActions().Select(k => "Weapon slot " + k.Substring(12))).Concat(new[] { "Developer Tools", "Toggle no-clip", "Toggle free-cam" }).ToArray(), ImpactRangeLabels = new[] { "Original", "Reduced", "Night" }, AudioVolumeLabels = new[] { "Master", "Effects", "Music", "Dialogue", "Ambience", "Movies" }, LanguagePacks = new[] { "en", "fr", "de", "it", "es" }, LanguagePackLabels = new[] { "English", "Français", "Deutsch", "Italiano", "Español" }, NativeFrameRateLabels = new[] { "60 FPS (Original)", "120 FPS (Beta)", "180 FPS (Beta)", "240 FPS (Beta)" };
  /// <summary>
  /// Matched by index with NativeFrameRateLabels; 0 selects the 60 FPS (Original) entry.
  /// </summary>
  public static readonly int[] NativeFrameRates = new[] { 0, 120, 180, 240 };
  /// <summary>
  /// Keeps the weapon_slot_ keys of the first embedded default profile, sorted by their parsed
  /// number so weapon_slot_10 comes after weapon_slot_9 rather than after weapon_slot_1.
  /// </summary>
  static string[] WeaponActions() { var controls = Json.Object(DefaultControls()); var profile = Map(((IEnumerable)controls["controllers"]).Cast<object>().First()); return Map(profile["bindings"]).Keys.Where(k => k.StartsWith("weapon_slot_", StringComparison.Ordinal)).OrderBy(k => int.Parse(k.Substring(12), CultureInfo.InvariantCulture)).ToArray(); }
  readonly string root;
  Dictionary<string, object> document;
  Dictionary<string, object> controller;
  /// <summary>
  /// The controller's own bindings map, shared by reference, so Assign and MigrateWeaponSlots edit
  /// the document directly.
  /// </summary>
  Dictionary<string, object> bindings;
  /// <summary>
  /// Raw runtime text, kept so UpdateRuntime can rewrite only the launcher's keys and leave all
  /// other lines as they are.
  /// </summary>
  string runtime;
  /// <summary>
  /// Bytes of each file as read at Load or after the last Save, or null for a missing file. Save
  /// compares the disk against these bytes and restores from them on failure.
  /// </summary>
  readonly Dictionary<string, byte[]> originals = new Dictionary<string, byte[]>();
  /// <summary>
  /// Load and Save address these by index: 0 controls JSON, 1 display, 2 runtime, 3 Discord, 4
  /// frame rate, 5 audio, 6 graphics, 7 audio mix, 8 textures.
  /// </summary>
  readonly string[] Files;
  public bool DiscordEnabled;
  public string DiscordApplicationId = "100000000000000000";
  public double Sensitivity = 0.1;
  public bool MouseEnabled = true;
  public bool EnhancedTextures, EnhancedAudio, DialogueFocus, SpatialAudio = true, ExtendedGunfire = true, EnvironmentalAudio = true, AmbientAudio = true;
  public int ImpactRange, EdgeSmoothing, AmbientOcclusion;
  public bool ShowCounter;
  public int Supersampling;
  public readonly int[] AudioVolumes = { 100, 100, 100, 100, 100, 100 };
  public int Msaa = 1;
  public bool ShaderCache = true;
  public string LanguagePack = "en";
  public bool Smaa;
  public bool Vrr = true;
  public int VerticalFov = 55, WeaponFov = 100, Scale = 1, Anisotropy = 1;
  /// <summary>
  /// Folds two stored flags into one choice: 0 is off, 1 is FXAA through EdgeSmoothing, and 2 is
  /// SMAA. The getter prefers SMAA, so Smaa true with EdgeSmoothing 1 reads as 2. Choosing 2 clears
  /// EdgeSmoothing.
  /// </summary>
  public int PostAntiAliasing { get { return Smaa ? 2 : EdgeSmoothing; } set { Core.Require(value >= 0 && value <= 2, "Choose Off, FXAA, or SMAA."); Smaa = value == 2; EdgeSmoothing = value == 1 ? 1 : 0; } }
  public bool InvertY, Fullscreen, FpsOverlay, SkipStartupSplashes;
  /// <summary>
  /// A missing manifest allows any language. A manifest that fails to read or parse forbids it.
  /// Otherwise its language_packs flag decides.
  /// </summary>
  public bool CanSelectLanguagePack { get { string path = Core.PathIn(root, LauncherPlatform.ManifestPath(root)); if (!File.Exists(path)) return true; try { return Json.Flag(Json.Object(Text(Read(path))), "language_packs"); } catch { return false; } } }
  public bool DeveloperToolsEnabled;
  public int NativeFps, Width, Height;

  /// <summary>
  /// True when no installed version is recorded or the installed version sorts after
  /// v0.2.0-alpha.4. A version that fails to parse gives false.
  /// </summary>
  bool SupportsExtendedDisplay { get { try { var installed = Core.InstalledVersion(root); return installed.Length == 0 || GameVersion.Parse(installed).CompareTo(GameVersion.Parse("v0.2.0-alpha.4")) > 0; } catch { return false; } } }
  public bool CanAdjustFov { get { return SupportsExtendedDisplay; } }
  /// <summary>
  /// A missing BUILD.json allows auto resolution. If the file is present, it must hold a true
  /// auto_display_resolution entry, and any read or parse error gives false.
  /// </summary>
  public bool CanAutoResolution { get { try { string path = Core.PathIn(root, "BUILD.json"); if (!File.Exists(path)) return true; object value; return Json.Object(Text(Read(path))).TryGetValue("auto_display_resolution", out value) && value is bool && (bool)value; } catch { return false; } } }
  /// <summary>
  /// Height is capped at 2160 unless the release supports extended display, so 3840×2160 passes on
  /// every release and 7680×4320 passes only on newer ones.
  /// </summary>
  public bool SupportsResolution(int width, int height) { return ((width == 1 && height == 1 && CanAutoResolution) || DisplayMode.Valid(width, height)) && (SupportsExtendedDisplay || height <= 2160); }
  /// <summary>
  /// Fixed values. Save writes them to the runtime file, and StartInfo passes the same constants as
  /// environment variables.
  /// </summary>
  public int Interpolation { get { return 1; } }
  public int PresentationFps { get { return 0; } }

  public int RefreshRate { get { return 0; } }
  public string FrameCap { get { return "60"; } }
  public string Device { get { return Convert.ToString(controller["device"], CultureInfo.InvariantCulture); } set { controller["device"] = value; } }

  /// <summary>
  /// Returns the device for local player 0–3. Stored xinput: names read as gamepad:, and a player
  /// without a profile defaults to the gamepad with the same number. Only Player 1 may use the
  /// keyboard, and any other value throws.
  /// </summary>
  public string PlayerDevice(int player) {
   Core.Require(player >= 0 && player < 4, "Invalid local player.");
   var profile = PlayerProfile(player, false); object value;
   string device = profile != null && profile.TryGetValue("device", out value) ? Convert.ToString(value, CultureInfo.InvariantCulture).Replace("xinput:", "gamepad:") : "gamepad:" + player;
   Core.Require(device == "none" || (player == 0 && device == "keyboard") || new[] { "gamepad:0", "gamepad:1", "gamepad:2", "gamepad:3" }.Contains(device), "Player " + (player + 1) + " has an unsupported input device. No settings were changed.");
   return device;
  }

  /// <summary>
  /// Finds a player's profile by its 1-based port, or by its list position when it has no port.
  /// Every profile is checked, so an out-of-range port or a repeated port throws even after the
  /// wanted player has been found. With create set, a missing profile is appended with device none.
  /// </summary>
  Dictionary<string, object> PlayerProfile(int player, bool create) {
   var list = ((IEnumerable)document["controllers"]).Cast<object>().ToList();
   Dictionary<string, object> result = null;
   // Counts every item, so a portless profile that is second in the list is taken as player index
   // 1.
   int files = 0;
   foreach (object item in list) {
    var profile = Map(item); object value;
    int port = profile.TryGetValue("port", out value) ? Convert.ToInt32(value) - 1 : files;
    Core.Require(port >= 0 && port < 4, "Local player ports must be between 1 and 4.");
    if (port == player) { Core.Require(result == null, "Duplicate local player profiles."); result = profile; }
    files++;
   }
   if (result == null && create) {
    result = new Dictionary<string, object> { { "port", player + 1 }, { "device", "none" } };
    // The list is a copy, so the enlarged list must be stored back as an array for the new profile
    // to reach the document.
    list.Add(result); document["controllers"] = list.ToArray();
   }
   return result;
  }

  public void SetPlayerDevices(string[] devices) {
   Core.Require(devices != null && devices.Length == 4, "Choose devices for all four players.");
   var seen = new HashSet<string>(StringComparer.Ordinal);
   // Each device must be allowed for its slot, and a device other than none may appear only once;
   // repeated none entries are fine.
   for (int player = 0; player < 4; player++) { string device = devices[player]; Core.Require(device == "none" || (player == 0 && device == "keyboard") || new[] { "gamepad:0", "gamepad:1", "gamepad:2", "gamepad:3" }.Contains(device), "Choose a supported player device."); Core.Require(device == "none" || seen.Add(device), "Each controller can be assigned to only one player."); }
   Core.Require(devices[0] != "none", "Player 1 needs an input device.");
   // A read-only pass runs all of PlayerProfile's checks first, so a malformed controllers list
   // throws before any profile is created or changed.
   for (int player = 0; player < 4; player++) PlayerProfile(player, false);
   for (int player = 0; player < 4; player++) PlayerProfile(player, true)["device"] = devices[player];
  }

  GameSettings(string path) { root = Path.GetFullPath(path); Files = LauncherPlatform.Settings(root); }
  /// <summary>
  /// Casts a parsed JSON value to an object map and throws the settings error when it is anything
  /// else.
  /// </summary>
  static Dictionary<string, object> Map(object value) { var dictionary = value as Dictionary<string, object>; Core.Require(dictionary != null, "Settings contain an invalid object."); return dictionary; }
  /// <summary>
  /// Returns null for a missing file, which Load and Save treat differently from an empty file. A
  /// file over 1 MiB throws before it is read.
  /// </summary>
  static byte[] Read(string path) { if (!File.Exists(path)) return null; Core.Require(new FileInfo(path).Length <= 1048576L, "Settings file exceeds 1 MiB."); return File.ReadAllBytes(path); }
  /// <summary>
  /// A leading byte-order mark is dropped so the header regexes see the header first.
  /// </summary>
  static string Text(byte[] bytes) { return bytes == null ? "" : Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); }
  /// <summary>
  /// Embedded controls defaults, used for a missing controls file, for the weapon action list and
  /// by ResetControls.
  /// </summary>
  static string DefaultControls() { using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-controls-default.json")) using (var reader = new StreamReader(stream)) return reader.ReadToEnd(); }

  public static GameSettings Load(string root, string inheritedRuntime) {
   var settings = new GameSettings(root);
   string[] files = settings.Files;
   // Snapshots every file before parsing so Save can later detect changes made on disk in between.
   foreach (string file in files) settings.originals[file] = Read(Core.PathIn(root, file));
   // Only a missing controls file falls back to the embedded defaults; an empty but present file
   // is parsed as empty text.
   settings.document = Json.Object(settings.originals[files[0]] == null ? DefaultControls() : Text(settings.originals[files[0]]));
   settings.ReadController();
   // The Discord file is optional. When present, it must be exactly the header, a 0 or 1 flag and
   // up to 20 digits, where an ID of 0 means no ID.
   string discord = Text(settings.originals[files[3]]);
   if (discord.Length > 0) {
    var match = Regex.Match(discord, @"\ATSFP_DISCORD_V1\s+([01])\s+([0-9]{1,20})\s*\z");
    Core.Require(match.Success, "Discord settings are invalid. No settings were changed.");
    settings.DiscordEnabled = match.Groups[1].Value == "1";
    settings.DiscordApplicationId = match.Groups[2].Value == "0" ? "" : match.Groups[2].Value;
   }
   object value;
   // Each optional JSON key must have the right type when present, and a wrong type stops Load. A
   // key that is absent keeps the field's default.
   if (settings.document.TryGetValue("developer_tools_enabled", out value)) { Core.Require(value is bool, "Developer Tools enabled must be true or false. No settings were changed."); settings.DeveloperToolsEnabled = (bool)value; }
   if (settings.document.TryGetValue("launcher", out value)) {
    var launcher = Map(value);
    if (launcher.TryGetValue("language_pack", out value)) { Core.Require(value is string, "Language pack must be a language code. No settings were changed."); settings.LanguagePack = (string)value; }
    if (launcher.TryGetValue("enhanced_textures", out value)) { Core.Require(value is bool, "Enhanced textures must be true or false. No settings were changed."); settings.EnhancedTextures = (bool)value; }
    if (launcher.TryGetValue("skip_startup_splashes", out value)) { Core.Require(value is bool, "Skip startup splash screens must be true or false. No settings were changed."); settings.SkipStartupSplashes = (bool)value; }
   }
   object counter;
   if (settings.document.TryGetValue("debug", out value) && Map(value).TryGetValue("show_counter", out counter)) { Core.Require(counter is bool, "FPS / Ping must be true or false. No settings were changed."); settings.ShowCounter = (bool)counter; }
   if (settings.document.TryGetValue("mouse", out value)) {
    var mouse = Map(value);
    // Mouse values are converted rather than type-checked, so a value that cannot be converted
    // throws from Convert.
    if (mouse.TryGetValue("sensitivity", out value)) settings.Sensitivity = Convert.ToDouble(value, CultureInfo.InvariantCulture);
    if (mouse.TryGetValue("enabled", out value)) settings.MouseEnabled = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    if (mouse.TryGetValue("invert_y", out value)) settings.InvertY = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
   }
   // Auto resolution (1×1) is the starting size only when the build supports it; otherwise the
   // size stays 0×0, the console default, unless the display file sets it.
   if (settings.CanAutoResolution) settings.Width = settings.Height = 1;
   string display = Text(settings.originals[files[1]]);
   if (display.Length > 0) {
    // Width and height are the unnamed groups 1 and 2, because .NET numbers unnamed groups before
    // named ones.
    var match = Regex.Match(display, @"^\s*TSFP_DISPLAY_V(?<version>[123])\s+(\d+)\s+(\d+)(?:\s+(?<fov>\d+))?(?:\s+(?<weapon>\d+))?\s*$");
    // The version must match the field count: V1 has no FOV, V2 has one, and V3 has both.
    // TSFP_DISPLAY_V2 1920 1080 70 passes, while TSFP_DISPLAY_V1 1920 1080 70 fails because an FOV
    // is present.
    Core.Require(match.Success && (match.Groups["version"].Value != "1") == match.Groups["fov"].Success && (match.Groups["version"].Value == "3") == match.Groups["weapon"].Success, "The display settings file is invalid. No settings were changed.");
    if (match.Groups["fov"].Success) settings.VerticalFov = int.Parse(match.Groups["fov"].Value, CultureInfo.InvariantCulture);
    if (match.Groups["weapon"].Success) settings.WeaponFov = int.Parse(match.Groups["weapon"].Value, CultureInfo.InvariantCulture);
    settings.Width = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
    settings.Height = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
   }
   string frameRate = Text(settings.originals[files[4]]);
   if (frameRate.Length > 0) {
    // 144 is still accepted on read and becomes 120, because NativeFrameRates has no 144 and
    // Validate would reject it.
    var match = Regex.Match(frameRate, @"\ATSFP_FRAME_RATE_V1\s+(0|120|144|180|240)\s*\z");
    Core.Require(match.Success, "Frame-rate settings are invalid. No settings were changed.");
    settings.NativeFps = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
    if (settings.NativeFps == 144) settings.NativeFps = 120;
   }
   string audio = Text(settings.originals[files[5]]);
   if (audio.Length > 0) {
    // V1 carries only the enhanced flag, and V2 adds four more. With V1, those four keep their
    // true defaults, which matches what AudioPreference writes.
    bool extended = audio.TrimStart().StartsWith("TSFP_AUDIO_V2", StringComparison.Ordinal);
    var match = Regex.Match(audio, extended ? @"\A\s*TSFP_AUDIO_V2\s+([01])\s+([01])\s+([01])\s+([01])\s+([01])\s*\z" : @"\A\s*TSFP_AUDIO_V1\s+([01])\s*\z");
    Core.Require(match.Success, "Enhanced Audio settings are invalid. No settings were changed.");
    settings.EnhancedAudio = match.Groups[1].Value == "1";
    if (extended) { settings.SpatialAudio = match.Groups[2].Value == "1"; settings.ExtendedGunfire = match.Groups[3].Value == "1"; settings.EnvironmentalAudio = match.Groups[4].Value == "1"; settings.AmbientAudio = match.Groups[5].Value == "1"; }
   }
   byte[] mixBytes = settings.originals[files[7]];
   if (mixBytes != null) {
    // Whitespace is written as an explicit class. Each volume must be 0–100 with no leading zero,
    // so 050 and 101 both fail.
    string space = @"[ \t\r\n\f\v]", percent = "(0|[1-9][0-9]?|100)";
    string mix = Encoding.UTF8.GetString(mixBytes);
    bool extended = mix.TrimStart(' ', '\t', '\r', '\n', '\f', '\v').StartsWith("TSFP_AUDIO_MIX_V2", StringComparison.Ordinal);
    // Builds one anchored pattern: the header, six volume groups, and for V2 a dialogue-focus flag
    // and an impact range of 0–2 as groups 7 and 8.
    var match = Regex.Match(mix, @"\A" + space + "*TSFP_AUDIO_MIX_V" + (extended ? "2" : "1") + string.Concat(Enumerable.Repeat(space + "+" + percent, 6)) + (extended ? space + "+([01])" + space + "+([012])" : "") + space + @"*\z");
    Core.Require(mixBytes.Length < 255 && match.Success, "Audio volume settings are invalid. No settings were changed.");
    for (int i = 0; i < 6; i++) settings.AudioVolumes[i] = int.Parse(match.Groups[i + 1].Value, CultureInfo.InvariantCulture);
    if (extended) { settings.DialogueFocus = match.Groups[7].Value == "1"; settings.ImpactRange = int.Parse(match.Groups[8].Value, CultureInfo.InvariantCulture); }
   }
   string textures = Text(settings.originals[files[8]]);
   if (textures.Length > 0) {
    var match = Regex.Match(textures, @"\ATSFP_TEXTURES_V1\s+([01])\s*\z");
    Core.Require(match.Success, "Enhanced textures settings are invalid. No settings were changed.");
    settings.EnhancedTextures = match.Groups[1].Value == "1";
   }
   settings.runtime = Text(settings.originals[files[2]]);
   // The inherited runtime file is read only when the local file is missing, not when it is empty.
   // That text becomes the base Save rewrites into the local file.
   if (settings.originals[files[2]] == null && !string.IsNullOrEmpty(inheritedRuntime)) settings.runtime = Text(Read(inheritedRuntime));
   // Missing keys use the fallbacks given here, and a value Number cannot read stops Load.
   var values = ParseRuntime(settings.runtime);
   settings.Scale = Number(values, "resolution_scale", 1);
   settings.Anisotropy = Number(values, "anisotropy", 1);
   settings.Smaa = Number(values, "smaa", 0) != 0;
   settings.Fullscreen = Number(values, "fullscreen", 0) != 0;
   settings.Vrr = Number(values, "vrr", 1) != 0;
   settings.FpsOverlay = Number(values, "fps_overlay", 0) != 0;
   string graphics = Text(settings.originals[files[6]]);
   if (graphics.Length > 0) {
    // Unlike the other headers, this one allows no leading whitespace. V2 adds supersampling 0–3.
    bool extended = graphics.StartsWith("TSFP_GRAPHICS_V2", StringComparison.Ordinal);
    var match = Regex.Match(graphics, @"\ATSFP_GRAPHICS_V" + (extended ? "2" : "1") + @"\s+(1|2|4|8)\s+([01])\s+([1-9]|1[0-6])\s+([01])\s+([01])" + (extended ? @"\s+([0-3])" : "") + @"\s*\z");
    Core.Require(match.Success, "Graphics settings are invalid. No settings were changed.");
    settings.Msaa = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
    settings.EdgeSmoothing = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
    // Overrides the runtime-file anisotropy read above whenever a graphics file exists.
    settings.Anisotropy = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
    settings.AmbientOcclusion = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
    settings.ShaderCache = match.Groups[5].Value == "1";
    settings.Supersampling = extended ? int.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture) : 0;
   }
   // Loading mode lets a saved 1×1 size and a non-English pack through even when this build cannot
   // offer them, so the user can still open and change them.
   settings.Validate(true);
   return settings;
  }

  void ReadController() {
   // Player 1 is the profile on port 1, or the first list entry when that entry has no port. A
   // second match throws.
   object list; Core.Require(document.TryGetValue("controllers", out list) && list is IEnumerable, "Controls file has no controller profiles.");
   int profilesRead = 0;
   foreach (object item in (IEnumerable)list) { var profile = Map(item); object port; if ((profile.TryGetValue("port", out port) && Convert.ToInt32(port) == 1) || (!profile.ContainsKey("port") && profilesRead == 0)) { Core.Require(controller == null, "Controls file contains duplicate Player 1 profiles."); controller = profile; } profilesRead++; }
   Core.Require(controller != null, "Controls file has no Player 1 profile.");
   // Missing device and bindings entries are added to the profile itself, so they become part of
   // the saved document.
   if (!controller.ContainsKey("device")) controller["device"] = "keyboard";
   if (!controller.TryGetValue("bindings", out list)) controller["bindings"] = list = new Dictionary<string, object>();
   bindings = Map(list);
   MigrateWeaponSlots();
  }

  /// <summary>
  /// For a keyboard Player 1, fills in bindings for non-pad actions the file lacks. Files without
  /// weapon_slot_1 first have a black or white action that is bound only to key 2 or 1 moved off
  /// that digit, which frees the digits for slot defaults.
  /// </summary>
  void MigrateWeaponSlots() {
   if (Device != "keyboard") return;
   if (!bindings.ContainsKey("weapon_slot_1")) {
    foreach (int action in new[] { 4, 5 }) {
     var tokens = Binding(action).Where(k => k != "none").ToArray();
     // Action 4 on 50 ('2') moves to 88 ('X'), and action 5 on 49 ('1') moves to 90 ('Z'). If the
     // target key is taken, the action becomes unbound.
     if (tokens.Length == 1 && KeyCode(tokens[0]) == (action == 4 ? 50 : 49)) { int key = (action == 4 ? 88 : 90); bindings[Actions[action]] = Conflict(action, key) < 0 ? "key:#" + key : "none"; }
    }
   }
   // Defaults by offset past the pad actions: offsets 0–8 get '1'–'9', offset 9 gets '0', and
   // developer_tools gets 0x70 (F1 by BindingLabel). Anything else, or a key already in use, is
   // stored as none. Existing entries are never changed.
   for (int action = PadActions.Length; action < Actions.Length; action++)
    if (!bindings.ContainsKey(Actions[action])) { int index = action - PadActions.Length, key = Actions[action] == "developer_tools" ? 0x70 : index < 9 ? 0x31 + index : index == 9 ? 0x30 : 0; bindings[Actions[action]] = key != 0 && Conflict(action, key) < 0 ? "key:#" + key : "none"; }
  }

  /// <summary>
  /// Accepts a single string or a list of strings and always returns two slots. Up to four entries
  /// are allowed, but only the first two are kept, and missing slots read none; a lone key:#65
  /// gives key:#65 and none.
  /// </summary>
  public string[] Binding(int action) {
   object value; var list = new List<string>();
   if (bindings.TryGetValue(Actions[action], out value)) {
    if (value is string) list.Add((string)value);
    else if (value is IEnumerable) foreach (object source in (IEnumerable)value) { Core.Require(source is string, "Invalid binding source."); list.Add((string)source); }
    else throw new InvalidDataException("Invalid binding value.");
   }
   Core.Require(list.Count <= 4, "This profile has more than four bindings on an action; it was left unchanged.");
   if (list.Count > 2) list.RemoveRange(2, list.Count - 2);
   while (list.Count < 2) list.Add("none");
   return list.ToArray();
  }

  /// <summary>
  /// Prefers the specific aim or move value when it parses and lies in 0–32767. Next comes a shared
  /// deadzone clamped into that range, so 40000 becomes 32767, and otherwise the fixed default is
  /// returned.
  /// </summary>
  public int ControllerDeadzone(int player, bool aim) {
   var profile = PlayerProfile(player, false); object value; int raw;
   if (profile != null && profile.TryGetValue(aim ? "aim_deadzone" : "move_deadzone", out value) && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out raw) && raw >= 0 && raw <= 32767) return raw;
   if (profile != null && profile.TryGetValue("deadzone", out value) && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out raw)) return Math.Max(0, Math.Min(32767, raw));
   return 7849;
  }

  public void SetControllerDeadzone(int player, bool aim, int raw) {
   Core.Require(raw >= 0 && raw <= 32767, "Deadzone must be between 0% and 100%.");
   // Writes the specific key, creating the profile if needed. A shared deadzone stays in the file
   // but is no longer read for this stick.
   PlayerProfile(player, true)[aim ? "aim_deadzone" : "move_deadzone"] = raw;
  }

  /// <summary>
  /// Folds the left and right Shift, Ctrl and Alt codes (160–165 in KeyCode's table) into 16, 17
  /// and 18.
  /// </summary>
  public static int CaptureKey(int key) {
   switch (key) {
    case 160: case 161: return 16;
    case 162: case 163: return 17;
    case 164: case 165: return 18;
    default: return key;
   }
  }

  /// <summary>
  /// Checks mouse buttons and named keys first, then shows digits and letters as their character
  /// and 112–135 as F1–F24. Anything else shows the token without its key: prefix.
  /// </summary>
  public static string BindingLabel(string token) {
   if (string.IsNullOrEmpty(token) || token == "none") return "Unbound";
   int key = KeyCode(token);
   switch (key) {
    case 1: return "Mouse 1"; case 2: return "Mouse 2"; case 4: return "Mouse 3"; case 5: return "Mouse 4"; case 6: return "Mouse 5"; case 8: return "Backspace"; case 13: return "Enter"; case 16: return "Shift"; case 17: return "Ctrl"; case 18: return "Alt"; case 27: return "Escape"; case 32: return "Space"; case 134: return "Wheel up"; case 135: return "Wheel down";
   }
   if (key >= 48 && key <= 57 || key >= 65 && key <= 90) return ((char)key).ToString();
   if (key >= 112 && key <= 135) return "F" + (key - 111);
   return token.StartsWith("key:", StringComparison.OrdinalIgnoreCase) ? token.Substring(4) : token;
  }

  /// <summary>
  /// Allows codes 0–255 except 113 (F2 by KeyCode's numbering), 120–123 (F9–F12), 0x5b and 0x5c.
  /// Zero passes and means clear in Assign.
  /// </summary>
  public static bool KeyAllowed(int key) { return key >= 0 && key <= 255 && key != 113 && !(key >= 0x78 && key <= 0x7b) && key != 0x5b && key != 0x5c; }

  /// <summary>
  /// Gives 0 for non-key tokens and unknown names. key:#65 and key:a both give 65, named keys come
  /// from the table, and key:F5 gives 116.
  /// </summary>
  public static int KeyCode(string token) {
   if (!token.StartsWith("key:", StringComparison.OrdinalIgnoreCase)) return 0;
   string name = token.Substring(4);
   int value;
   if (name.StartsWith("#") && int.TryParse(name.Substring(1), out value)) return value;
   if (name.Length == 1 && char.IsLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
   var keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "LBUTTON", 1 }, { "RBUTTON", 2 }, { "MBUTTON", 4 }, { "XBUTTON1", 5 }, { "XBUTTON2", 6 }, { "UP", 38 }, { "DOWN", 40 }, { "LEFT", 37 }, { "RIGHT", 39 }, { "RETURN", 13 }, { "ENTER", 13 }, { "BACK", 8 }, { "BACKSPACE", 8 }, { "SPACE", 32 }, { "TAB", 9 }, { "ESCAPE", 27 }, { "SHIFT", 16 }, { "CTRL", 17 }, { "CONTROL", 17 }, { "ALT", 18 }, { "LSHIFT", 160 }, { "RSHIFT", 161 }, { "LCTRL", 162 }, { "RCTRL", 163 }, { "LALT", 164 }, { "RALT", 165 }, { "CAPSLOCK", 20 }, { "INSERT", 45 }, { "DELETE", 46 }, { "HOME", 36 }, { "END", 35 }, { "PAGEUP", 33 }, { "PAGEDOWN", 34 } };
   if (keys.TryGetValue(name, out value)) return value;
   if (name.StartsWith("F", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.Substring(1), out value) && value >= 1 && value <= 24) return 111 + value; return 0;
  }

  public int Conflict(int action, int key) {
   // Returns the first other action using the key in either slot, or -1. Key 0 never conflicts.
   for (int i = 0; i < Actions.Length; i++) if (i != action) { var values = Binding(i); if (values.Any(t => KeyCode(t) == key && key != 0)) return i; }
   return -1;
  }

  /// <summary>
  /// Without move, a key used by another action throws. With move, the key is first cleared from
  /// every slot of every action, including the target's other slot, and then set. Key 0 skips the
  /// clearing and unbinds the slot.
  /// </summary>
  public void Assign(int action, int slot, int key, bool move) {
   Core.Require(action >= 0 && action < Actions.Length && slot >= 0 && slot < BindingSlots && KeyAllowed(key), "That key is reserved by the game. Choose another key.");
   Core.Require(move || Conflict(action, key) < 0, "This key is already assigned to another action.");
   if (key != 0) for (int i = 0; i < Actions.Length; i++) { var values = Binding(i); bool changed = false; for (int s = 0; s < BindingSlots; s++) if (KeyCode(values[s]) == key) { values[s] = "none"; changed = true; } if (changed) bindings[Actions[i]] = values; }
   // Re-reads the target after the clearing so its other slot reflects that step.
   var next = Binding(action); next[slot] = key == 0 ? "none" : "key:#" + key; bindings[Actions[action]] = next;
  }

  /// <summary>
  /// Rebinds the bindings field to the first default profile's map and resets the device and mouse
  /// fields. Other players and other settings are left alone.
  /// </summary>
  public void ResetControls() {
   var defaults = Json.Object(DefaultControls());
   foreach (object item in (IEnumerable)defaults["controllers"]) { bindings = Map(Map(item)["bindings"]); break; }
   controller["bindings"] = bindings; Device = "keyboard"; Sensitivity = .1; MouseEnabled = true; InvertY = false;
  }

  /// <summary>
  /// Lines that don't match are skipped, keys ignore case, and a repeated key keeps its last value.
  /// vrr = 0 # off gives vrr mapped to 0.
  /// </summary>
  public static Dictionary<string, string> ParseRuntime(string text) {
   var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
   foreach (string line in text.Split('\n')) {
    var match = Regex.Match(line, @"^\s*([a-zA-Z_]+)\s*=\s*([^#;\r]*?)\s*(?:[#;].*)?$");
    if (match.Success) result[match.Groups[1].Value] = match.Groups[2].Value;
   }
   return result;
  }

  /// <summary>
  /// A missing key gives the fallback, and on/yes/true and off/no/false give 1 and 0. Any other
  /// value throws with the key's name.
  /// </summary>
  static int Number(Dictionary<string, string> values, string key, int fallback) { string value; if (!values.TryGetValue(key, out value)) return fallback; int result; if (int.TryParse(value, out result)) return result; if (value == "true" || value == "on" || value == "yes") return 1; if (value == "false" || value == "off" || value == "no") return 0; throw new InvalidDataException("Invalid runtime setting: " + key); }

  /// <summary>
  /// Throws on the first failing rule, so the order of checks decides the message shown. Loading
  /// relaxes only the language-update and auto-resolution checks.
  /// </summary>
  public void Validate(bool loading = false) {
   Core.Require(LanguagePacks.Contains(LanguagePack), "Choose a supported game language pack.");
   Core.Require(loading || LanguagePack == "en" || CanSelectLanguagePack, "Update the game to a release with language-pack support before selecting another language.");
   Core.Require(NativeFrameRates.Contains(NativeFps), "Choose 60 FPS (Original), 120 FPS (Beta), 180 FPS (Beta), or 240 FPS (Beta).");
   ulong applicationId;
   // An empty ID is allowed only with Rich Presence off. Otherwise the ID needs 17–20 digits, no
   // leading zero, and must fit a 64-bit unsigned value.
   Core.Require((!DiscordEnabled && DiscordApplicationId.Length == 0) || Regex.IsMatch(DiscordApplicationId, @"\A[1-9][0-9]{16,19}\z") && ulong.TryParse(DiscordApplicationId, out applicationId), "Enter the public numeric Discord Application ID (17–20 digits), or turn off Rich Presence and clear the ID.");
   Core.Require(!double.IsNaN(Sensitivity) && !double.IsInfinity(Sensitivity) && Sensitivity >= .001 && Sensitivity <= 10.0, "Mouse sensitivity must be between 0.001 and 10.");
   Core.Require(CanAdjustFov || VerticalFov == FovDefault, "Custom FOV requires a game release newer than v0.2.0-alpha.4. Reset FOV to 55 degrees before saving.");
   Core.Require(WeaponFov >= 80 && WeaponFov <= 150 && WeaponFov % 5 == 0, "Weapon FOV must be 80–150 percent in steps of five.");
   Core.Require(VerticalFov >= FovMin && VerticalFov <= FovMax, "Vertical FOV must be between 40 and 100 degrees.");
    Core.Require(loading || Width != 1 || Height != 1 || CanAutoResolution, "Auto resolution requires a newer game build. Choose a manual resolution or update the game.");
    Core.Require((loading && Width == 1 && Height == 1) || SupportsResolution(Width, Height), "Choose a supported landscape resolution from 640×480, with an aspect ratio no wider than 4:1, or 0 × 0 for the console default. Maximum: " + (SupportsExtendedDisplay ? "7680×4320." : "7680×2160 for this game release."));
   Core.Require(Scale >= 1 && Scale <= 8 && Anisotropy >= 1 && Anisotropy <= 16, "A graphics setting is outside the supported range.");
   Core.Require(new[] { "keyboard", "none", "gamepad:0", "gamepad:1", "gamepad:2", "gamepad:3", "xinput:0", "xinput:1", "xinput:2", "xinput:3" }.Contains(Device), "Unsupported Player 1 input device.");
   // Reads every binding so that malformed entries surface here.
   for (int i = 0; i < Actions.Length; i++) Binding(i);
  }

  /// <summary>
  /// A matching process whose module path cannot be read counts as running, and one that exits
  /// during the check is ignored.
  /// </summary>
  public static bool Running(string root) {
   bool running = false; string target = Core.PathIn(root, LauncherPlatform.GamePath(root));
   foreach (Process process in Process.GetProcessesByName("futureperfect_recomp")) using (process) {
    try { if (!process.HasExited && string.Equals(process.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) running = true; }
    catch (InvalidOperationException) { }
    catch (System.ComponentModel.Win32Exception) { running = true; }
   }
   return running;
  }

  /// <summary>
  /// Rewrites matching lines as key = value, keeps all other lines, appends keys that are absent,
  /// and ends the text with a single newline.
  /// </summary>
  static string UpdateRuntime(string text, Dictionary<string, string> values) {
   var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   string result = Regex.Replace(text, @"(?m)^\s*([a-zA-Z_]+)[ \t]*=[^\r\n]*", m => { string key = m.Groups[1].Value; if (!values.ContainsKey(key)) return m.Value; seen.Add(key); return key + " = " + values[key]; });
   foreach (var item in values) if (!seen.Contains(item.Key)) result += "\n" + item.Key + " = " + item.Value;
   return result.TrimEnd('\r', '\n') + "\n";
  }

  /// <summary>
  /// Writes a uniquely named temporary file and flushes it to disk. It then swaps the file in, with
  /// a .bak backup when asked, or moves it into place for a new target. The finally removes a
  /// leftover temporary file.
  /// </summary>
  static void Replace(string path, byte[] data, bool backup) {
   string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
   try { Directory.CreateDirectory(Path.GetDirectoryName(path)); using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); } if (File.Exists(path)) Core.AtomicReplace(temp, path, backup ? path + ".bak" : null); else File.Move(temp, path); }
   finally { if (File.Exists(temp)) File.Delete(temp); }
  }
 
  public int ClearShaderCache() {
   Core.Require(!Running(root), "Close the game before clearing the shader cache from the launcher.");
   string path;
   if (Environment.OSVersion.Platform == PlatformID.Win32NT) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "xboxrecomp", "shadercache", "45410066");
   else { string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"); if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"); path = Path.Combine(config, "xboxrecomp", "shadercache", "45410066"); }
   return ClearShaderCacheDirectory(path);
  }

  /// <summary>
  /// Deletes only pipelines.bin or sixteen-hex-digit .bin files one level down, and skips linked
  /// folders and files. A failed delete doesn't stop the loop, but it throws after the other files
  /// are gone. Returns how many files were deleted.
  /// </summary>
  internal static int ClearShaderCacheDirectory(string directory) {
   if (!Directory.Exists(directory)) return 0;
   Core.Require((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0, "Shader cache is a linked folder; it was not cleared.");
   int count = 0;
   bool locked = false;
   foreach (string pipelineSet in Directory.GetDirectories(directory)) {
    if ((File.GetAttributes(pipelineSet) & FileAttributes.ReparsePoint) != 0) continue;
    foreach (string file in Directory.GetFiles(pipelineSet)) {
     string name = Path.GetFileName(file);
     bool recognised = name == "pipelines.bin" || Regex.IsMatch(name, @"\A[0-9A-Fa-f]{16}\.bin\z");
     if (!recognised || ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)) continue;
     try { File.Delete(file); count++; }
     catch (IOException) { locked = true; }
     catch (UnauthorizedAccessException) { locked = true; }
    }
   }
   Core.Require(!locked, "Could not clear some shader cache files. Close other game instances and try again.");
   return count;
  }

  /// <summary>
  /// Writes V1 when all four extra flags are on, and otherwise V2 with five flags in the order Load
  /// reads them.
  /// </summary>
  string AudioPreference() { if (SpatialAudio && ExtendedGunfire && EnvironmentalAudio && AmbientAudio) return "TSFP_AUDIO_V1 " + (EnhancedAudio ? "1" : "0") + "\n"; return "TSFP_AUDIO_V2 " + String.Join(" ", new[] { EnhancedAudio, SpatialAudio, ExtendedGunfire, EnvironmentalAudio, AmbientAudio }.Select(value => value ? "1" : "0")) + "\n"; }

  public void Save() {
   Core.Require(AudioVolumes.All(percent => percent >= 0 && percent <= 100), "Audio volumes must be between 0 and 100 percent. No settings were changed.");
   Core.Require(ImpactRange >= 0 && ImpactRange <= 2, "Choose Original, Reduced, or Night impact range. No settings were changed.");
   // Range checks for fields that Validate does not cover.
   Core.Require(new[] { 1, 2, 4, 8 }.Contains(Msaa) && (EdgeSmoothing == 0 || EdgeSmoothing == 1) && Anisotropy >= 1 && Anisotropy <= 16 && (AmbientOcclusion == 0 || AmbientOcclusion == 1) && Supersampling >= 0 && Supersampling <= 3, "Graphics settings are invalid. No settings were changed.");
   Validate();
   Core.Require(!Running(root), "Close the game before saving settings.");
   foreach (string file in Files) {
    string path = Core.PathIn(root, file);
    var current = Read(path); var original = originals[file]; Core.PathIn(root, file + ".bak");
    Core.Require(!Directory.Exists(path), "A settings path is a directory. No settings were saved.");
    // Each file must be missing both then and now, or byte-identical to the snapshot; otherwise
    // nothing is written.
    Core.Require((current == null && original == null) || (current != null && original != null && current.SequenceEqual(original)), "Settings changed outside the launcher. Close and reopen Settings before saving.");
    Core.Require(!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReadOnly) == 0, "A settings file is read-only. No settings were saved.");
   }
   // Stores every action of a keyboard profile as a two-slot array.
   if (Device == "keyboard") foreach (int action in Enumerable.Range(0, Actions.Length)) bindings[Actions[action]] = Binding(action);
   document["developer_tools_enabled"] = DeveloperToolsEnabled;
   { object value; if (!document.TryGetValue("mouse", out value)) document["mouse"] = value = new Dictionary<string, object>(); var mouse = Map(value); mouse["sensitivity"] = Sensitivity; mouse["enabled"] = MouseEnabled; mouse["invert_y"] = InvertY; }
   { object value; if (!document.TryGetValue("launcher", out value)) document["launcher"] = value = new Dictionary<string, object>(); Map(value)["skip_startup_splashes"] = SkipStartupSplashes; Map(value)["enhanced_textures"] = EnhancedTextures; Map(value)["language_pack"] = LanguagePack; }
   { object value; if (!document.TryGetValue("debug", out value)) document["debug"] = value = new Dictionary<string, object>(); Map(value)["show_counter"] = ShowCounter; }
   var values = new Dictionary<string, string> { { "resolution_scale", Scale.ToString() }, { "anisotropy", Anisotropy.ToString() }, { "smaa", Smaa ? "1" : "0" }, { "frame_interp", Interpolation.ToString() }, { "fullscreen", Fullscreen ? "1" : "0" }, { "vrr", Vrr ? "1" : "0" }, { "fps_overlay", FpsOverlay ? "1" : "0" }, { "frame_cap", FrameCap }, { "frame_target", PresentationFps.ToString() }, { "refresh_rate", RefreshRate.ToString() } };
   // Order must match Files. Display uses V3 whenever weapon FOV is not 100, otherwise V1 at FOV
   // 55 and V2 for any other FOV; 1920×1080 at FOV 70 with weapon FOV 100 gives TSFP_DISPLAY_V2
   // 1920 1080 70.
   string[] data = new[] { Json.Encode(document) + "\n", (WeaponFov != FovMax ? "TSFP_DISPLAY_V3 " + Width + " " + Height + " " + VerticalFov + " " + WeaponFov : VerticalFov == FovDefault ? "TSFP_DISPLAY_V1 " + Width + " " + Height : "TSFP_DISPLAY_V2 " + Width + " " + Height + " " + VerticalFov) + "\n", UpdateRuntime(runtime, values), "TSFP_DISCORD_V1 " + (DiscordEnabled ? "1" : "0") + " " + (DiscordApplicationId.Length == 0 ? "0" : DiscordApplicationId) + "\n", "TSFP_FRAME_RATE_V1 " + NativeFps.ToString(CultureInfo.InvariantCulture) + "\n", AudioPreference(), (Supersampling == 0 ? "TSFP_GRAPHICS_V1 " : "TSFP_GRAPHICS_V2 ") + Msaa.ToString(CultureInfo.InvariantCulture) + " " + EdgeSmoothing.ToString(CultureInfo.InvariantCulture) + " " + Anisotropy.ToString(CultureInfo.InvariantCulture) + " " + AmbientOcclusion.ToString(CultureInfo.InvariantCulture) + " " + (ShaderCache ? "1" : "0") + (Supersampling == 0 ? "" : " " + Supersampling.ToString(CultureInfo.InvariantCulture)) + "\n" };
   // V2 is used only when dialogue focus or a non-zero impact range needs the extra fields.
   bool extendedAudio = DialogueFocus || ImpactRange != 0;
   data = data.Concat(new[] { "TSFP_AUDIO_MIX_V" + (extendedAudio ? "2" : "1") + " " + String.Join(" ", AudioVolumes.Select(percent => percent.ToString(CultureInfo.InvariantCulture))) + (extendedAudio ? " " + (DialogueFocus ? "1" : "0") + " " + ImpactRange.ToString(CultureInfo.InvariantCulture) : "") + "\n" }).ToArray();
   data = data.Concat(new[] { "TSFP_TEXTURES_V1 " + (EnhancedTextures ? "1" : "0") + "\n" }).ToArray();
   int written = 0;
   // On failure, finished writes are undone in reverse order: a file that did not exist is
   // deleted, and any other is restored from the snapshot without a backup. The error is then
   // rethrown.
   try { for (int i = 0; i < Files.Length; i++) { Replace(Core.PathIn(root, Files[i]), System.Text.Encoding.UTF8.GetBytes(data[i]), true); written++; } }
   catch { for (int i = written - 1; i >= 0; i--) { string path = Core.PathIn(root, Files[i]); if (originals[Files[i]] == null) File.Delete(path); else Replace(path, originals[Files[i]], false); } throw; }
   // Refreshes the snapshot from disk so the next change check compares against these files.
   foreach (string file in Files) originals[file] = Read(Core.PathIn(root, file)); runtime = data[2];
  }

  public static ProcessStartInfo StartInfo(string root) {
   // Full validation here rejects a 1×1 size or a language pack that the build cannot use.
   var settings = GameSettings.Load(root, null); settings.Validate(); SaveLocations.Resolve(root);
   // A non-English pack must exist and start with the four-byte P5CK signature.
   if (settings.LanguagePack != "en") { string suffix = new Dictionary<string, string> { { "fr", "f" }, { "de", "g" }, { "it", "i" }, { "es", "s" } }[settings.LanguagePack]; string pack = Core.PathIn(root, LauncherPlatform.Data(root) + "/pak/sounds_" + suffix + ".pak"); Core.Require(File.Exists(pack), "The selected language pack is missing. Import your complete supported US Xbox game data again, or choose English."); using (var stream = File.OpenRead(pack)) { var bytes = new byte[4]; Core.Require(stream.Read(bytes, 0, 4) == 4 && Encoding.ASCII.GetString(bytes) == "P5CK", "The selected language pack is invalid. Import your game data again."); } }
   string[] files = settings.Files;
   {
    var info = new ProcessStartInfo(Core.PathIn(root, LauncherPlatform.GamePath(root))) { WorkingDirectory = Core.PathIn(root, "Bin"), UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    // Removes inherited RECOMP_ and TSFP_ variables so that only the values set below reach the
    // game.
    foreach (string key in info.EnvironmentVariables.Keys.Cast<string>().ToArray()) if (key.StartsWith("RECOMP_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("TSFP_", StringComparison.OrdinalIgnoreCase)) info.EnvironmentVariables.Remove(key);
    var values = new Dictionary<string, string> { { "TSFP_CRASH_DIR", "Logs/Crashes" }, { "RECOMP_GAME_DIR", LauncherPlatform.Data(root) }, { "RECOMP_SAVE_DIR", LauncherPlatform.Saves(root) }, { "RECOMP_INPUT_CONFIG", files[0] }, { "RECOMP_FFMPEG_DIR", "Bin" }, { "RECOMP_DISPLAY_CONFIG", files[2] }, { "TSFP_DISPLAY_CONFIG", files[1] }, { "TSFP_TEXTURE_PACK_DIR", LauncherPlatform.Textures(root) }, { "TSFP_ONLINE_SETTINGS", "Settings/pc-online.json" } };
    foreach (var item in values) info.EnvironmentVariables[item.Key] = Core.PathIn(root, item.Value);
    info.EnvironmentVariables["TSFP_GAME_UPDATE_NOTICE"] = GameUpdateNotice.Path(root);
    info.EnvironmentVariables["TSFP_GAME_INSTALLED_VERSION"] = Core.InstalledVersion(root);
    info.EnvironmentVariables["TSFP_CRASH_EXTENDED"] = CrashReports.ExtendedForNextLaunch ? "1" : "0";
    info.EnvironmentVariables["TSFP_NATIVE_FPS"] = settings.NativeFps.ToString(CultureInfo.InvariantCulture);
    info.EnvironmentVariables["TSFP_GAME_LANGUAGE"] = settings.LanguagePack;
    // Same constants as the fixed Interpolation, PresentationFps, FrameCap and RefreshRate
    // properties.
    info.EnvironmentVariables["RECOMP_FRAME_INTERP"] = "1";
    info.EnvironmentVariables["RECOMP_FRAME_TARGET"] = "0";
    info.EnvironmentVariables["RECOMP_FPS_CAP"] = "60";
    info.EnvironmentVariables["RECOMP_REFRESH_RATE"] = "0";
    info.EnvironmentVariables["RECOMP_TRACE_BUDGET"] = "0";
    info.EnvironmentVariables["TSFP_DISCORD_CONFIG"] = Core.PathIn(root, files[3]);
    info.EnvironmentVariables["RECOMP_XMV_PLAY"] = settings.SkipStartupSplashes ? "0" : "1";
    info.EnvironmentVariables["RECOMP_PC_MOUSE"] = settings.MouseEnabled ? "1" : "0";
    info.EnvironmentVariables["RECOMP_MOUSE_INVERT_Y"] = settings.InvertY ? "1" : "0";
    // The R format keeps the exact double, with an invariant decimal point.
    info.EnvironmentVariables["RECOMP_MOUSE_SENSITIVITY"] = settings.Sensitivity.ToString("R", CultureInfo.InvariantCulture);
    info.EnvironmentVariables["TSFP_TEXTURE_MODE"] = settings.EnhancedTextures ? "4k" : "classic";
    return info;
   }
  }
 }
}
