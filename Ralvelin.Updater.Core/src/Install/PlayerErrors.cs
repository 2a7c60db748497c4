using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.Game;
using Ralvelin.Updater.Core.Net;
using Ralvelin.Updater.Core.Objects;

namespace Ralvelin.Updater.Core.Install
{
    /// <summary>
    /// ONE short, fixed sentence per failure the updater can stop on. Never the .NET exception text
    /// (HRESULT + English runtime message): no file name, no raw exception. The technical detail
    /// goes to the expandable log.
    /// </summary>
    public sealed class PlayerProblem
    {
        public PlayerProblem(ProblemKind kind, string message, string detail)
        { Kind = kind; Message = message; Detail = detail; }
        public ProblemKind Kind { get; }
        public string Message { get; }
        public string Detail { get; }
    }

    public static class PlayerErrors
    {
        public const string NothingChanged = "Nothing was changed: your previous files are still in place.";
        public const string WorkshopSourceGone = "A file the updater wanted to reuse from your Steam Workshop folder disappeared (Steam removes files when you unsubscribe or updates them). Nothing was changed: your previous files are still in place. Try again: the updater will download it instead.";
        public const string LocalSourceGone = "A file the updater wanted to reuse from your PC changed or disappeared while it was working. Nothing was changed: your previous files are still in place. Try again: the updater will download it instead.";
        // Writing works by being the user who owns the game folder. Tells them what to check (ownership,
        // read-only): never `sudo` and no elevation / admin wording.
        internal const string LinuxWriteAdvice = "Check that the game folder belongs to your user and is not read-only (a read-only SD card, files created with sudo, or Steam installed as a Flatpak without access to that drive). Never run the updater with sudo.";

        const HttpStatusCode TooManyRequests = (HttpStatusCode)429;

        /// <summary>
        /// An InstallException already carries player wording and is passed through; anything else
        /// is classified and worded as a rolled-back install.
        /// </summary>
        public static PlayerProblem ForInstall(Exception ex)
        {
            if (ex is InstallException ie) return new PlayerProblem(ie.Kind, ie.Message, ie.Detail);
            var kind = Classify(ex);
            return new PlayerProblem(kind, InstallText(kind, ex, rolledBack: true), Technical(ex));
        }

        public static PlayerProblem ForCheck(Exception ex)
        {
            if (ex is InstallException ie) return new PlayerProblem(ie.Kind, ie.Message, ie.Detail);
            var kind = Classify(ex);
            string text;
            switch (kind)
            {
                case ProblemKind.Network: text = "The updater could not reach the RalveLin server. Check your internet connection; the updater tries again by itself in a while, or click Check again."; break;
                case ProblemKind.ServerMissingFile: text = "The server is being updated right now. Try again in a few minutes."; break;
                case ProblemKind.DamagedDownload: text = "A file from the server arrived damaged twice. Nothing was changed. Try again in a few minutes."; break;
                case ProblemKind.AccessDenied: text = OsPath.IsWindows
                    ? "Windows did not let the updater read some of your mod files. Nothing was changed. Close the game and click Check again."
                    : "Linux did not let the updater read some of your mod files. Nothing was changed. Check that the game folder belongs to your user (never run the updater with sudo), then check again."; break;
                case ProblemKind.FileLocked: text = "Some mod files are in use by another program (often the game or an antivirus scan). Nothing was changed. Close the game and click Check again."; break;
                case ProblemKind.DiskFull: text = "Your disk is full. Nothing was changed. Free some space and click Check again."; break;
                // A ManifestException's own message is shown as is; every other unknown failure
                // gets the generic sentence.
                default: text = ex is Model.ManifestException ? ex.Message : "Something unexpected stopped the check. Nothing was changed. Click Check again; if it happens again, send a report to the team."; break;
            }
            return new PlayerProblem(kind, text, Technical(ex));
        }

