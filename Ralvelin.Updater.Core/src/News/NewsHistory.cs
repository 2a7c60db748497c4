using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ralvelin.Updater.Core.Json;
using Ralvelin.Updater.Core.Model;

namespace Ralvelin.Updater.Core.News
{
	/// <summary>
	/// The last few releases this computer looked at, newest first. This file IS the
	/// updater's memory of what it already saw: the first run finds an empty file, shows the
	/// release as "new", and writes it down; later runs find it here, so a release already
	/// seen is not news again.
	///
	/// Ten entries, one per release. A file that cannot be read fails closed — an empty
	/// history, never someone else's notes. Saved through a temporary file and a replace,
	/// so a power cut never leaves a half-written file; a failed save is ignored, the
	/// history is an aid, not a correctness file.
	/// </summary>
	public sealed class NewsHistory
	{
		public const int MaxEntries = 10;

		private readonly string _file;
		private readonly List<NewsEntry> _entries = new List<NewsEntry>();

		public NewsHistory(string file)
		{
			_file = file;
			Load();
		}

		/// <summary>news.json under the updater's own folder.</summary>
		public static string DefaultFile(UpdaterPaths p)
		{
			return Path.Combine(p.Home, "news.json");
		}

		/// <summary>Known releases, newest release date first.</summary>
		public IReadOnlyList<NewsEntry> Entries { get { return _entries; } }

		/// <summary>
		/// Remember this entry (or update the one with the same release id to the newest
		/// content). Returns true when something changed that is worth a save; re-taking an
		/// identical entry is not a change.
		/// </summary>
		public bool Record(NewsEntry e)
		{
			if (e == null || string.IsNullOrEmpty(e.ReleaseId)) return false;
			// Ids are unique in the list, so at most one previous entry exists.
			NewsEntry prev = _entries.FirstOrDefault(x => x.ReleaseId == e.ReleaseId);
			if (prev != null && prev.Notes == e.Notes && prev.Title == e.Title && prev.PublishedAt == e.PublishedAt)
				return false;
			if (prev != null) _entries.Remove(prev);
			// A copy is stored, so later edits to the caller's entry do not reach the history.
			_entries.Add(new NewsEntry { ReleaseId = e.ReleaseId, PublishedAt = e.PublishedAt, Title = e.Title, Notes = e.Notes });
			// Sort before trimming, so the entries with the oldest dates are the ones dropped.
			Sort();
			while (_entries.Count > MaxEntries)
				_entries.RemoveAt(_entries.Count - 1);
			return true;
		}

		/// <summary>
		/// The releases older than <paramref name="current"/>, newest first, with notes;
		/// at most <paramref name="max"/> of them.
		/// </summary>
		public List<NewsEntry> Previous(NewsEntry current, int max = 3)
		{
			if (current == null) return new List<NewsEntry>();
			// A missing date keys as "" and sorts oldest. Ordinal comparison follows time order
			// only when all dates share one fixed-width format.
			string cur = Key(current.PublishedAt);
			// _entries is already newest first, so Take keeps the newest of the older releases.
			return _entries.Where(x => x.ReleaseId != current.ReleaseId && x.HasNotes
				&& string.CompareOrdinal(Key(x.PublishedAt), cur) < 0).Take(max).ToList();
		}

		public void Save()
		{
			try
			{
				var arr = new List<object>();
				foreach (NewsEntry e in _entries)
				{
					arr.Add(new JsonObject { ["releaseId"] = e.ReleaseId, ["publishedAt"] = e.PublishedAt,
						["title"] = e.Title, ["notes"] = e.Notes });
				}
				var root = new JsonObject { ["schema"] = 1, ["releases"] = arr };
				Directory.CreateDirectory(Path.GetDirectoryName(_file));
				string tmp = _file + ".tmp";
				File.WriteAllText(tmp, Json.Json.Write(root, true, false), new UTF8Encoding(false));
				// File.Replace needs an existing target, so the first save moves the temporary
				// file instead.
				if (File.Exists(_file)) File.Replace(tmp, _file, null);
				else File.Move(tmp, _file);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// A full or read-only disk must not fail an update run.
			}
		}

		private void Load()
		{
			try
			{
				if (!File.Exists(_file)) return;
				JsonObject root = Json.Json.ParseObject(File.ReadAllText(_file, Encoding.UTF8));
				foreach (JsonObject e in root.Objs("releases"))
				{
					string id = e.Str("releaseId");
					// When an id appears twice in the file, the first occurrence wins.
					if (string.IsNullOrEmpty(id) || _entries.Any(x => x.ReleaseId == id)) continue;
					_entries.Add(new NewsEntry
					{
						ReleaseId = id,
						PublishedAt = e.Str("publishedAt"),
						Title = ReleaseNewsTitle(e.Str("title"), id),
						Notes = ReleaseNews.CleanNotes(e.Str("notes"))
					});
				}
				Sort();
				while (_entries.Count > MaxEntries) _entries.RemoveAt(_entries.Count - 1);
			}
			catch (Exception)
			{
				// Any failure empties the list, including entries added before the failure.
				_entries.Clear();
			}
		}

		private static string ReleaseNewsTitle(string t, string id)
		{
			string r = ReleaseNews.CleanNotes(t);
			if (r == null) return id;
			r = r.Replace(Environment.NewLine, " ");
			return r.Length <= 100 ? r : r.Substring(0, 100) + "…";
		}

		private void Sort()
		{
			// b before a gives descending order, newest first.
			_entries.Sort((a, b) => string.CompareOrdinal(Key(b.PublishedAt), Key(a.PublishedAt)));
		}

		private static string Key(string publishedAt)
		{
			return publishedAt ?? "";
		}
	}
}
