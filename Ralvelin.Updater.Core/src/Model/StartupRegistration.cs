using System;
using System.IO;

namespace Ralvelin.Updater.Core.Model
{
    /// <summary>Launch-at-sign-in for the notification-area updater: a shortcut,
    /// <c>RalveLin MP Event updater.lnk</c>, in the current user's own Startup folder,
    /// pointing at the installed exe with the switch that starts it minimized —
    /// an ordinary per-user change the user may take back at any time.
    /// Enabling creates the folder when it is missing, and disabling tolerates it
    /// being gone.</summary>
    public sealed class StartupRegistration
    {
        public const string ShortcutFileName = "RalveLin MP Event updater.lnk";
        /// <summary>Starts the updater minimized to the notification area.</summary>
        public const string Arguments = "--minimized";

        readonly IShortcutWriter _writer;

        public StartupRegistration(string startupFolder, string targetExe, IShortcutWriter writer)
        {
            StartupFolder = startupFolder;
            TargetExe = targetExe;
            _writer = writer;
        }

        /// <summary>The user's own Startup folder. Empty where the Shell has
        /// no path for it; <see cref="Enable"/> then refuses rather than write
        /// a shortcut elsewhere.</summary>
        public static string UserStartupFolder =>
            Environment.GetFolderPath(Environment.SpecialFolder.Startup);

        /// <summary>The folder holding the shortcut; for tests, an explicit one.</summary>
        public string StartupFolder { get; }

        /// <summary>The exe the shortcut points at.</summary>
        public string TargetExe { get; }

        public string ShortcutPath => Path.Combine(StartupFolder, ShortcutFileName);

        /// <summary>Effective state, read from disk so the checkbox follows the
        /// truth: the shortcut file exists. A folder of the
        /// same name is not ours.</summary>
        public bool IsEnabled => File.Exists(ShortcutPath);

        public void Enable()
        {
            if (string.IsNullOrEmpty(StartupFolder))
                throw new InvalidOperationException(
                    "Windows did not give a Startup folder for this user.");
            // No-op when the folder already exists.
            Directory.CreateDirectory(StartupFolder);
            _writer.Create(ShortcutPath, TargetExe, Arguments,
                "Starts the RalveLin MP Event updater in the notification area, " +
                "to download mod updates in advance");
            // Checked after writing, so a writer that fails silently still shows up as an error.
            if (!File.Exists(ShortcutPath))
                throw new IOException("Windows did not create the shortcut " + ShortcutPath);
        }

        public void Disable()
        {
            // The existence check keeps Disable from throwing when the Startup folder is gone.
            if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
        }
    }
}