        /// <summary>"Verify now" uses the same vocabulary as the check: one wording source, two buttons.</summary>
        public static PlayerProblem ForVerify(Exception ex)
        {
            if (ex is InstallException ie) return new PlayerProblem(ie.Kind, ie.Message, ie.Detail);
            var p = ForCheck(ex);
            // Rewrites only the exact phrases ForCheck emits, so changing a check sentence can
            // silently leave the old button name in Verify.
            return new PlayerProblem(p.Kind, p.Message.Replace("Click Check again", "Click Verify now again").Replace("click Check again", "click Verify now again").Replace("stopped the check", "stopped the verification"), p.Detail);
        }

        public static PlayerProblem ForSupport(Exception ex)
        {
            var kind = Classify(ex);
            // An HttpFetchException counts as "server did not answer" even when its status
            // classifies as ServerMissingFile.
            string text = kind == ProblemKind.Network || ex is HttpFetchException
                ? "The report could not be sent: the RalveLin server did not answer. Try again in a minute, or press \"Copy log\" and paste it in your Discord ticket."
                : "The report could not be sent. Press \"Copy log\" and paste it in your Discord ticket instead.";
            return new PlayerProblem(kind, text, Technical(ex));
        }

        /// <summary>The per-kind install sentence.</summary>
        internal static string InstallText(ProblemKind kind, Exception ex, bool rolledBack = false)
        {
            // rolledBack picks the stronger "previous files still in place" sentence; false only
            // promises the game folder is untouched.
            string tail = " " + (rolledBack ? NothingChanged : "Nothing was changed in your game folder.");
            switch (kind)
            {
                case ProblemKind.LocalSourceChanged:
                    // Workshop sources get their own text because Steam removes or rewrites those
                    // files on unsubscribe or update.
                    return IsWorkshopPath(PathOf(ex)) ? WorkshopSourceGone : LocalSourceGone;
                case ProblemKind.FileLocked:
                    return LockedText(FindLocked(ex), true);
                case ProblemKind.DiskFull: return "Your disk became full during the update." + tail + " Free some space, then try again.";
                case ProblemKind.AccessDenied: return OsPath.IsWindows
                    ? "Windows refused the updater access to a file in your game folder." + tail + " Check that the folder is not read-only and that Windows Security \"Controlled folder access\" allows LotRMPUpdater, then try again."
                    : "Linux refused the updater access to a file in your game folder." + tail + " " + LinuxWriteAdvice + " Then try again.";
                case ProblemKind.Network:
                    // 429 from the server means too many downloads from the player's address: a
                    // generic "cannot reach" would send the player to re-check their own connection for a
                    // server-side rate limit, which is a separate situation with its own advice.
                    return IsSlowDown(ex)
                        ? "The RalveLin server kept asking the updater to slow down: too many downloads come from your internet address right now (another updater on the same network?). Nothing was changed in your game folder, and what was already downloaded is kept. Wait a few minutes, then try again."
                        : "The download stopped because the RalveLin server could not be reached. Nothing was changed in your game folder, and what was already downloaded is kept. Check your internet connection and try again.";
                case ProblemKind.ServerMissingFile:
                    // Distinct from the network (their connection is fine) and from verification (which is about their files).
                    return "A file of this update is not on the server yet (the team may be publishing right now). Nothing was changed in your game folder. Try again in a few minutes.";
                case ProblemKind.DamagedDownload:
                    return "A file arrived damaged twice from the server, so the updater stopped." + tail + " Try again in a few minutes.";
                default: return "Something unexpected stopped the update." + tail + " Try again; if it happens again, send a report to the team.";
            }
        }

        // The server's 429 arrives as an HttpFetchException with that status.
        static bool IsSlowDown(Exception ex)
        {
            // Walks the whole InnerException chain, since the 429 may be wrapped by retry or
            // install layers.
            for (var e = ex; e != null; e = e.InnerException)
                if (e is HttpFetchException h && h.Status == TooManyRequests)
                    return true;
            return false;
        }

        static FileLockedException? FindLocked(Exception? ex)
        {
            for (var e = ex; e != null; e = e.InnerException) if (e is FileLockedException f) return f;
            return null;
        }

