using System;
using RalveLin.GameDetection;
using RalveLin.GameDetection.Abstractions;
using RalveLin.Stubs.WindowsHost;

namespace RalveLin.Examples
{
    /// <summary>
    /// Prints the JSON detection report of GameLocator.FindAll, and of GameLocator.Validate for a
    /// picked path, on a folder that stands for C:\ (through the stand-in PC in stubs/WindowsHost).
    /// </summary>
    public static class DetectInstalls
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(@"usage: DetectInstalls <folder standing for C:\> [picked path, e.g. C:\Games\Bannerlord]");
                return 2;
            }
            var host = new WindowsHost(args[0]);
            // The usual Windows folders, so the store and shortcut sources look where they would on a PC.
            host.Folders[KnownFolderKind.ProgramData] = @"C:\ProgramData";
            host.Folders[KnownFolderKind.ProgramFiles] = @"C:\Program Files";
            host.Folders[KnownFolderKind.ProgramFilesX86] = @"C:\Program Files (x86)";
            host.Folders[KnownFolderKind.CommonDesktop] = @"C:\Users\Public\Desktop";
            Console.Write(ReportJson.Serialize(GameLocator.FindAll(host.Access).Report, maskUserName: true));
            if (args.Length > 1)
            {
                Console.Write(ReportJson.Serialize(GameLocator.Validate(host.Access, args[1]).Report, maskUserName: true));
            }
            return 0;
        }
    }
}
