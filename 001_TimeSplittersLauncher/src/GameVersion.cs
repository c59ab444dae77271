/*
 * Parses version tags in semantic-version form and orders them by semver precedence. Parse rejects
 * anything else with InvalidDataException. CompareTo lets LINQ sort releases and pick the newest.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TimeSplitters.Launcher
{
	public sealed class GameVersion : IComparable<GameVersion>
	{
		public long Major, Minor, Patch;
		public string Pre;
		/// <summary>
		/// Accepts an optional "v", numbers without leading zeros, a dotted prerelease label and an
		/// ignored "+build" suffix. Numbers that overflow a long also throw.
		/// </summary>
		public static GameVersion Parse(string value)
		{
			var match = Regex.Match(value ?? "", @"^v?(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z.-]+)?$");
			long major, minor, patch;
			if (!match.Success || !long.TryParse(match.Groups[1].Value, out major) || !long.TryParse(match.Groups[2].Value, out minor) || !long.TryParse(match.Groups[3].Value, out patch))
				throw new InvalidDataException("Release tags must use versions such as v1.2.3 or v1.2.3-beta.1.");
			var pre = match.Groups[4].Value;
			foreach (var part in pre.Split('.')) if (part.Length > 1 && part.All(char.IsDigit) && part[0] == '0') throw new InvalidDataException("Invalid numeric prerelease identifier.");
			return new GameVersion { Major = major, Minor = minor, Patch = patch, Pre = pre };
		}
		public int CompareTo(GameVersion other)
		{
			int c = Major.CompareTo(other.Major); if (c != 0) return c;
			c = Minor.CompareTo(other.Minor); if (c != 0) return c;
			c = Patch.CompareTo(other.Patch); if (c != 0) return c;
			// A release outranks its prereleases, so 1.2.3 > 1.2.3-beta.1. Numeric parts compare
			// by length first, so "10" > "9", and a numeric part ranks below an alphanumeric one.
			// When one label is a prefix of the other, the longer label wins: beta.1.1 > beta.1.
			if (Pre == other.Pre) return 0;
			if (Pre.Length == 0) return 1;
			if (other.Pre.Length == 0) return -1;
			var a = Pre.Split('.'); var b = other.Pre.Split('.');
			for (int i = 0; i < Math.Min(a.Length, b.Length); i++) {
				bool ai = a[i].All(char.IsDigit), bi = b[i].All(char.IsDigit);
				c = ai && bi ? (a[i].Length == b[i].Length ? string.CompareOrdinal(a[i], b[i]) : a[i].Length.CompareTo(b[i].Length)) : (ai != bi ? (ai ? -1 : 1) : string.CompareOrdinal(a[i], b[i]));
				if (c != 0) return c;
			}
			return a.Length.CompareTo(b.Length);
		}
	}
}
