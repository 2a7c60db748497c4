using System;
using System.Linq;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.Model;

namespace Ralvelin.Updater.Core.News
{
	/// <summary>
	/// What's on the server, as the patcher window says it: "what happened" is a
	/// RELEASE, not a build. A release has at most ONE notes string per language
	/// (ReleaseManifest.Notes), so this is one paragraph for the whole line of change,
	/// not a list.
	///
	/// A release without notes says so, it is never blank and never invented. This
	/// only reads what arrived.
	///
	/// Pure: no display types; the window and the stand-alone tool both render its results.
	/// </summary>
	public static class ReleaseNews
	{
		/// <summary>Longest notes shown; a longer string is cut with an ellipsis.</summary>
		public const int MaxNotesLength = 4000;

		/// <summary>How many recent releases the tool lists below the current one.</summary>
		public const int MaxPrevious = 3;

		/// <summary>What is shown when the release carried no notes.</summary>
		public const string NoNotesText = "No notes for this version.";

		/// <summary>
		/// The release's own notes, cleaned for display, from the manifest the
		/// user is about to install; null when there is no manifest at all. The title is
		/// "&lt;name&gt; &lt;version&gt;" from the event module, or else the first module
		/// that is not the admin client, or the first module, or the release id.
		/// </summary>
		public static NewsEntry FromManifest(ReleaseManifest m, string lang = "en")
		{
			if (m == null) return null;
			string raw = null;
			if (m.Notes != null && m.Notes.Count > 0)
			{
				// Fallback order: the requested language, then "en", then whichever value the
				// dictionary yields first.
				if (!m.Notes.TryGetValue(lang, out raw)
					&& !m.Notes.TryGetValue("en", out raw))
					raw = m.Notes.Values.First();
			}
			return new NewsEntry
			{
				ReleaseId = m.ReleaseId,
				PublishedAt = m.PublishedAt,
				Title = TitleOf(m),
				Notes = CleanNotes(raw)
			};
		}

		public static string TitleOf(ReleaseManifest m)
		{
			// Role names compare ordinally, so "Event" does not match "event".
			ManifestModule mod =
				m.Modules.FirstOrDefault(x => string.Equals(x.Role, ModuleRoles.Event, StringComparison.Ordinal))
				?? m.Modules.FirstOrDefault(x => !string.Equals(x.Role, ModuleRoles.AdminClient, StringComparison.Ordinal))
				?? m.Modules.FirstOrDefault();
			if (mod == null) return m.ReleaseId ?? "this release";
			string name = Clean(mod.DisplayName(), 60);
			string version = Clean(mod.Version, 30);
			// A module without a version gives just its cleaned name, at most 60 characters plus
			// "…".
			return string.IsNullOrEmpty(version) ? name : name + " " + version;
		}

		/// <summary>"What's new in …" — null for no release shown.</summary>
		public static string Heading(NewsEntry e) { return e == null ? null : "What's new in " + e.Title; }

		/// <summary>The notes, or the no-notes sentence when there are none.</summary>
		public static string Body(NewsEntry e)
		{
			if (e == null) return null;
			return e.HasNotes ? e.Notes : NoNotesText;
		}

		/// <summary>
		/// Notes text cleaned for a display control: one newline style, tabs as spaces,
		/// no control, bidirectional or invisible characters, no trailing spaces, and runs
		/// of blank lines collapsed to one. null when nothing readable is left.
		/// </summary>
		public static string CleanNotes(string s)
		{
			if (s == null) return null;
			// Reduce CRLF and a lone CR to ONE \n before anything else looks at the text.
			s = s.Replace("\r\n", "\n").Replace('\r', '\n');
			var sb = new System.Text.StringBuilder(Math.Min(s.Length, MaxNotesLength + 16));
			foreach (char c in s)
			{
				// \n and \t are control characters too, so they must be handled before the
				// IsControl test.
				if (c == '\n' || c == '\t') { sb.Append(c == '\t' ? ' ' : c); continue; }
				if (char.IsControl(c)) continue;     // hostile, not notes: never shown
				if (IsBidiOrInvisible(c)) continue;  // no RTL/invisible games in a patcher window
				sb.Append(c);
			}
			// Trailing spaces are never meaningful.
			var lines = sb.ToString().Split('\n').Select(l => l.TrimEnd()).ToList();
			// Collapse runs of blank lines to one: exactly the paragraph breaks a notes
			// string has, never a wall of empty space.
			var outLines = new System.Collections.Generic.List<string>();
			int blanks = 0;
			foreach (string l in lines)
			{
				// The first blank line of a run is kept and the rest dropped; three blank lines
				// become one.
				if (l.Length == 0) { if (++blanks <= 1) outLines.Add(l); continue; }
				blanks = 0;
				outLines.Add(l);
			}
			// Trimming also removes blank lines at the start and end, so the result never opens
			// with a paragraph break.
			string r = string.Join("\n", outLines).Trim('\n', ' ');
			if (r.Length == 0) return null;
			// The cut text can reach 4001 characters with the ellipsis.
			if (r.Length > MaxNotesLength) r = r.Substring(0, MaxNotesLength).TrimEnd() + "…";
			// CRLF last, so it cannot meet a \n introduced earlier and turn into \r\r\n.
			return r.Replace("\n", Environment.NewLine);
		}

		private static string Clean(string s, int max)
		{
			string r = CleanNotes(s);
			if (r == null) return "";
			// Titles are single lines, so paragraph breaks become spaces.
			r = r.Replace(Environment.NewLine, " ");
			return r.Length <= max ? r : r.Substring(0, max) + "…";
		}

		private static bool IsBidiOrInvisible(char c)
		{
			// Zero-width characters and marks, embeddings and overrides, isolates, and the
			// byte-order mark.
			return (c >= '\u200B' && c <= '\u200F') || (c >= '\u202A' && c <= '\u202E')
				|| (c >= '\u2066' && c <= '\u2069') || c == '\uFEFF';
		}

		/// <summary>
		/// The chronicle page of the site, served at /chronicles/. null for anything that
		/// is not a plain https authority.
		/// </summary>
		public static string ChroniclesUrl(string baseUrl)
		{
			if (string.IsNullOrWhiteSpace(baseUrl)) return null;
			Uri u;
			if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out u)) return null;
			if (u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo)
				|| !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
				return null;
			// Hosts under .example are refused.
			if (u.Host.EndsWith(".example", StringComparison.OrdinalIgnoreCase)) return null;
			return u.GetLeftPart(UriPartial.Authority) + "/chronicles/";
		}
	}

	/// <summary>
	/// The site's own news and musters, rendered as ordinary text without links.
	/// </summary>
	public sealed class SiteHub
	{
		public System.Collections.Generic.List<SiteNewsItem> News { get; set; } = new System.Collections.Generic.List<SiteNewsItem>();
		public System.Collections.Generic.List<Ralvelin.Updater.Core.Schedule.Muster> Musters { get; set; } = new System.Collections.Generic.List<Ralvelin.Updater.Core.Schedule.Muster>();
	}

	/// <summary>
	/// One news item as published by the site.
	/// </summary>
	public sealed class SiteNewsItem
	{
		public string Title { get; set; }
		public string Date { get; set; }
		public string Version { get; set; }
		public string Summary { get; set; }
		public string Text { get; set; }
	}
}
