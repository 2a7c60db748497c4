namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>What a second launch did about an instance already running; the bootstrap acts on it.</summary>
    public enum SecondStartOutcome
    {
        /// <summary>A running copy acknowledged the show request: this process exits.</summary>
        PeerShown,

        /// <summary>The running copy bowed out while this process waited: the normal start continues here.</summary>
        TookOver,

        /// <summary>The holder neither answered nor let go: this process exits (two writers must never start).</summary>
        NoAnswer,
    }
}
