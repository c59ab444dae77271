/*
 * Builds displayable release notes from release records. NotesFor picks one record by tag and
 * makes a Release from it. Availability compares that Release with the installed version and picks
 * one sentence of advice. ReleaseNotesText splits notes into changes and known issues, and Plain
 * flattens inline markdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TimeSplitters.Launcher
{
	public sealed class ReleaseNews
	{
		public Release Game, Launcher, InstalledGame, InstalledLauncher;
		public DateTime CheckedUtc;
		public bool Preview;

		public static Release NotesFor(IEnumerable<Dictionary<string, object>> records, string tag)
		{
			var release = records.FirstOrDefault(r => !Json.Flag(r, "draft") && Json.String(r, "tag_name") == tag);
			if (release == null) return null;
			// Drops the ten-character "launcher-v" prefix from launcher tags; game tags stay
			// whole.
			string version = tag.StartsWith("launcher-v", StringComparison.Ordinal) ? tag.Substring(10) : tag;
			return new Release {
				Tag = version,
				Notes = GameChannels.VisibleNotes(Json.String(release, "body")),
				Url = "https://github.com/TaldaRa/timesplitters-future-perfect-pc/releases/tag/" + Uri.EscapeDataString(tag),
				Name = Json.String(release, "name"), Published = Json.String(release, "published_at")
			};
		}

		public static string Availability(string installed, Release latest, bool launcher)
		{
			if (latest == null) return "No compatible published release is available on this channel.";
			if (string.IsNullOrEmpty(installed)) return "Available to install. Open Home to install the game runtime.";
			try
			{
				int comparison = GameVersion.Parse(latest.Tag).CompareTo(GameVersion.Parse(installed));
				// For the game, the channel test outranks the comparison, so another channel
				// always gets the switching advice. Both versions must still parse first, or the
				// catch below answers.
				if (!launcher && latest.Channel != GameChannels.FromTag(installed)) return "A different game channel is selected. Open Home to confirm switching versions; back up saves before testing.";
				if (comparison < 0) return "Your installed version is newer than this channel's latest release. No downgrade is offered.";
				if (comparison == 0) return "You're up to date on this channel. These notes describe your installed release.";
				return launcher ? "A newer launcher is available. Restart the launcher to let the startup updater install it." : "A newer game release is available. Read what changes below, then open Home to update.";
			}
			catch (InvalidDataException) { return "The installed version cannot be compared. Review the published release below."; }
		}
	}

	public sealed class ReleaseNotesText
	{
		public readonly string Changes, KnownIssues;
		public readonly bool Shortened;
		public ReleaseNotesText(string notes)
		{
			notes = (notes ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
			// Shortened is also set by the 512-line limit below.
			if (notes.Length > 64000) { notes = notes.Substring(0, 64000); Shortened = true; }
			var output = new StringBuilder();
			var known = new StringBuilder();
			var includeKnown = false; var inFence = false; var heading = 0; var lines = 0;
			foreach (var line in notes.Split('\n'))
			{
				if (++lines > 512) { Shortened = true; break; }
				bool fenceLine = Regex.IsMatch(line, @"^\s*(```|~~~)");
				// Inside a fenced block no line counts as a heading.
				var match = inFence ? Match.Empty : Regex.Match(line, @"^\s{0,3}(#{1,6})\s+(.+?)\s*#*\s*$");
				if (match.Success)
				{
					int level = match.Groups[1].Value.Length;
					// A heading of the same or a higher level ends the known-issues part. After
					// "## Known issues", a "### Details" line stays there but a "## Fixes" line
					// returns to the changes.
					if (includeKnown && level <= heading) includeKnown = false;
					var title = Plain(match.Groups[2].Value).Trim().TrimEnd(':').ToLowerInvariant();
					if (Regex.IsMatch(title, "^(known issues|known limitations|known bugs|limitations|known issues\\s*[/&]\\s*limitations)$"))
					{
						// The matching heading itself goes into neither part.
						includeKnown = true; heading = level; continue;
					}
				}
				(includeKnown ? known : output).AppendLine(line);
				// The fence state flips after the line is stored, so each fence line stays with
				// its block.
				if (fenceLine) inFence = !inFence;
			}
			Changes = output.ToString().Trim(); KnownIssues = known.ToString().Trim();
		}
		public static string Plain(string text)
		{
			// Images go first; otherwise the link pattern would match their bracketed part and
			// leave a stray "!".
			text = Regex.Replace(text, @"!\[[^\]]*\]\([^\r\n]*?\)", "[Image: view on GitHub]");
			// Keep markdown targets visible; dropping them can deceive readers by making an assertion
			// on one site appear to point somewhere else.
			text = Regex.Replace(text, @"\[([^\]]+)\]\(([^\r\n]*?)\)", "$1 ($2)");
			return text.Replace("**", "").Replace("__", "").Replace("`", "");
		}
	}
}
