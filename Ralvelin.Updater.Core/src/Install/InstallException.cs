using System;

namespace Ralvelin.Updater.Core.Install
{
    /// <summary>An install or check that stopped; Message is already the player's sentence.</summary>
    public class InstallException : Exception
    {
        /// <summary>Kind and Detail come from the inner exception until a caller sets them.</summary>
        public InstallException(string message, Exception inner) : base(message, inner)
        {
            Kind = PlayerErrors.Classify(inner);
            Detail = PlayerErrors.Technical(inner);
        }

        public ProblemKind Kind { get; set; }

        /// <summary>Technical detail for the log view.</summary>
        public string Detail { get; set; }

        /// <summary>The previous files were put back.</summary>
        public bool RolledBack { get; set; }

        /// <summary>A reused local file changed: checking the files again may succeed.</summary>
        public bool CanReplan => Kind == ProblemKind.LocalSourceChanged;
    }
}
