using System;
using System.Linq;
using System.Text;
using Ralvelin.Updater.Core.Json;

namespace Ralvelin.Updater.Core.News
{
	/// <summary>
	/// A live notice the server shows ABOVE the release news: "we are in battle,
	/// downloads pause until about 21:30". Comes from the host's own control file,
	/// NEVER from a release — with the "event-lock" state, the time it ends and
	/// an optional link (a tiny allow-list).
	///
	/// Pure and hostile-input safe: any unexpected byte parses to null and the updater
	/// behaves as before; the texts are ordinary Text lines, not markup.
	/// </summary>
	public sealed class ServerNotice
	{
		public string Title { get; set; }
		public string Message { get; set; }
		public DateTime? UntilUtc { get; set; }
		public string InstallUrl { get; set; }

		/// <summary>The Google Drive folders the server is allowed to link to; nothing else is ever opened.</summary>
		public static readonly string[] DriveFolders = new string[] { "DRIVE_FOLDER_ID" };

		/// <summary>Largest file we read; a control file is a few hundred bytes.</summary>
		public const long MaxBytes = 16 * 1024;

		/// <summary>
		/// The notice inside the control file; null for absent, oversized or hostile
		/// content, a schema other than 1 or a state other than "event-lock". An
		/// <c>until</c> that has already passed or lies more than a day ahead is
		/// ignored, so a stale lock never shows a time.
		/// </summary>
		public static ServerNotice Parse(byte[] json, string baseUrl)
		{
			// Checked before decoding, so an oversized file is never parsed.
			if (json == null || json.Length == 0 || json.Length > MaxBytes) return null;
			try
			{
				JsonObject o = Json.Json.ParseObject(Encoding.UTF8.GetString(json));
				// Both are compared as strings; a schema stored in any other form is refused.
				if (o.Str("schema") != "1" || o.Str("state") != "event-lock") return null;
				var n = new ServerNotice
				{
					Title = Line(o.Str("title"), 80) ?? "Downloads are paused",
					Message = Text(o.Str("message"), 600)
						?? "The server has paused downloads for now. Already up to date? Start the game as usual.",
					InstallUrl = SafeLink(o.Str("installUrl"), baseUrl)
				};
				DateTime until;
				if (DateTime.TryParse(o.Str("until"), System.Globalization.CultureInfo.InvariantCulture,
					System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
					out until))
				{
					// Fixes the kind to Utc so ToLocalTime later converts rather than guesses.
					until = DateTime.SpecifyKind(until, DateTimeKind.Utc);
					DateTime now = DateTime.UtcNow;
					// A window we cannot have (already over, or further away than any
					// plausible event night — a forgotten file) gets no time.
					if (until > now.AddMinutes(-30) && until < now.AddHours(24)) n.UntilUtc = until;
				}
				return n;
			}
			catch (Exception) { return null; }
		}

		/// <summary>
		/// The installUrl as the updater will NAME it to the user: only this site
		/// (https, no userinfo, no explicit port, same host as <paramref name="baseUrl"/>)
		/// or one of the allowed Google Drive folders. Everything else is dropped: the
		/// notice works without a link.
		/// </summary>
		public static string SafeLink(string url, string baseUrl)
		{
			if (string.IsNullOrWhiteSpace(url) || url.Length > 500) return null;
			Uri u;
			if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return null;
			// IsDefaultPort rejects any explicit port other than 443.
			if (u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo) || !u.IsDefaultPort) return null;
			string host = u.IdnHost;
			if (string.Equals(host, "drive.google.com", StringComparison.OrdinalIgnoreCase))
			{
				string path = u.AbsolutePath.TrimEnd('/');
				// The path must match exactly after trailing slashes are trimmed. The returned
				// link is rebuilt, so any query or fragment is dropped.
				string ok = DriveFolders.FirstOrDefault(f => string.Equals(path, "/drive/folders/" + f, StringComparison.Ordinal));
				return ok == null ? null : "https://drive.google.com/drive/folders/" + ok;
			}
			Uri site;
			// The base must also be https. IdnHost puts both sides in the same ASCII form before
			// comparing.
			if (Uri.TryCreate(baseUrl ?? "", UriKind.Absolute, out site)
				&& site.Scheme == Uri.UriSchemeHttps
				&& string.Equals(site.IdnHost, host, StringComparison.OrdinalIgnoreCase))
				return u.AbsoluteUri;
			return null;
		}

		/// <summary>"Back after the battle, around 21:30." in local time; null without a valid horizon.</summary>
		public string UntilText()
		{
			return UntilUtc.HasValue
				? "Back after the battle, around " + UntilUtc.Value.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "."
				: null;
		}

		private static string Text(string s, int max)
		{
			string r = ReleaseNews.CleanNotes(s);
			if (r == null) return null;
			return r.Length <= max ? r : r.Substring(0, max) + "…";
		}

		private static string Line(string s, int max)
		{
			// Both the platform newline and a bare \n become spaces, so a title is always a single
			// line.
			string r = Text(s, max)?.Replace(Environment.NewLine, " ");
			return r?.Replace("\n", " ");
		}
	}
}
