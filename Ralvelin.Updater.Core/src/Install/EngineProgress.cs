namespace Ralvelin.Updater.Core.Install
{
    /// <summary>One progress report of the install engine.</summary>
    public sealed class EngineProgress
    {
        public EnginePhase Phase { get; set; }
        public string Message { get; set; }
        public long Done { get; set; }
        public long Total { get; set; }
        public double BytesPerSecond { get; set; }
    }
}
