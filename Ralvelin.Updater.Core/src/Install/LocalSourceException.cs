/*
 * IOException for a local file meant for reuse; the message starts with its path and the reason,
 * and Classify maps it to LocalSourceChanged.
 */
using System;
using System.IO;

namespace Ralvelin.Updater.Core.Install
{
    public sealed class LocalSourceException : IOException
    {
        public LocalSourceException(string sourcePath, string why, Exception? inner = null)
            : base("Local source " + sourcePath + ": " + why, inner)
        {
            SourcePath = sourcePath;
        }

        public string SourcePath { get; }
    }
}
