/*
 * Ticks the given mod packs in the Multiplayer list of the launcher's XML settings file, keeping
 * them in the given order and below every official module. Inspect only reads the file and
 * reports. Apply first refuses if the probe sees the game or launcher running. It then loads the
 * file, or builds a fresh document, and stops early if IsSatisfied already holds. Otherwise Fix
 * rearranges the entries, Serialize produces the bytes, the old file is copied to a timestamped
 * backup, and the new bytes replace the file atomically. Apply returns an undo record holding the
 * SHA-256 of those bytes, and Undo puts the old list back only while the file still hashes to that
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.Model;

namespace Ralvelin.Updater.Core.Game
{
    /// <summary>
    /// Ticks our mod packs in the Bannerlord launcher's Multiplayer list.
    ///
    /// The launcher keeps this list in Configs/LauncherData.xml, under the Documents folder. It saves that file
    /// when it closes, so a write made while it is open is lost.
    /// </summary>
    public sealed class LauncherSelection
    {
        /// <summary>
        /// The probe may be null, in which case Running treats nothing as running. The now function
        /// exists only to stamp backup names and defaults to local time.
        /// </summary>
        public LauncherSelection(string filePath, IProcessProbe probe, Func<DateTime> now = null)
        {
            FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
            _probe = probe;
            _now = now ?? (() => DateTime.Now);
        }

        public string FilePath { get; }

        public const string FileName = "LauncherData.xml";

        // Modules that ship with the game.
        public static readonly string[] OfficialModuleIds =
        {
            "Native", "SandBoxCore", "Sandbox", "SandBox", "CustomBattle",
            "StoryMode", "BirthAndDeath", "Multiplayer", "DedicatedCustomServerHelper", "NavalDLC"
        };

        // Recognised only so that the user can be told one of them is still ticked.
        // They are never ticked or unticked by us.
        public static readonly string[] LegacyRalveLinIds = { "RalvelinMpEvent", "LotRMPEvent", "LOTRMPEvent", "RalvelinMPEvent" };

        /// <summary>
        /// Backup names are FilePath + this marker + stamp + ".xml". Backups finds them by the same
        /// pattern, so both must change together.
        /// </summary>
        public const string BackupMarker = ".ralvelin-backup-";
        /// <summary>
        /// PruneBackups keeps this many backups, counting from the start of the name-sorted list
        /// that Backups returns.
        /// </summary>
        public const int BackupsKept = 5;

        private readonly IProcessProbe _probe;
        private readonly Func<DateTime> _now;

        /// <summary>
        /// Returns null when the Documents folder cannot be resolved. The constructor throws on a
        /// null path, so a caller must check the result first.
        /// </summary>
        public static string DefaultPath()
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return string.IsNullOrEmpty(documents)
                ? null
                : Path.Combine(documents, "Mount and Blade II Bannerlord", "Configs", FileName);
        }

        /// <summary>
        /// The mod packs to tick, the core pack first, then the others in the order the manifest lists them.
        /// </summary>
        public static List<LauncherModule> ModulesFor(ReleaseManifest m)
        {
            var list = new List<LauncherModule>();
            if (m == null) return list;

            // The admin client and entries with an empty Id are dropped. LINQ orderby is a stable
            // sort, so the core module comes first and the rest keep manifest order: [Extra, Core,
            // Admin] becomes [Core, Extra].
            foreach (var x in from x in m.Modules
                              where !string.Equals(x.Role, ModuleRoles.AdminClient, StringComparison.Ordinal)
                                    && !string.IsNullOrEmpty(x.Id)
                              orderby string.Equals(x.Role, ModuleRoles.Core, StringComparison.Ordinal) ? 0 : 1
                              select x)
                list.Add(new LauncherModule(x.Id, x.Version, x.DisplayName()));

            return list;
        }


        /// <summary>
        /// Read-only: no process check and no write. A missing file counts as Refused, because
        /// nothing is ticked.
        /// </summary>
        public LauncherSelectionResult Inspect(IReadOnlyList<LauncherModule> mods)
        {
            var r = new LauncherSelectionResult { FilePath = FilePath };
            if (mods == null || mods.Count == 0) return Refuse(r, "There is nothing to tick yet: install the mod first.");

            if (!File.Exists(FilePath))
            {
                r.Outcome = LauncherSelectionOutcome.Refused;
                r.Message = "The launcher has no saved mod list yet, so " + Names(mods) +
                            " are not ticked.";
                return r;
            }

            if (!TryLoad(r, out var doc)) return r;
            // With create: false, a missing MultiplayerData or ModDatas gives null. Entries treats
            // null as an empty list, so any non-empty mods list fails IsSatisfied.
            var md = ModDatas(doc, create: false);
            ReportLegacy(md, r);
            if (IsSatisfied(md, mods))
            {
                r.Outcome = LauncherSelectionOutcome.AlreadyTicked;
                r.Message = Names(mods) + " are ticked in the launcher's Multiplayer tab.";
            }
            else
            {
                r.Outcome = LauncherSelectionOutcome.Refused;
                r.Message = Names(mods) + " are not all ticked in the launcher's Multiplayer tab yet.";
            }

            return r;
        }

        public LauncherSelectionResult Apply(IReadOnlyList<LauncherModule> mods)
        {
            var r = new LauncherSelectionResult { FilePath = FilePath };
            if (mods == null || mods.Count == 0) return Refuse(r, "There is nothing to tick yet: install the mod first.");

            // Checked before anything is read or written, since the launcher overwrites the file
            // when it closes.
            var running = Running();
            if (running != null) return Refuse(r, running);

            bool existed = File.Exists(FilePath);
            // An empty file is treated like a missing one: a fresh list is written, but the empty file is still backed up.
            var empty = existed && SafeLength(FilePath) == 0;

            XDocument doc;
            // SafeLength returns -1 when the length cannot be read, so such a file counts as
            // non-empty and goes to TryLoad, which reports the read failure.
            if (existed && !empty)
            {
                if (!TryLoad(r, out doc)) return r;
            }
            else
            {
                // A minimal skeleton with both mod lists present, so ModDatas below finds the
                // Multiplayer list without creating it.
                doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
                    new XElement("UserData",
                        new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                        new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
                        new XElement("GameType", "Multiplayer"),
                        new XElement("SingleplayerData", new XElement("ModDatas")),
                        new XElement("MultiplayerData", new XElement("ModDatas")),
                        new XElement("DLLCheckData", new XElement("DLLData"))));
            }

            var md = ModDatas(doc, create: true);
            ReportLegacy(md, r);
            // When the list already satisfies the request, nothing is written and no backup is
            // made, so the file stays byte-for-byte as it was.
            if (IsSatisfied(md, mods))
            {
                r.Outcome = LauncherSelectionOutcome.AlreadyTicked;
                r.Message = Names(mods) + " are already ticked in the launcher's Multiplayer tab. Nothing was changed.";
                AppendLegacyAdvice(r);
                return r;
            }

            Fix(md, mods);

            var bytes = Serialize(doc);
            // The hash covers exactly the bytes written. Undo compares the file against it to tell
            // whether the launcher has saved since.
            var undo = new LauncherSelectionUndo { FilePath = FilePath, WrittenSha256 = Sha256(bytes) };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The copy runs before the write, so if the copy fails the original is untouched.
                // A file that existed but was empty is still backed up, which lets Undo restore it
                // instead of deleting.
                if (existed)
                {
                    undo.BackupPath = NewBackupPath();
                    File.Copy(FilePath, undo.BackupPath);
                }
                // If this write fails after the copy succeeded, the backup stays on disk, and a
                // later successful Apply counts it when pruning.
                WriteAtomic(FilePath, bytes);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                       ex is NotSupportedException || ex is System.Security.SecurityException)
            {
                r.Outcome = LauncherSelectionOutcome.Failed;
                r.Message = "Could not save the launcher's mod list (" + ex.Message + "). " +
                            "Nothing was changed: tick " + Names(mods) + " yourself in the launcher's Multiplayer tab.";
                return r;
            }

            // Pruning runs only after a successful write, so a failed save never removes an older
            // backup.
            PruneBackups();
            r.Outcome = LauncherSelectionOutcome.Changed;
            r.CreatedFile = !existed;
            r.BackupPath = undo.BackupPath;
            r.Undo = undo;
            r.Message = "Done: " + Names(mods) + " are ticked in the launcher's Multiplayer tab." +
                        (undo.BackupPath != null ? " The previous list is saved as " + Path.GetFileName(undo.BackupPath) + "." : "");
            AppendLegacyAdvice(r);
            return r;
        }

        public LauncherSelectionResult Undo(LauncherSelectionUndo undo)
        {
            var r = new LauncherSelectionResult { FilePath = FilePath };
            // Paths are compared case-insensitively, so an undo record made for the same file
            // under different casing is still accepted.
            if (undo == null || !string.Equals(undo.FilePath, FilePath, StringComparison.OrdinalIgnoreCase))
                return Refuse(r, "There is nothing to undo.");

            var running = Running();
            if (running != null) return Refuse(r, running);

            try
            {
                // A missing file or a different hash means someone wrote after Apply, so restoring
                // would discard their changes.
                if (!File.Exists(FilePath) ||
                    !string.Equals(Sha256(File.ReadAllBytes(FilePath)), undo.WrittenSha256, StringComparison.Ordinal))
                    return Refuse(r, "The launcher has saved its mod list since, so it was not put back automatically " +
                                     "(that would lose your later changes)." +
                                     (undo.BackupPath != null ? " The old list is still in " + undo.BackupPath + "." : ""));

                // A null BackupPath means Apply created the file, so deleting it restores the
                // earlier state.
                if (undo.BackupPath == null)
                {
                    File.Delete(FilePath);
                    r.Outcome = LauncherSelectionOutcome.Changed;
                    r.Message = "Undone: the launcher's mod list is back to how it was (it had none saved).";
                    return r;
                }

                if (!File.Exists(undo.BackupPath))
                    return Refuse(r, "The backup " + undo.BackupPath + " is gone, so nothing was changed.");

                // The backup is restored through the same temp-and-replace path and is left in
                // place afterwards.
                WriteAtomic(FilePath, File.ReadAllBytes(undo.BackupPath));
                r.Outcome = LauncherSelectionOutcome.Changed;
                r.BackupPath = undo.BackupPath;
                r.Message = "Undone: the launcher's mod list is back to how it was. " +
                            "The backup stays in " + Path.GetFileName(undo.BackupPath) + ".";
                return r;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                       ex is NotSupportedException)
            {
                r.Outcome = LauncherSelectionOutcome.Failed;
                r.Message = "Could not undo (" + ex.Message + ").";
                return r;
            }
        }

        private string Running()
        {
            IReadOnlyList<RunningProcessInfo> running;
            // Any exception from the probe is swallowed, so a probe failure lets Apply and Undo
            // proceed.
            try { running = _probe?.RunningGameProcesses() ?? new List<RunningProcessInfo>(); }
            // The launcher has to stop or it writes the file back when it closes. A failed look counts as nothing running.
            catch (Exception) { running = new List<RunningProcessInfo>(); }
            if (running.Count == 0) return null;
            // Process names are de-duplicated case-insensitively, so two instances of one program
            // are named once.
            return "Close the Bannerlord launcher and the game first (" +
                   string.Join(", ", running.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase)) +
                   " is running): the launcher saves its own list when it closes and would undo the change. " +
                   "Nothing was changed.";
        }

        private static LauncherSelectionResult Refuse(LauncherSelectionResult r, string message)
        {
            r.Outcome = LauncherSelectionOutcome.Refused;
            r.Message = message;
            return r;
        }

        /// <summary>
        /// On failure this sets a Refused result on r, leaves doc null and returns false, so
        /// callers only need to return r. FileShare.ReadWrite lets the read succeed while another
        /// process holds the file open for writing. PreserveWhitespace keeps the original text
        /// nodes until Serialize strips them.
        /// </summary>
        private bool TryLoad(LauncherSelectionResult r, out XDocument doc)
        {
            doc = null;
            try
            {
                // The format has no use for DTDs; prohibiting them keeps external entities out.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var s = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var xr = XmlReader.Create(s, settings))
                    doc = XDocument.Load(xr, LoadOptions.PreserveWhitespace);
            }
            catch (Exception ex) when (ex is XmlException || ex is IOException ||
                                       ex is UnauthorizedAccessException || ex is NotSupportedException)
            {
                Refuse(r, "The launcher's settings file could not be read (" + ex.Message +
                          "), so it was left as it is. Tick the mods yourself in the launcher's Multiplayer tab.");
                return false;
            }

            // The root must be UserData with no namespace. Any other root would make the later
            // Element("MultiplayerData") lookups miss and add a second list.
            if (doc.Root == null || doc.Root.Name.LocalName != "UserData" ||
                doc.Root.Name.Namespace != XNamespace.None)
            {
                Refuse(r, "The launcher's settings file is not in the format this app knows, so it was " +
                          "left as it is. Tick the mods yourself in the launcher's Multiplayer tab.");
                doc = null;
                return false;
            }

            // Anything but <UserModData> in the Multiplayer list is a shape this app does not know: leave the file alone.
            var datas = doc.Root.Element("MultiplayerData")?.Element("ModDatas");
            // Applies only when the Multiplayer list exists. A file without it is accepted, and
            // Apply creates the list.
            if (datas != null && datas.Elements().Any(e => e.Name.LocalName != "UserModData"))
            {
                Refuse(r, "The launcher's Multiplayer list contains something this app does not know, so it was " +
                          "left as it is. Tick the mods yourself in the launcher.");
                doc = null;
                return false;
            }
            return true;
        }

        private static long SafeLength(string path)
        {
            try { return new FileInfo(path).Length; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Returns the ModDatas element, or null when create is false and it is missing. A new
        /// MultiplayerData goes after SingleplayerData, else after GameType, else first under the
        /// root, which matches the skeleton's order.
        /// </summary>
        private static XElement ModDatas(XDocument doc, bool create)
        {
            var root = doc.Root;
            var data = root.Element("MultiplayerData");
            if (data == null)
            {
                if (!create) return null;
                data = new XElement("MultiplayerData");
                var anchor = root.Element("SingleplayerData") ?? root.Element("GameType");
                if (anchor != null) anchor.AddAfterSelf(data);
                else root.AddFirst(data);
            }
            var md = data.Element("ModDatas");
            if (md == null)
            {
                if (!create) return null;
                md = new XElement("ModDatas");
                data.AddFirst(md);
            }
            return md;
        }

        private static string IdOf(XElement e) => (string)e.Element("Id");

        /// <summary>
        /// The text is trimmed, then only "true" or "1" counts, case-sensitively, so "True" is read
        /// as not ticked and Apply will set it to "true".
        /// </summary>
        private static bool IsTicked(XElement e)
        {
            var v = ((string)e.Element("IsSelected"))?.Trim();
            return v == "true" || v == "1";
        }

        private static List<XElement> Entries(XElement md)
            => md == null ? new List<XElement>() : md.Elements("UserModData").ToList();

        /// <summary>Each listed once, ticked, in the given order, and below the last official module.</summary>
        internal static bool IsSatisfied(XElement md, IReadOnlyList<LauncherModule> mods)
        {
            var entries = Entries(md);
            // prev holds the index of the previous module's entry, so each found entry must sit at
            // or after it. For entries [A, Native, B] and mods [A, B], A is at 0 and B is at 2, so
            // the order holds.
            int prev = -1;
            foreach (var m in mods)
            {
                // An Id that is missing or listed more than once counts as not ticked.
                var mine = entries.Select((e, i) => new { e, i }).Where(x => IdOf(x.e) == m.Id).ToList();
                if (mine.Count != 1) return false;
                if (!IsTicked(mine[0].e)) return false;
                if (mine[0].i < prev) return false;
                prev = mine[0].i;
            }
            int lastOfficial = LastOfficialIndex(entries);
            // prev stays -1 only when mods is empty. Otherwise order is already checked, so
            // testing that the first of ours lies after the last official one covers them all. For
            // [Native, A, Multiplayer, B], A at 1 is not above 2, so the result is false.
            return prev < 0 || entries.FindIndex(e => mods.Any(m => m.Id == IdOf(e))) > lastOfficial;
        }

        /// <summary>Index of the last official module in the list, or -1 if there is none.</summary>
        private static int LastOfficialIndex(List<XElement> entries)
        {
            int last = -1;
            for (int i = 0; i < entries.Count; i++)
                if (OfficialModuleIds.Contains(IdOf(entries[i]), StringComparer.Ordinal)) last = i;
            return last;
        }

        /// <summary>Our block goes where the first of ours was found, else at the end; never above an official module.</summary>
        internal static void Fix(XElement md, IReadOnlyList<LauncherModule> mods)
        {
            // at is the position of the first of ours in the original list, or -1 if none is
            // listed.
            var before = Entries(md);
            var ourIds = new HashSet<string>(mods.Select(m => m.Id), StringComparer.Ordinal);
            int at = before.FindIndex(e => ourIds.Contains(IdOf(e)));

            // Every entry of ours is taken out; the first one for each Id is kept to be written back.
            var carried = new Dictionary<string, XElement>(StringComparer.Ordinal);
            foreach (var e in before.Where(e => ourIds.Contains(IdOf(e))).ToList())
            {
                // With duplicates, the first entry for an Id is kept as the template and every
                // copy is removed, so the result lists each Id once.
                if (!carried.ContainsKey(IdOf(e))) carried[IdOf(e)] = e;
                RemoveWithWhitespace(e);
            }

            var entries = Entries(md);
            // Example: before is [Native, X, A, Multiplayer, B] with mods [A, B], so at is 2. What
            // is left is [Native, X, Multiplayer] and index is 2. The last official entry is at 2,
            // so index becomes 3, which equals Count, and the block is appended after Multiplayer.
            int index = at < 0
                ? entries.Count
                : before.Take(at).Count(e => !ourIds.Contains(IdOf(e))); // where they are, among what is left
            index = Math.Max(index, LastOfficialIndex(entries) + 1);     // but never above anything the game knows

            var block = new List<XElement>();
            foreach (var m in mods)
            {
                XElement ud;
                if (carried.TryGetValue(m.Id, out var kept))
                {
                    // The existing entry with everything in it: only the tick is set.
                    ud = new XElement(kept);
                    var tick = ud.Element("IsSelected");
                    if (tick != null) tick.Value = "true"; else ud.Add(new XElement("IsSelected", "true"));
                }
                else
                {
                    // The launcher's own shape and order.
                    ud = new XElement("UserModData", new XElement("Id", m.Id));
                    // LastKnownVersion is left out when the manifest gives no version.
                    if (!string.IsNullOrEmpty(m.Version)) ud.Add(new XElement("LastKnownVersion", m.Version));
                    ud.Add(new XElement("IsSelected", "true"));
                }
                block.Add(ud);
            }

            // The text between entries is dropped; indentation is written again on save.
            foreach (var t in md.Nodes().OfType<XText>().ToList()) t.Remove();
            // When index equals Count the block is appended; otherwise it goes before the entry
            // now at that position.
            if (index >= entries.Count) md.Add(block);
            else entries[index].AddBeforeSelf(block);
        }

        private static void RemoveWithWhitespace(XElement e)
        {
            // Only a whitespace-only text node directly before the entry is removed, so no blank
            // gap is left where it stood.
            if (e.PreviousNode is XText t && string.IsNullOrWhiteSpace(t.Value)) t.Remove();
            e.Remove();
        }

        private static void ReportLegacy(XElement md, LauncherSelectionResult r)
        {
            // Only ticked legacy Ids are reported, each once, however often they are listed.
            foreach (var e in Entries(md))
            {
                var id = IdOf(e);
                if (id != null && LegacyRalveLinIds.Contains(id, StringComparer.Ordinal) && IsTicked(e) &&
                    !r.OtherRalveLinEntries.Contains(id))
                    r.OtherRalveLinEntries.Add(id);
            }
        }

        private static void AppendLegacyAdvice(LauncherSelectionResult r)
        {
            if (r.OtherRalveLinEntries.Count == 0) return;
            r.Message += " An older RalveLin module (" + string.Join(", ", r.OtherRalveLinEntries) +
                         ") is also ticked; it was left as it is. Untick it in the launcher if you no longer play with it.";
        }

        /// <summary>
        /// Expects at least one module, which Inspect and Apply check before calling. Three names
        /// give "A, B and C", and one name is returned alone.
        /// </summary>
        private static string Names(IReadOnlyList<LauncherModule> mods)
        {
            var n = mods.Select(m => m.DisplayName).ToList();
            return n.Count == 1 ? n[0] : string.Join(", ", n.Take(n.Count - 1)) + " and " + n[n.Count - 1];
        }

        /// <summary>
        /// The bytes that are written to disk and hashed for the undo check.
        /// </summary>
        internal static byte[] Serialize(XDocument doc)
        {
            // Whitespace-only text between elements is removed so that the writer indents everything the same way.
            foreach (var t in doc.DescendantNodes().OfType<XText>()
                                 .Where(t => !(t is XCData) && string.IsNullOrWhiteSpace(t.Value) &&
                                             t.Parent != null && t.Parent.HasElements)
                                 .ToList())
                t.Remove();
            using (var ms = new MemoryStream())
            {
                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true),
                };
                using (var xw = XmlWriter.Create(ms, settings))
                    doc.Save(xw);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The temp file sits next to the target, so Replace or Move stays on one volume. The
        /// finally block removes a leftover temp file after a failed swap and ignores a failure to
        /// delete it.
        /// </summary>
        private static void WriteAtomic(string path, byte[] bytes)
        {
            var tmp = path + ".ralvelin-tmp";
            File.WriteAllBytes(tmp, bytes);
            try
            {
                if (File.Exists(path)) File.Replace(tmp, path, null, ignoreMetadataErrors: true);
                else File.Move(tmp, path);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Stamps have one-second resolution, so a clash within the same second gets "-2", then
        /// "-3", until the name is free.
        /// </summary>
        private string NewBackupPath()
        {
            var stamp = _now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var path = FilePath + BackupMarker + stamp + ".xml";
            for (int i = 2; File.Exists(path); i++)
                path = FilePath + BackupMarker + stamp + "-" + i + ".xml";
            return path;
        }

        /// <summary>
        /// Returns backup paths sorted by file name in descending ordinal order. The fixed-width
        /// stamp makes later seconds sort first. Returns an empty list when the folder is missing
        /// or cannot be read.
        /// </summary>
        public List<string> Backups()
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!Directory.Exists(dir)) return new List<string>();
                return Directory.GetFiles(dir, Path.GetFileName(FilePath) + BackupMarker + "*.xml")
                                .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal)
                                .ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// A backup that cannot be deleted is skipped and is tried again after the next successful
        /// Apply.
        /// </summary>
        private void PruneBackups()
        {
            foreach (var old in Backups().Skip(BackupsKept))
                try { File.Delete(old); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Lowercase hex without dashes, 64 characters, compared ordinally in Undo.
        /// </summary>
        private static string Sha256(byte[] b)
        {
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }
    }
}
