using System;

namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>
    /// The seam to the cross-instance channel so the coordinator's decisions are tested without a machine-wide
    /// object.
    /// </summary>
    public interface IInstanceChannel
    {
        /// <summary>Asks the running instance to show its window.</summary>
        void RequestShow();

        /// <summary>Asks the running instance to close.</summary>
        void RequestExit();

        /// <summary>Waits for one reply or an exit announcement.</summary>
        PeerReply WaitReply(TimeSpan timeout);

        /// <summary>Waits until this process owns the channel.</summary>
        bool WaitOwnership(TimeSpan timeout);
    }
}
