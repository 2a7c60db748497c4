/*
 * Maps known-folder kinds to real Windows folders and expands environment variables. Folders come
 * back normalized, and an unknown kind or an empty answer becomes null.
 */
using System;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Windows
{
    /// <summary>
    /// Known folders and expansion of environment variables.
    /// </summary>
    public sealed class WindowsEnvironment : ISystemEnvironment
    {
        public string GetFolder(KnownFolderKind kind)
        {
            // ProgramFiles prefers the ProgramW6432 variable, because a 32-bit process gets the
            // x86 folder from SpecialFolder.ProgramFiles. The { Length: > 0 } pattern rejects both
            // null and empty values.
            string path = kind switch
            {
                KnownFolderKind.UserDesktop      => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                KnownFolderKind.CommonDesktop    => Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                KnownFolderKind.UserStartMenu    => Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                KnownFolderKind.CommonStartMenu  => Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                KnownFolderKind.ProgramData      => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                KnownFolderKind.ProgramFiles     => Environment.GetEnvironmentVariable("ProgramW6432") is { Length: > 0 } w6432
                                                        ? w6432
                                                        : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                KnownFolderKind.ProgramFilesX86  => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                KnownFolderKind.LocalAppData     => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                KnownFolderKind.Documents        => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                _                                => null
            };
            // GetFolderPath returns an empty string for a folder that does not exist on this
            // system; that case becomes null, which callers test for.
            return string.IsNullOrEmpty(path) ? null : PathUtil.Normalize(path);
        }

        /// <summary>
        /// Null passes through, so a missing registry value can be expanded without a check.
        /// </summary>
        public string ExpandEnvironmentVariables(string value)
            => value is null ? null : Environment.ExpandEnvironmentVariables(value);
    }
}
