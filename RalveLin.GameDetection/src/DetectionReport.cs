/*
 * Collects the outcome of a detection run in separate lists and turns them into a one-line message
 * for the user. The lists hold verified installations, rejected candidates, hints, per-source
 * errors and the sources that ran. Found depends only on Installations. Summary picks one of three
 * wordings by installation count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveLin.GameDetection
{
    /// <summary>The full, separated result of a detection run.</summary>
    public sealed class DetectionReport
    {
        /// <summary>
        /// The lists have no setters, so callers fill them in place and cannot swap one out for
        /// another list.
        /// </summary>
        public List<GameInstallation> Installations { get; } = new List<GameInstallation>();
        /// <summary>
        /// Rejected candidates appear in Summary only when nothing was found. Once any installation
        /// exists, they are left out of the text.
        /// </summary>
        public List<RejectedCandidate> Rejected { get; } = new List<RejectedCandidate>();
        public List<string> Hints { get; } = new List<string>();
        public List<SourceError> SourceErrors { get; } = new List<SourceError>();
        public List<DiscoverySource> SourcesRun { get; } = new List<DiscoverySource>();
        public TimeSpan Duration { get; set; }

        /// <summary>True when at least one verified installation was found.</summary>
        public bool Found => Installations.Count > 0;

        /// <summary>A short, user-facing summary line.</summary>
        public string Summary
        {
            get
            {
                if (!Found)
                {
                    string s = "Bannerlord was not found on this PC. Start the game once from its launcher, or choose its folder manually " + "(the folder that contains 'bin' and 'Modules').";
                    if (Rejected.Count > 0)
                    {
                        s += " Some locations looked like Bannerlord but were rejected: "
                             + string.Join("; ", Rejected.Select(r => r.Path + " (" + r.Message + ")"));
                    }
                    return s;
                }
                if (Installations.Count == 1)
                {
                    GameInstallation g = Installations[0];
                    // A null GameVersion shows as "(unknown version)" here. The multi-installation
                    // wording below writes nothing in its place.
                    return string.Format("Found Bannerlord {0} ({1}) - mods go to {2}.", g.GameVersion ?? "(unknown version)", g.Store, g.ModulesPath);
                }
                return string.Format("Found {0} Bannerlord installations: ", Installations.Count)
                       + string.Join("; ", Installations.Select(i => string.Format("{0} {1} at {2}", i.Store, i.GameVersion, i.RootPath)));
            }
        }
    }
}
