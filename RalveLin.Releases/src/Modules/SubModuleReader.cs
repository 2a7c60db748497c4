/*
 * Reads a SubModule.xml in one forward XmlReader pass, keeping a stack of open element names so
 * each element's depth and parent are known without building a DOM. Id, Name, Version and
 * ModuleCategory come from children of the root, and dependencies come from both the
 * DependedModules and the DependedModuleMetadatas forms, all feeding one SubModuleInfo. After the
 * pass, a missing Id or Version throws, while an unparsable version or a missing Name only adds a
 * warning. Element and attribute names are compared case-insensitively through Eq.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Modules
{
    /// <summary>
    /// What <see cref="SubModuleReader"/> read out of a <c>SubModule.xml</c>.
    /// </summary>
    public sealed class SubModuleInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string ModuleCategory { get; set; }
        /// <summary>
        /// Add keeps only the first dependency per ordinal id, whichever XML form it came from.
        /// </summary>
        public List<ModuleDependency> DependedModules { get; } = new List<ModuleDependency>();
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>
    /// Pulls the metadata the workflow reads out of a TaleWorlds
    /// <c>SubModule.xml</c>: id, name, version, category and its module
    /// dependencies.
    ///
    /// <c>&lt;Id value="..."/&gt;</c>, <c>&lt;Name value="..."/&gt;</c>
    /// and <c>&lt;Version value="..."/&gt;</c> are matched case-insensitively
    /// only as children of <c>&lt;Module&gt;</c>, and only their <c>value</c>
    /// attribute is read.
    /// </summary>
    public static class SubModuleReader
    {
        public static SubModuleInfo ReadFile(string path)
        {
            return Parse(File.ReadAllBytes(path), path);
        }

        /// <exception cref="InvalidDataException">the document is not a SubModule.xml.</exception>
        public static SubModuleInfo Parse(byte[] bytes, string sourceName = "SubModule.xml")
        {
            // With throwOnInvalidBytes false, invalid UTF-8 bytes become U+FFFD instead of failing
            // the decode.
            string text = new UTF8Encoding(false, false).GetString(bytes);
            // drop a byte-order mark and anything before the first tag
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }
            // If the text has no '<' at all, it is left as is; it then fails either as malformed
            // XML or for lacking an Id, and both end in InvalidDataException.
            int open = text.IndexOf('<');
            if (open > 0)
            {
                text = text.Substring(open);
            }
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreWhitespace = true,
                CheckCharacters = false,
            };
            var info = new SubModuleInfo();
            try
            {
                using (var sr = new StringReader(text))
                using (var xr = XmlReader.Create(sr, settings))
                {
                    // Holds the names of the open non-empty elements, so its count is the depth of
                    // the element being read.
                    var stack = new List<string>();
                    while (xr.Read())
                    {
                        // Self-closing elements are never pushed and produce no EndElement, so
                        // this pop stays balanced with the pushes.
                        if (xr.NodeType == XmlNodeType.EndElement)
                        {
                            stack.RemoveAt(stack.Count - 1);
                            continue;
                        }
                        if (xr.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        string name = xr.LocalName;
                        bool empty = xr.IsEmptyElement;
                        string parent = stack.Count > 0 ? stack[stack.Count - 1] : null;
                        // Depth counts open ancestors: <Module> is 0, <Id> is 1, and
                        // <DependedModule> inside <DependedModules> is 2.
                        int depth = stack.Count;

                        if (depth == 0 && !Eq(name, "Module"))
                        {
                            throw new InvalidDataException(sourceName + ": root element is <" + name + ">, expected <Module>");
                        }
                        if (depth == 1)
                        {
                            // A repeated <Id>, <Name> or <Version> overwrites the earlier value,
                            // so the last one wins.
                            if (Eq(name, "Id")) info.Id = Value(xr);
                            else if (Eq(name, "Name")) info.Name = Value(xr);
                            else if (Eq(name, "Version")) info.Version = Value(xr);
                            else if (Eq(name, "ModuleCategory")) info.ModuleCategory = Value(xr);
                        }
                        else if (depth == 2 && Eq(parent, "DependedModules") && Eq(name, "DependedModule"))
                        {
                            string id = Attr(xr, "Id");
                            if (string.IsNullOrWhiteSpace(id))
                            {
                                info.Warnings.Add("DependedModule without Id ignored");
                            }
                            else
                            {
                                // For example, <DependedModule Id=" Native "
                                // DependentVersion="v1.2.0" Optional="true"/> becomes id "Native",
                                // version "v1.2.0", optional true.
                                Add(info, id.Trim(), Attr(xr, "DependentVersion"), IsTrue(Attr(xr, "Optional")));
                            }
                        }
                        else if (depth == 2 && Eq(parent, "DependedModuleMetadatas") && Eq(name, "DependedModuleMetadata"))
                        {
                            // the newer XML form; only an unordered or load-before
                            // dependency is something this module waits for
                            string order = Attr(xr, "order");
                            string id = Attr(xr, "id");
                            // An entry whose order is LoadAfterThis (or any value other than
                            // LoadBeforeThis) is skipped; a missing order counts as a dependency.
                            if (!string.IsNullOrWhiteSpace(id) && (order == null || Eq(order, "LoadBeforeThis")))
                            {
                                Add(info, id.Trim(), Attr(xr, "version"), IsTrue(Attr(xr, "optional")));
                            }
                        }
                        // The push comes after the checks above, so an element's own name is never
                        // its parent.
                        if (!empty)
                        {
                            stack.Add(name);
                        }
                    }
                }
            }
            catch (XmlException e)
            {
                throw new InvalidDataException(sourceName + ": not well-formed XML: " + e.Message, e);
            }

            if (string.IsNullOrWhiteSpace(info.Id))
            {
                throw new InvalidDataException(sourceName + ": <Id value=...> is missing");
            }
            if (string.IsNullOrWhiteSpace(info.Version))
            {
                throw new InvalidDataException(sourceName + ": <Version value=...> is missing");
            }
            // A version that ModuleVersion.TryParse rejects is still kept exactly as read.
            if (ModuleVersion.TryParse(info.Version) == null)
            {
                info.Warnings.Add("version '" + info.Version + "' is not a Bannerlord version; kept verbatim");
            }
            if (string.IsNullOrWhiteSpace(info.Name))
            {
                info.Warnings.Add("<Name> missing; using the Id");
                info.Name = info.Id;
            }
            return info;
        }

        private static void Add(SubModuleInfo info, string id, string version, bool optional)
        {
            // The ordinal comparison means "Native" and "native" are kept as two separate
            // dependencies, even though element names elsewhere match case-insensitively.
            if (info.DependedModules.Exists(d => string.Equals(d.Id, id, StringComparison.Ordinal)))
            {
                return;
            }
            info.DependedModules.Add(new ModuleDependency
            {
                Id = id,
                Version = string.IsNullOrWhiteSpace(version) ? null : version.Trim(),
                Optional = optional,
            });
        }

        private static string Value(XmlReader r)
        {
            return Attr(r, "value")?.Trim();
        }

        private static string Attr(XmlReader r, string name)
        {
            // Attributes are scanned by index so the name matches case-insensitively.
            // MoveToElement returns the reader to the element, so IsEmptyElement, later Attr calls
            // and the next Read still work from it.
            if (!r.HasAttributes)
            {
                return null;
            }
            for (int i = 0; i < r.AttributeCount; i++)
            {
                r.MoveToAttribute(i);
                if (Eq(r.LocalName, name))
                {
                    string v = r.Value;
                    r.MoveToElement();
                    return v;
                }
            }
            r.MoveToElement();
            return null;
        }

        private static bool IsTrue(string v)
        {
            // Only "true" in any letter case, with surrounding whitespace allowed, counts as true;
            // "1" or "yes" are false.
            return v != null && v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static bool Eq(string a, string b)
        {
            // Null-tolerant: a null parent at depth 0 simply compares unequal.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
