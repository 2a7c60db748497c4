namespace Ralvelin.Updater.Core.Install
{
    /// <summary>The reasons an install run stops; the translated wording lives in the catalogue.</summary>
    public enum ProblemKind
    {
        /// <summary>Conditions with no dedicated kind.</summary>
        Unknown,

        /// <summary>An input changed between decision and apply: nothing was written.</summary>
        LocalSourceChanged,

        /// <summary>A file cannot be taken right now; the game is the usual reason.</summary>
        FileLocked,

        /// <summary>The volume is full.</summary>
        DiskFull,

        /// <summary>Access refusals.</summary>
        AccessDenied,

        /// <summary>Connection, TLS, timeouts and HTTP failures.</summary>
        Network,

        /// <summary>A download answered with not found.</summary>
        ServerMissingFile,

        /// <summary>A file downloaded but its identity does not match.</summary>
        DamagedDownload,

        /// <summary>Blocked by a policy or a security product.</summary>
        Blocked,

        /// <summary>Rollback could not restore the previous files: the install folder needs a manual decision.</summary>
        RollbackIncomplete,

        /// <summary>The user stopped the run.</summary>
        Cancelled,

        /// <summary>The selected version ids are missing or invalid: retry is pointless.</summary>
        ReleaseRefused,
    }
}
