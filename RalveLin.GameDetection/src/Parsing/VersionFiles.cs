using System;
using System.IO;
using System.Xml;

namespace RalveLin.GameDetection.Parsing;

/// <summary>
/// Reads the version strings from a game's <c>version.xml</c> and a module's
/// <c>SubModule.xml</c>.
/// </summary>
public static class VersionFiles
{
    /// <summary>
    /// The game version from a <c>version.xml</c>: the <c>Singleplayer Value</c>,
    /// falling back to the first <c>Value</c> of any element. <c>null</c> when
    /// none is found or the document cannot be read.
    /// </summary>
    public static string? ReadGameVersionXml(string xml)
    {
        // Load returns null for blank or malformed text, so an unreadable file and one with no
        // version both end here as null.
        var root = Load(xml)?.DocumentElement;
        if (root is null)
        {
            return null;
        }

        // The Singleplayer pass runs over every child before any fallback, so a Singleplayer
        // element that follows another element with a Value still wins.
        foreach (XmlNode node in root.ChildNodes)
        {
            if (node is XmlElement section
                && string.Equals(section.Name, "Singleplayer", StringComparison.OrdinalIgnoreCase))
            {
                // A Singleplayer element without a Value attribute returns null here, and the
                // first-Value fallback is not tried.
                return Attr(section, "Value");
            }
        }

        // Only direct children of the root are searched; nested elements are never considered.
        foreach (XmlNode node in root.ChildNodes)
        {
            if (node is XmlElement element && Attr(element, "Value") is { } value)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// The mod version from a <c>SubModule.xml</c> &lt;Version value="…" /&gt;,
    /// trimmed and otherwise kept as written for the caller to interpret.
    /// </summary>
    public static string? ReadSubModuleVersion(string xml)
    {
        var root = Load(xml)?.DocumentElement;
        if (root is null)
        {
            return null;
        }

        foreach (XmlNode node in root.ChildNodes)
        {
            if (node is XmlElement element
                && string.Equals(element.Name, "Version", StringComparison.OrdinalIgnoreCase))
            {
                // The attribute is matched case-insensitively, so "value" and "Value" both match;
                // the first Version child wins even if it has no such attribute.
                return Attr(element, "value");
            }
        }

        return null;
    }

    /// <summary>
    /// Parses a version document with DTD processing prohibited and external
    /// resolution off. <c>null</c> when the text is empty or malformed.
    /// </summary>
    private static XmlDocument? Load(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        try
        {
            var document = new XmlDocument { XmlResolver = null };
            // A leading byte-order mark left in decoded text would make the reader reject the
            // document, so it is stripped first.
            using var text = new StringReader(xml.TrimStart('\uFEFF'));
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };
            using XmlReader reader = XmlReader.Create(text, settings);
            document.Load(reader);
            return document;
        }
        catch
        {
            return null;
        }
    }

    private static string? Attr(XmlElement element, string name)
    {
        foreach (XmlAttribute attribute in element.Attributes)
        {
            if (string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                // When attribute names differ only by case, the first in document order is
                // returned.
                return attribute.Value?.Trim();
            }
        }

        return null;
    }
}
