/*
 * IOException for a file that could not be replaced; it carries that file's path and the processes
 * reported as holding it, which LockedText names for the player.
 */
using System;
using System.Collections.Generic;
using Ralvelin.Updater.Core.Game;

namespace Ralvelin.Updater.Core.Install {
    public sealed class FileLockedException : System.IO.IOException {
        public FileLockedException(string message, string path, IReadOnlyList<RunningProcessInfo> lockers, Exception inner) : base(message, inner) { Path = path; Lockers = lockers; }
        public string Path { get; }
        public IReadOnlyList<RunningProcessInfo> Lockers { get; }
    }
}
