/*
 * Climbs from a path that a source reported, or that the player picked, to the folder holding a
 * Bannerlord client: a game executable under bin plus Modules\Native\SubModule.xml. Resolve builds
 * a list of folders to try (the start folder, its Content subfolder, then up to six ancestors) and
 * returns the first one that qualifies. Otherwise it returns the highest-ranked diagnostic failure
 * seen along the way, or a generic NoGameExecutable. FindGameExecutables supplies the executable
 * lookup for each folder. RootResolution carries either the root, executable and bin folder name,
 * or a reason and message.
 */
using System;
using System.Collections.Generic;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection
{
    /// <summary>
    /// The outcome of validating one candidate path.
    /// </summary>
    public sealed class RootResolution
    {
        /// <summary>
        /// When Success is false, only Reason and Message are set, and the path properties stay
        /// null.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>The folder the Bannerlord client lives in (contains bin and Modules).</summary>
        public string RootPath { get; set; }

        /// <summary>The Bannerlord.exe that was actually found.</summary>
        public string ExecutablePath { get; set; }

        /// <summary>bin\Win64_Shipping_Client or bin\Gaming.Desktop.x64_Shipping_Client.</summary>
        public string BinFolderName { get; set; }

        public RejectionReason Reason { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Turns a path that a source produced (possibly the exact file or folder the player
    /// picked, possibly a folder above the game root) into a validated game root.
    /// </summary>
    public sealed class GameRootResolver
    {
        /// <summary>
        /// The loop stops sooner if GetParent returns null, for example at a drive root.
        /// </summary>
        private const int MaxLevelsUp = 6;

        private readonly IFileSystem _fs;

        public GameRootResolver(IFileSystem fs)
        {
            _fs = fs;
        }

        /// <summary>
        /// Validates <paramref name="candidatePath"/>. It may be the exact
        /// <c>Bannerlord.exe</c> file the player picked, so a file path is reduced to
        /// its containing folder first and the anchored exe is the preferred result.
        /// </summary>
        public RootResolution Resolve(string candidatePath)
        {
            string normalized = PathUtil.Normalize(candidatePath);
            if (normalized == null)
                return Fail(RejectionReason.PathNotFound, "No path was given.");

            string anchorExe = null;
            string start;
            // Only Bannerlord.exe or Launcher.Native.exe becomes an anchor; any other existing
            // file still starts the search from its own folder.
            if (_fs.FileExists(normalized))
            {
                string leaf = PathUtil.GetFileName(normalized);
                if (string.Equals(leaf, BannerlordConstants.GameExecutable, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(leaf, BannerlordConstants.XboxFallbackExecutable, StringComparison.OrdinalIgnoreCase))
                    anchorExe = normalized;
                start = PathUtil.GetParent(normalized);
            }
            else if (_fs.DirectoryExists(normalized))
            {
                start = normalized;
            }
            else
            {
                return Fail(RejectionReason.PathNotFound,
                    "This folder or file does not exist (moved, renamed or uninstalled?).");
            }

            // The folder itself, its Content subfolder and up to six levels above it are checked.
            var levelsToTry = new List<string>();
            levelsToTry.Add(start);
            // Content is tried second, before any ancestor.
            levelsToTry.Add(PathUtil.Combine(start, "Content"));
            string level = start;
            for (int up = 0; up < MaxLevelsUp; up++)
            {
                level = PathUtil.GetParent(level);
                if (level == null)
                    break;
                levelsToTry.Add(level);
            }

            RootResolution bestFailure = null;
            foreach (string folder in levelsToTry)
            {
                // Folders that do not exist, such as a missing Content subfolder, are skipped
                // without producing a failure.
                if (!_fs.DirectoryExists(folder))
                    continue;

                var executables = FindGameExecutables(folder);
                string nativeDir = PathUtil.Combine(folder, BannerlordConstants.ModulesFolder,
                    BannerlordConstants.NativeModule);
                bool hasModulesNative = _fs.DirectoryExists(nativeDir);
                bool hasSubModule = hasModulesNative
                    && _fs.FileExists(PathUtil.Combine(nativeDir, BannerlordConstants.SubModuleXml));

                // The first qualifying folder in list order wins, so a valid root nested at the
                // start beats an outer one.
                if (executables.Count > 0 && hasSubModule)
                {
                    // The anchor is kept only if it is among the executables found. For example,
                    // picking Launcher.Native.exe while bin\Win64_Shipping_Client\Bannerlord.exe
                    // exists gives a list holding only Bannerlord.exe files, so executables[0] is
                    // returned instead.
                    string exe = anchorExe != null
                        && executables.Exists(e => PathUtil.PathEquals(e, anchorExe))
                            ? anchorExe
                            : executables[0];
                    return new RootResolution
                    {
                        Success = true,
                        RootPath = folder,
                        ExecutablePath = exe,
                        BinFolderName = PathUtil.GetFileName(PathUtil.GetParent(exe)),
                    };
                }

                RootResolution failure = null;
                // These branches are checked in order: executable without a Native folder,
                // executable without SubModule.xml, server binaries with SubModule.xml, and editor
                // binaries only.
                if (executables.Count > 0 && !hasModulesNative)
                {
                    failure = Fail(RejectionReason.NativeModuleMissing,
                        "Bannerlord.exe is here but Modules\\Native is missing in " + folder
                        + ": the installation is incomplete or damaged. Verify the game files in your store launcher.");
                }
                else if (executables.Count > 0)
                {
                    failure = Fail(RejectionReason.NativeSubModuleXmlMissing,
                        @"Modules\Native\SubModule.xml is missing in " + folder
                        + ": the installation is damaged. Verify the game files in your store launcher.");
                }
                else if (hasSubModule && _fs.DirectoryExists(PathUtil.Combine(folder, "bin", BannerlordConstants.BinServer)))
                {
                    failure = Fail(RejectionReason.DedicatedServer,
                        folder + " is the Bannerlord Dedicated Server, not the game client. Choose the folder of the game itself.");
                }
                else if (_fs.FileExists(PathUtil.Combine(folder, "bin", BannerlordConstants.BinEditor, BannerlordConstants.GameExecutable)))
                {
                    failure = Fail(RejectionReason.ModdingKitOnly,
                        folder + @" only contains the Bannerlord Modding Kit (bin\Win64_Shipping_wEditor), not the game client.");
                }

                if (failure != null)
                {
                    // Prefer the most descriptive failure, but keep looking: an outer folder may be fine.
                    if (bestFailure == null || Rank(failure.Reason) > Rank(bestFailure.Reason))
                        bestFailure = failure;
                }
            }

            // The generic failure is used only when no folder produced a diagnostic failure.
            return bestFailure
                ?? Fail(RejectionReason.NoGameExecutable,
                    @"No " + BannerlordConstants.GameExecutable + @" was found in bin\" + BannerlordConstants.BinWin64
                    + @" or bin\" + BannerlordConstants.BinXbox + " at or above this folder.");
        }

        /// <summary>
        /// Game executables inside <paramref name="dir"/>; the Win64 client is
        /// listed before the Xbox binaries when both exist.
        /// </summary>
        public List<string> FindGameExecutables(string dir)
        {
            var found = new List<string>();
            string bin = PathUtil.Combine(dir, "bin");
            if (!_fs.DirectoryExists(bin))
                return found;

            // Both executables may be added; Win64 comes first, so it is the default pick in
            // Resolve.
            foreach (string folder in new[] { BannerlordConstants.BinWin64, BannerlordConstants.BinXbox })
            {
                string exe = PathUtil.Combine(bin, folder, BannerlordConstants.GameExecutable);
                if (_fs.FileExists(exe))
                    found.Add(exe);
            }

            // Fallback for Xbox binaries that only carry Launcher.Native.exe.
            if (found.Count == 0)
            {
                // The launcher is considered only when neither Bannerlord.exe exists.
                string launcher = PathUtil.Combine(bin, BannerlordConstants.BinXbox,
                    BannerlordConstants.XboxFallbackExecutable);
                if (_fs.FileExists(launcher))
                    found.Add(launcher);
            }
            return found;
        }

        private static int Rank(RejectionReason r)
        {
            switch (r)
            {
                case RejectionReason.NativeModuleMissing: return 3;
                case RejectionReason.NativeSubModuleXmlMissing: return 3;
                case RejectionReason.DedicatedServer: return 2;
                case RejectionReason.ModdingKitOnly: return 1;
                // Other reasons rank 0, below every reason produced in the loop.
                default: return 0;
            }
        }

        private static RootResolution Fail(RejectionReason reason, string message)
        {
            return new RootResolution { Success = false, Reason = reason, Message = message };
        }
    }
}
