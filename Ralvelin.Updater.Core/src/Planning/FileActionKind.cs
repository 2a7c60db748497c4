namespace Ralvelin.Updater.Core.Planning
{
    /// <summary>What the apply engine does with one path of the plan.</summary>
    public enum FileActionKind
    {
        /// <summary>The path is new.</summary>
        Add,

        /// <summary>Content differs: the file is replaced.</summary>
        Replace,

        /// <summary>The file left the release: it is removed.</summary>
        Remove,
    }
}
