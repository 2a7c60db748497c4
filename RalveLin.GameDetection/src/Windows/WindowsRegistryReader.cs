using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Windows
{
    /// <summary>
    /// Reads the real Windows Registry.
    ///
    /// A key or value that cannot be read yields null or an empty list and is not treated as an
    /// error: the node may not exist, may not carry a value of this name, or access may be denied.
    /// </summary>
    public sealed class WindowsRegistryReader : IRegistryReader
    {
        /// <summary>
        /// Opens the hive in the requested view on every call; nothing is cached, so a value
        /// written between two calls is seen by the second one.
        /// </summary>
        public object GetValue(RegistryHiveKind hive, RegistryViewKind view, string keyPath, string valueName)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(Map(hive), Map(view));
                using var key = baseKey.OpenSubKey(keyPath, false);
                // A missing key is the common case and returns null without going through the
                // catch.
                if (key is null) return null;
                return key.GetValue(valueName);
            }
            catch
            {
                // Security, IO and unauthorized-access failures all end here, so callers cannot
                // tell a denied key from a missing one.
                return null;
            }
        }

        public IReadOnlyList<string> GetSubKeyNames(RegistryHiveKind hive, RegistryViewKind view, string keyPath)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(Map(hive), Map(view));
                using var key = baseKey.OpenSubKey(keyPath, false);
                // The same no-throw rule as GetValue: callers may enumerate the result without a
                // null check.
                if (key is null) return Array.Empty<string>();
                return key.GetSubKeyNames();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Any hive kind other than LocalMachine is read from CurrentUser.
        /// </summary>
        private static RegistryHive Map(RegistryHiveKind hive)
            => hive == RegistryHiveKind.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;

        /// <summary>
        /// An unrecognised view kind falls back to the process's default view, which in a 32-bit
        /// process is the WOW6432Node side.
        /// </summary>
        private static RegistryView Map(RegistryViewKind view)
            => view switch
            {
                RegistryViewKind.Registry32 => RegistryView.Registry32,
                RegistryViewKind.Registry64 => RegistryView.Registry64,
                _                           => RegistryView.Default
            };
    }
}
