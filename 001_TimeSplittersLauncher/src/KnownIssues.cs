/*
 * Turns one page of issue-list JSON from GitHub into the open issues labelled bug, for the
 * launcher's known-issues list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TimeSplitters.Launcher
{
	public sealed class KnownIssue
	{
		public long Number; public string Title;
		public string Url { get { return "https://github.com/TaldaRa/timesplitters-future-perfect-pc/issues/" + Number.ToString(CultureInfo.InvariantCulture); } }
	}

	public sealed class KnownIssues
	{
		public const string TrackerUrl = "https://github.com/TaldaRa/timesplitters-future-perfect-pc/issues?q=is%3Aissue%20is%3Aopen%20label%3Abug";
		public KnownIssue[] Items = new KnownIssue[0];
		public DateTime CheckedUtc;

		/// <summary>
		/// A page of exactly 100 items sets more so the caller fetches the next page, and more than
		/// 100 items is rejected. Entries carrying pull_request are skipped, as are closed issues.
		/// Any other state, a missing label array or a blank label throws. Labels may be plain
		/// strings or objects with a name, and "bug" matches case-insensitively.
		/// </summary>
		internal static KnownIssue[] ParsePage(string json, out bool more)
		{
			var array = Json.Serializer().DeserializeObject(json) as object[];
			if (array == null || array.Length > 100) throw new InvalidDataException("GitHub returned invalid issue information.");
			more = array.Length == 100;
			var found = new List<KnownIssue>();
			foreach (var item in array)
			{
				var issue = item as Dictionary<string, object>;
				if (issue == null) throw new InvalidDataException("GitHub returned an invalid issue.");
				if (issue.ContainsKey("pull_request")) continue;
				var state = Json.String(issue, "state");
				if (state != "open" && state != "closed") throw new InvalidDataException("GitHub returned an invalid issue state.");
				if (state != "open") continue;
				object labelObject;
				var labels = issue.TryGetValue("labels", out labelObject) ? labelObject as object[] : null;
				if (labels == null) throw new InvalidDataException("GitHub returned invalid issue labels.");
				bool bug = false;
				foreach (var label in labels)
				{
					var name = label as string ?? (label as Dictionary<string, object> == null ? "" : Json.String((Dictionary<string, object>)label, "name"));
					if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("GitHub returned an invalid issue label.");
					if (string.Equals(name, "bug", StringComparison.OrdinalIgnoreCase)) bug = true;
				}
				if (!bug) continue;
				var title = Json.String(issue, "title"); long number;
				// NumberStyles.None rejects signs and spaces, so only a positive plain digit
				// string is accepted.
				if (!long.TryParse(Json.String(issue, "number"), NumberStyles.None, CultureInfo.InvariantCulture, out number) || number <= 0 || string.IsNullOrWhiteSpace(title))
					throw new InvalidDataException("GitHub returned an invalid bug report.");
				// Control characters become spaces. A title longer than 300 characters is cut to
				// 297 characters plus an ellipsis, giving 298.
				title = new string(title.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
				if (title.Length > 300) title = title.Substring(0, 297) + "…";
				found.Add(new KnownIssue { Number = number, Title = title });
			}
			return found.ToArray();
		}
	}
}
