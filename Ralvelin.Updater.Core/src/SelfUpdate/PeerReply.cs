namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>Outcome of asking the running instance to show itself or bow out.</summary>
    public enum PeerReply
    {
        /// <summary>No running copy listened (or it did not answer in time).</summary>
        None,

        /// <summary>The running instance acknowledged the request.</summary>
        Ack,

        /// <summary>The running instance announced its exit.</summary>
        Bye,
    }
}