        internal static string LockedText(FileLockedException? ex, bool rolledBack)
        {
            // Only the file name is shown, never the full path; without a path the text falls back
            // to "a mod file".
            string name = ex?.Path != null ? Path.GetFileName(ex.Path) : "a mod file";
            // Duplicate process names (for example several instances) are collapsed
            // case-insensitively so each program is named once.
            string? who = ex?.Lockers != null && ex.Lockers.Count > 0 ? string.Join(", ", ex.Lockers.Select(l => l.Name).Distinct(StringComparer.OrdinalIgnoreCase)) : null;
            if (who == null)
                return "Windows did not let the updater replace " + name + ": another program is using it (often the game, its launcher, an antivirus scan or a File Explorer preview). Close it, wait a minute, then try again." + (rolledBack ? " " + NothingChanged : "");
            return "Windows did not let the updater replace " + name + ": " + who + " is using it. Close " + who + ", then try again." + (rolledBack ? " " + NothingChanged : "");
        }

        /// <summary>Maps any failure onto a kind; stable across cultures (no message matching).</summary>
        public static ProblemKind Classify(Exception? ex)
        {
            // Only a single-inner AggregateException is unwrapped; one with several inners stays
            // as is and falls to Unknown.
            ex = Unwrap(ex);
            switch (ex)
            {
                case null: return ProblemKind.Unknown;
                case InstallException ie: return ie.Kind;
                // Order matters: subclasses of IOException (LocalSource, FileLocked) must be
                // tested before the generic IOException cases below.
                case OperationCanceledException: return ProblemKind.Cancelled;
                case LocalSourceException: return ProblemKind.LocalSourceChanged;
                case FileLockedException: return ProblemKind.FileLocked;
                case CorruptObjectException: return ProblemKind.DamagedDownload;
                // 404 means the object is not published yet; every other HTTP status is treated as
                // a network problem.
                case HttpFetchException h: return h.Status == HttpStatusCode.NotFound ? ProblemKind.ServerMissingFile : ProblemKind.Network;
                case System.Net.Http.HttpRequestException: return ProblemKind.Network;
                case WebException: return ProblemKind.Network;
                case UnauthorizedAccessException: return ProblemKind.AccessDenied;
                // A vanished file or folder during install means a reused local source moved, not
                // a server problem.
                case FileNotFoundException: return ProblemKind.LocalSourceChanged;
                case DirectoryNotFoundException: return ProblemKind.LocalSourceChanged;
                case IOException io when IsDiskFull(io): return ProblemKind.DiskFull;
                case IOException io when IsSharingViolation(io): return ProblemKind.FileLocked;
                // A read-only file system is a write-permission problem on Linux (read-only mount or
                // media). Plain EACCES is caught above.
                case IOException io when IsReadOnlyFileSystem(io, OsPath.IsWindows): return ProblemKind.AccessDenied;
                default: return ProblemKind.Unknown;
            }
        }

        /// <summary>True for "the disk is full" IOExceptions on both platforms: Windows
        /// ERROR_DISK_FULL (112) / ERROR_HANDLE_DISK_FULL (39), POSIX ENOSPC (28) / EDQUOT (122).</summary>
        public static bool IsDiskFull(Exception ex) => IsDiskFull(ex, OsPath.IsWindows);
        internal static bool IsDiskFull(Exception ex, bool windows)
        {
            if (!(ex is IOException)) return false;
            // The low 16 bits of HResult hold the Win32 or errno code, e.g. 0x80070070 yields 112.
            int code = ex.HResult & 0xFFFF;
            return windows ? code == 112 || code == 39 : code == 28 || code == 122;
        }

        /// <summary>True for a Windows "file is open in another program" IOException
        /// (ERROR_SHARING_VIOLATION 32, ERROR_LOCK_VIOLATION 33). Other platforms never produce it.</summary>
        public static bool IsSharingViolation(Exception ex) => IsSharingViolation(ex, OsPath.IsWindows);
        internal static bool IsSharingViolation(Exception ex, bool windows)
        {
            // On non-Windows platforms this always returns false, so a sharing-violation code
            // number can never misfire as a POSIX errno.
            if (!windows || !(ex is IOException)) return false;
            int code = ex.HResult & 0xFFFF;
            return code == 32 || code == 33;
        }

