using System;

namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>Waits for the new version to declare itself healthy, with a suspended clock (pure + injectable, testable).</summary>
    public static class HealthWait
    {
        /// <summary>
        /// Loop until health is declared, the deadline expires, or the child has exited for too long.
        /// We never cut off directly at <paramref name="timeout"/>: if the child is still alive at that moment
        /// the new version may legitimately have not written its <c>.healthy</c> yet (slow disk after a long
        /// download + venv start). A quiet <paramref name="graceAfterExit"/> after its exit gives it a real chance
        /// to declare itself.
        /// </summary>
        public static bool WaitHealthy(Func<bool> stillOnProbation, Func<bool> childExited,
            TimeSpan timeout, TimeSpan graceAfterExit, Func<TimeSpan> elapsed, Action<TimeSpan> sleep)
        {
            // Null until the child is first seen to have exited; the grace period is measured from
            // that moment, not from the start.
            TimeSpan? exitedAt = null;
            TimeSpan poll = TimeSpan.FromMilliseconds(250);
            while (true)
            {
                // Health is checked before the deadline, so a declaration landing on the last poll
                // still counts as success.
                if (!stillOnProbation()) return true;                       // declared ✓
                TimeSpan now = elapsed();
                if (now >= timeout) return false;                            // overrun
                // childExited is polled only until the first exit is seen; later polls are
                // skipped.
                if (exitedAt == null && childExited()) exitedAt = now;
                // Example: exit seen at 40 s with a 10 s grace means a false return from 50 s on,
                // unless health is declared first or the timeout comes sooner.
                if (exitedAt != null && now - exitedAt.Value >= graceAfterExit) return false; // died without writing health
                // A 250 ms poll means a result can come up to one poll late past the deadline or
                // grace.
                sleep(poll);
            }
        }
    }

    /// <summary>
    /// Owner-side handling of a second start. A bare launch (Steam / desktop) gets the window back; a newer
    /// updater sent by a self-update asks the running one to exit cleanly.
    /// </summary>
    public static class SecondStartPolicy
    {
        /// <summary>Normal answer — covers a slow old start on a slow disk with headroom.</summary>
        public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);
        /// <summary>Generous wait for a supersede: an update may hash files before the owner releases its lock.</summary>
        public static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(30);

        /// <summary>Replace the owner when the sender is strictly newer, or when its version is unknown
        /// (an older updater without the field).</summary>
        public static bool ShouldTakeOver(string myVersion, string peerVersion)
            => peerVersion == null || AppVersions.Compare(peerVersion, myVersion) > 0;

        /// <summary>Drive the owner's channel. Bounded: it never waits longer than the exit bound.</summary>
        public static SecondStartOutcome Run(IInstanceChannel c, bool takeOver,
            TimeSpan answerTimeout, TimeSpan exitTimeout)
        {
            // A plain relaunch only asks the owner to show its window; an Ack is the only reply
            // that counts as shown.
            if (!takeOver)
            {
                c.RequestShow();
                return c.WaitReply(answerTimeout) == PeerReply.Ack ? SecondStartOutcome.PeerShown : SecondStartOutcome.NoAnswer;
            }
            // On takeover the owner may still answer Ack and show itself, and that outcome is
            // reported as PeerShown rather than TookOver.
            c.RequestExit();
            switch (c.WaitReply(answerTimeout))
            {
                case PeerReply.Ack: return SecondStartOutcome.PeerShown;            // it showed itself instead
                // Bye only means the owner agreed to leave; the takeover counts only once
                // ownership is really acquired within exitTimeout.
                case PeerReply.Bye: return c.WaitOwnership(exitTimeout)
                        ? SecondStartOutcome.TookOver : SecondStartOutcome.NoAnswer;
                default:            return SecondStartOutcome.NoAnswer;
            }
        }
    }

    /// <summary>
    /// Why this start is (or is not) forced into software rendering. The decision stays here, free of UI code,
    /// so the rules are locked by tests instead of rotting in the launcher.
    /// </summary>
    public static class RenderModePolicy
    {
        public sealed class Decision
        {
            public bool Software { get; set; }
            public bool Persist { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Software when asked for — <c>--safe-mode</c>, <c>RALVELIN_SOFTWARE_RENDER=1</c>, or a saved software choice —
        /// or forced automatically (and persisted) when the previous start never showed its window.
        /// Everything else is hardware.
        /// </summary>
        public static Decision Decide(bool safeModeSwitch, string envValue, bool savedSoftware, bool lastStartNeverRendered)
        {
            // Checked in priority order; only the automatic case sets Persist, because the other
            // sources already come from the user or the saved setting.
            if (safeModeSwitch) return new Decision { Software = true,  Reason = "--safe-mode" };
            // Only the exact string "1" enables it; any other value, or null, falls through.
            if (envValue == "1") return new Decision { Software = true,  Reason = "RALVELIN_SOFTWARE_RENDER=1" };
            if (savedSoftware)   return new Decision { Software = true,  Reason = "saved after an earlier start that did not render" };
            if (lastStartNeverRendered) return new Decision { Software = true, Persist = true,
                Reason = "the last start never showed its window" };
            return new Decision { Software = false, Reason = "hardware" };
        }
    }
}
