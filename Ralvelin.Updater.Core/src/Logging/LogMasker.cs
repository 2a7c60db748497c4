using System.Text.RegularExpressions;
using RalveLin.GameDetection;

namespace Ralvelin.Updater.Core.Logging
{
    /// <summary>Takes the account name out of text that leaves the machine (support logs).</summary>
    public static class LogMasker
    {
        /// <summary>
        /// Windows profile segments as the detection report masks them, and every Linux home
        /// folder's name (<c>/home/&lt;user&gt;</c>), which that masking does not see.
        /// </summary>
        public static string Mask(string text)
        {
            if (text == null) return null;
            return Regex.Replace(ReportJson.MaskAll(text, ReportJson.UserNamesToMask()), @"(/home/)[^/\s""']+", "$1<user>");
        }
    }
}
