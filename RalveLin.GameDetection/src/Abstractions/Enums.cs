/*
 * Names the known folders, registry hives and registry views that the system-service interfaces
 * take as arguments to pick a location or view.
 */
namespace RalveLin.GameDetection.Abstractions;

public enum KnownFolderKind
{
    UserDesktop,
    CommonDesktop,
    UserStartMenu,
    CommonStartMenu,
    ProgramData,
    ProgramFiles,
    ProgramFilesX86,
    LocalAppData,
    Documents,
}

public enum RegistryHiveKind
{
    CurrentUser,

    LocalMachine,
}

public enum RegistryViewKind
{
    /// <summary>The view the process would see by default.</summary>
    Default,

    Registry32,

    Registry64,
}
