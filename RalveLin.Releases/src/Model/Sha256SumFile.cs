using System;

namespace RalveLin.Releases.Model
{
    /// <summary>
    /// The sha256sum(1) format: "&lt;64 lowercase hex&gt;  &lt;file name&gt;".
    /// </summary>
    public static class Sha256SumFile
    {
        public static string Format(string sha256, string fileName)
        {
            // The hash is lowercased and followed by two spaces and a trailing newline, matching
            // what sha256sum writes.
            return sha256.ToLowerInvariant() + "  " + fileName + "\n";
        }

        /// <exception cref="FormatException">the text is not a sha256sum line.</exception>
        public static (string Sha256, string FileName) Parse(string text)
        {
            // Only the first line is read, and a CRLF ending is allowed.
            string line = (text ?? string.Empty).Split('\n')[0].TrimEnd('\r');
            // The first space must be at position 64, and at least the separator and one character
            // of the name must follow it, so 67 is the shortest possible line.
            if (line.IndexOf(' ') != 64 || line.Length < 67)
            {
                throw new FormatException(".sha256 file is not '<64 hex>  <file name>'");
            }
            string hash = line.Substring(0, 64).ToLowerInvariant();
            // Substring(65) keeps the second separator character, either a space or '*', which is
            // stripped just below.
            string name = line.Substring(65);
            // GNU sha256sum marks binary input with a leading '*'
            if (name.StartsWith(" ", StringComparison.Ordinal) || name.StartsWith("*", StringComparison.Ordinal))
            {
                name = name.Substring(1);
            }
            if (!ManifestValidator.Sha256Pattern.IsMatch(hash) || name.Length == 0)
            {
                throw new FormatException(".sha256 file is not '<64 hex>  <file name>'");
            }
            return (hash, name);
        }
    }
}
