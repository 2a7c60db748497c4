namespace Ralvelin.Updater.Core.Install
{
    /// <summary>What the engine is doing; one screen line in the UI.</summary>
    public enum EnginePhase
    {
        /// <summary>Refusal check, normalize and plan: nothing changed on disk yet.</summary>
        Checking,

        /// <summary>Waiting for a previous run: no action offered here.</summary>
        Queue,

        /// <summary>Files download.</summary>
        Downloading,

        /// <summary>Staging the new files with a backup of every original.</summary>
        Preparing,

        /// <summary>The moment the game folder changes.</summary>
        Swapping,

        /// <summary>Selection reconcile and success marker.</summary>
        Finishing,

        /// <summary>The outcome line and the follow-up actions.</summary>
        Done,
    }
}