        /// <summary>POSIX EROFS (30): the file system forbids writing (read-only mount, media seen as
        /// read-only, or a fsck forced to read-only) whatever the owner and the mode bits say; the
        /// fix is writable media or an --read-write mount. Windows has no such error (RO attribute
        /// and locks are distinct), so it never matches there.</summary>
        internal static bool IsReadOnlyFileSystem(Exception ex, bool windows)
        {
            return !windows && ex is IOException && (ex.HResult & 0xFFFF) == 30;
        }

        /// <summary>Message for a folder this app cannot write in. Writing works by being the user
        /// who owns the folder, never by elevating.</summary>
        public static string CannotWriteText(string folder, bool protectedLocation) => CannotWriteText(folder, protectedLocation, OsPath.IsWindows);
        internal static string CannotWriteText(string folder, bool protectedLocation, bool windows)
        {
            if (!windows) return "This app cannot write in " + folder + ". " + LinuxWriteAdvice;
            return "Windows does not let this app write in " + folder + " (it never asks for administrator rights). " +
                   (protectedLocation
                    ? "Your game is in a protected Xbox/Windows folder: in the Xbox app, open Bannerlord > Manage > Files and enable \"Advanced management features\", or move the game to another folder."
                    : "Check that the folder is not read-only and that Windows Security \"Controlled folder access\" allows LotRMPUpdater, or move the game to a folder you own (for example D:\\Games).");
        }

        /// <summary>Preflight message for a game that is running. Says WHY rather than just "close it".</summary>
        public static string GameRunningText(IEnumerable<string> processNames) => GameRunningText(processNames, OsPath.IsWindows);
        internal static string GameRunningText(IEnumerable<string> processNames, bool windows)
            => "Bannerlord or its launcher is running (" + string.Join(", ", processNames) + "). Close it before updating: " +
               (windows ? "Windows does not let anyone replace files the game is using." : "replacing files the game is using would break both the game and the update.");

        static Exception? Unwrap(Exception? ex)
        {
            while (ex is AggregateException agg && agg.InnerExceptions.Count == 1) ex = agg.InnerException;
            return ex;
        }

        static string? PathOf(Exception? ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is LocalSourceException le) return le.SourcePath;
                if (e is FileNotFoundException fe && fe.FileName != null) return fe.FileName;
            }
            // With no path-bearing exception, the message text is searched instead, so a workshop
            // path inside the message still counts.
            return ex?.Message;
        }

        internal static bool IsWorkshopPath(string? path)
        {
            // Both separators are checked so Windows and Linux Steam library paths match.
            return path != null && (path.IndexOf("\\workshop\\content\\", StringComparison.OrdinalIgnoreCase) >= 0 || path.IndexOf("/workshop/content/", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>HRESULT + English runtime message. Goes to the expandable log ONLY.</summary>
        public static string? Technical(Exception? ex)
        {
            if (ex == null) return null;
            var sb = new System.Text.StringBuilder();
            var seen = new HashSet<Exception>();
            // The seen set stops on a cyclic InnerException chain instead of looping forever.
            for (var e = ex; e != null && seen.Add(e); e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" <- ");
                sb.Append(e.GetType().Name);
                // The HRESULT is printed only for Win32-facility codes (0x8007xxxx), where it adds
                // information.
                if ((e.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)) sb.Append(" (0x").Append(e.HResult.ToString("X8")).Append(')');
                sb.Append(": ").Append(e.Message);
            }
            return sb.ToString();
        }

        /// <summary>Whether a status line still shows raw technical detail.
        /// Markers are the runtime's English/French/German messages and the HRESULT notation.</summary>
        public static bool LooksTechnical(string? text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Matching is ordinal and case-sensitive; the entries include French and German
            // runtime fragments so localized messages are caught too.
            string[] markers = { "Exception", "HRESULT", "0x8007", "   at ", "System.", "Impossible de", "Le processus", "Accès", "Zugriff", "Der Prozess", "denied.", "Could not find a part of the path", "The process cannot access" };
            return markers.Any(m => text.IndexOf(m, StringComparison.Ordinal) >= 0);
        }
    }
}
