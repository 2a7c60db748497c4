using System;

namespace RalveLin.GameDetection.Parsing;

/// <summary>
/// Reads the <c>URL=</c> line of an internet shortcut (.url) file.
/// </summary>
public static class UrlShortcutFile
{
    public static string? ReadUrl(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // Splitting on '\n' and trimming also drops the '\r' of CRLF files; the first URL= line
        // wins.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
            {
                // Skips the four characters of "URL=".
                return line.Substring(4).Trim();
            }
        }

        return null;
    }
}
