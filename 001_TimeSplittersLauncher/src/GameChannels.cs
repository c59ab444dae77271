/*
 * Works out which update channel each game release belongs to, checks that against channel
 * metadata embedded in the release notes, and stores the player's channel choice. A tag's
 * prerelease label decides its channel. Metadata sets Release.Channel and ChannelName from that
 * label and validates any embedded metadata comment. Choices, Select and CanInstall then work only
 * on those channel ids. The preference lives in .launcher/preferences.json under the launcher
 * root: Read and ReadPreviewTrack fall back to stable or beta when it is missing or unreadable,
 * and Save merges into the existing file rather than replacing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TimeSplitters.Launcher
{
	public sealed class GameChannelChoice
	{
		public string Id;
		public string Name;
		public override string ToString() { return Name; }
	}

	public static class GameChannels
	{
		/// <summary>
		/// Folds the "story-coop-beta" label into "story-coop", so tags using either label end up
		/// in one channel.
		/// </summary>
		static string Canonical(string id) { return id == "story-coop-beta" ? "story-coop" : id; }
		/// <summary>
		/// "v1.2.3" gives "stable" and "v2.0.0-story-coop.3" gives "story-coop". A label that is
		/// not name.number, or whose name is reserved ("alpha", "preview", "rc", "stable",
		/// "legacy"), gives "legacy". "beta" is not reserved, so "v1.0.0-beta.2" gives "beta". A
		/// malformed tag throws InvalidDataException from GameVersion.Parse.
		/// </summary>
		static string TagChannel(string tag)
		{
			var version = GameVersion.Parse(tag);
			if (version.Pre.Length == 0) return "stable";
			var match = Regex.Match(version.Pre, @"^([a-z][a-z0-9-]{0,39})\.[1-9][0-9]*$");
			if (!match.Success) return "legacy";
			var channel = match.Groups[1].Value;
			return channel == "alpha" || channel == "preview" || channel == "rc" || channel == "stable" || channel == "legacy" ? "legacy" : channel;
		}
		public static string FromTag(string tag) { return Canonical(TagChannel(tag)); }

		/// <summary>
		/// Stable and Beta are always listed. Releases are walked oldest first, so the newest
		/// release's display name wins for each channel. The selected channel is added even when no
		/// release uses it. The order is stable, then beta, then the remaining ids by ordinal
		/// order.
		/// </summary>
		public static GameChannelChoice[] Choices(IEnumerable<Release> releases, string selected)
		{
			selected = Preference(selected);
			var found = new Dictionary<string, string> { { "stable", "Stable" }, { "beta", "Beta" } };
			foreach (var release in releases.Where(r => r.Channel != "legacy").OrderBy(r => GameVersion.Parse(r.Tag)))
				found[release.Channel] = release.Channel == "beta" ? "Beta" : release.ChannelName;
			if (!found.ContainsKey(selected)) found[selected] = Name(selected);
			return found.OrderBy(p => p.Key == "stable" ? 0 : p.Key == "beta" ? 1 : 2).ThenBy(p => p.Key, StringComparer.Ordinal)
				.Select(p => new GameChannelChoice { Id = p.Key, Name = p.Value }).ToArray();
		}
		/// <summary>
		/// Accepts a lowercase letter followed by up to 39 lowercase letters, digits or hyphens, so
		/// at most 40 characters. \z rejects a trailing newline that $ would allow, and null counts
		/// as invalid.
		/// </summary>
		public static bool Valid(string id) { return Regex.IsMatch(id ?? "", @"^[a-z][a-z0-9-]{0,39}\z"); }
		public static string Name(string id)
		{
			if (id == "stable") return "Stable";
			if (id == "beta") return "Beta";
			if (id == "legacy") return "Legacy Preview";
			// For example, "story-coop" becomes "Story Coop Preview".
			return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(id.Replace('-', ' ')) + " Preview";
		}
		/// <summary>
		/// Retired preview ids map to "beta". Every other id passes through Canonical unchanged,
		/// including null.
		/// </summary>
		public static string Preference(string id) { return id == "preview" || id == "alpha" || id == "rc" || id == "legacy" ? "beta" : Canonical(id); }
		/// <summary>
		/// A missing or invalid game_channel falls back to the older boolean "preview" flag. Any
		/// read or parse error is logged and yields "stable".
		/// </summary>
		public static string Read(string root)
		{
			try
			{
				var path = Core.PathIn(root, ".launcher/preferences.json");
				if (!File.Exists(path)) return "stable";
				var data = Json.Object(File.ReadAllText(path));
				var id = Json.String(data, "game_channel");
				return Valid(id) ? Preference(id) : (Json.Flag(data, "preview") ? "beta" : "stable");
			}
			catch (Exception ex) { LauncherLog.Write(root, "Game channel preferences: " + ex.Message); return "stable"; }
		}
		/// <summary>
		/// Returns the preview channel to offer when leaving stable. A stored non-stable track
		/// comes first; otherwise the current channel is used, with "stable" turned into "beta".
		/// </summary>
		public static string ReadPreviewTrack(string root)
		{
			try
			{
				var path = Core.PathIn(root, ".launcher/preferences.json");
				if (File.Exists(path))
				{
					var track = Json.String(Json.Object(File.ReadAllText(path)), "game_preview_track");
					if (Valid(track) && track != "stable") return Preference(track);
				}
			}
			catch (Exception ex) { LauncherLog.Write(root, "Preview track preferences: " + ex.Message); }
			var channel = Read(root);
			return channel == "stable" ? "beta" : channel;
		}
		/// <summary>
		/// previewTrack may be null: Preference keeps it null and Valid rejects it, so no track is
		/// written. A non-stable id also becomes the remembered track. Clearing the old preview
		/// flag and keeping all other keys means other settings survive.
		/// </summary>
		public static void Save(string root, string id, string previewTrack = null)
		{
			Core.Require(Valid(id), "Invalid game channel.");
			id = Preference(id); previewTrack = Preference(previewTrack);
			var path = Core.PathIn(root, ".launcher/preferences.json");
			var data = File.Exists(path) ? Json.Object(File.ReadAllText(path)) : new Dictionary<string, object>();
			var track = id == "stable" ? previewTrack : id;
			if (Valid(track) && track != "stable") data["game_preview_track"] = track;
			data["game_channel"] = id;
			data["preview"] = false;
			Core.Write(path, Json.Encode(data));
		}
		/// <summary>
		/// An installed version that does not parse as a tag is treated as stable.
		/// </summary>
		public static string Installed(string root) { var installed = Core.InstalledVersion(root); try { return FromTag(installed); } catch (InvalidDataException) { return "stable"; } }
		/// <summary>
		/// With nothing installed, any release may be installed, and the exact installed tag never
		/// can be. Switching to another channel is allowed even when the release is older. Within
		/// the same channel only a newer version qualifies. Tags that do not parse allow the
		/// install.
		/// </summary>
		public static bool CanInstall(Release release, string installed)
		{
			if (release == null) return false;
			if (string.IsNullOrEmpty(installed)) return true;
			try { return release.Tag != installed && (release.Channel != FromTag(installed) || GameVersion.Parse(release.Tag).CompareTo(GameVersion.Parse(installed)) > 0); }
			catch (InvalidDataException) { return true; }
		}
		/// <summary>
		/// Returns the highest version in the channel by semver order, or null when the channel has
		/// none.
		/// </summary>
		public static Release Select(IEnumerable<Release> releases, string id)
		{
			id = Canonical(id);
			return releases.Where(r => r.Channel == id).OrderByDescending(r => GameVersion.Parse(r.Tag)).FirstOrDefault();
		}
		/// <summary>
		/// A release flagged IsPreview whose tag has no prerelease label counts as legacy. The
		/// metadata comment is optional, but when present it must occur once, parse as a JSON
		/// object and use schema "1". Its declared channel must equal the uncanonicalised label;
		/// "preview" is accepted as an alias for legacy or beta. source_commit must be 40 lowercase
		/// hex digits.
		/// </summary>
		internal static void Metadata(Release release, string body)
		{
			var physical = release.IsPreview && GameVersion.Parse(release.Tag).Pre.Length == 0 ? "legacy" : TagChannel(release.Tag);
			release.Channel = Canonical(physical); release.ChannelName = Name(release.Channel);
			var match = Regex.Match(body ?? "", @"<!-- tsfp-release (.*?) -->");
			if (!match.Success) return;
			Dictionary<string, object> data; try { data = Json.Object(match.Groups[1].Value); }
			catch (Exception ex) { throw new InvalidDataException("Invalid release channel metadata.", ex); }
			Core.Require(data != null && Regex.Matches(body, "<!-- tsfp-release ").Count == 1, "Invalid release channel metadata.");
			var declared = Json.String(data, "channel");
			bool legacyAlias = declared == "preview" && (physical == "legacy" || physical == "beta");
			Core.Require(Json.String(data, "schema") == "1" && (declared == physical || legacyAlias) &&
				Regex.IsMatch(Json.String(data, "source_commit"), "^[0-9a-f]{40}$"),
				"Release channel metadata does not match its version.");
			// The name must be 1 to 80 characters with no control characters. It is still
			// overridden for legacy, beta and story-coop-beta.
			var name = Json.String(data, "name"); Core.Require(name.Length > 0 && name.Length <= 80 && !name.Any(char.IsControl), "Invalid channel display name.");
			release.ChannelName = release.Channel == "legacy" ? "Legacy Preview" : release.Channel == "beta" ? "Beta" : physical == "story-coop-beta" ? "Story Co-op Preview" : name;
			// Parse is called only to validate. An absent or malformed minimum_launcher throws
			// InvalidDataException.
			release.MinimumLauncher = Json.String(data, "minimum_launcher"); GameVersion.Parse(release.MinimumLauncher);
		}
		/// <summary>
		/// Removes the metadata comment and the whitespace after it, so users never see it.
		/// </summary>
		public static string VisibleNotes(string body) { return Regex.Replace(body ?? "", @"<!-- tsfp-release .*? -->\s*", ""); }
	}
}
