using System;
using System.Globalization;

namespace Ralvelin.Updater.Core.News
{
	/// <summary>One release's news as shown to the user.</summary>
	public sealed class NewsEntry
	{
		public string ReleaseId { get; set; }
		public string PublishedAt { get; set; }
		public string Title { get; set; }
		public string Notes { get; set; }

		public bool HasNotes { get { return !string.IsNullOrEmpty(Notes); } }

		/// <summary>The publish date in local time ("3 March 2024"); empty when it cannot be read.</summary>
		public string DateLabel
		{
			get
			{
				DateTime d;
				// A date without an offset is read as UTC, then shown in the user's zone.
				if (!DateTime.TryParse(PublishedAt, CultureInfo.InvariantCulture,
					DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
					return "";
				// The culture is fixed, so month names do not follow the machine's language.
				return d.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
			}
		}
	}
}
