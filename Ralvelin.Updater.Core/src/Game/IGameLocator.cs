namespace Ralvelin.Updater.Core.Game
{
    /// <summary>
    /// Finds the installed game. Implementations never throw: a folder they cannot read is skipped, and a
    /// search with no hits says what to do next in <see cref="GameSearch.Message"/>.
    /// </summary>
    public interface IGameLocator
    {
        /// <summary>Every game found on this machine, deduplicated, with a summary and the log of what was
        /// inspected.</summary>
        GameSearch FindAll();

        /// <summary>Checks one user-picked folder or file: the chosen folder itself, then its parents, for a game
        /// install.</summary>
        GameSearch Validate(string path);
    }
}
