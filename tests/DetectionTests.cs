/*
 * Runs GameLocator's FindAll and Validate against a WindowsHost whose drive letters map onto
 * folders of a TempTree. Each test builds a small Windows-like disk, registry and known-folder
 * table, runs detection through host.Access, and checks the installs, rejections, hints and
 * warnings it reports. Game writes the two files the tests treat as the least a client install
 * needs, and the other layouts add to or strip that set to reach each outcome. Each test owns its
 * TempTree through a using declaration, so the folders are disposed when the test ends.
 */
using System;
using System.IO;
using System.Linq;
using RalveLin.GameDetection;
using RalveLin.GameDetection.Abstractions;
using RalveLin.Stubs.WindowsHost;
using Xunit;

namespace Program.Tests
{
    /// <summary>The detection jobs (D1-D3) through GameLocator over the stand-in Windows PC.</summary>
    public class DetectionTests
    {
        /// <summary>The smallest folder that validates as a client install.</summary>
        internal static void Game(TempTree t, string root)
        {
            // The client executable sits under bin/Win64_Shipping_Client; the Reject layouts
            // further down show that taking away this file, Modules/Native or its SubModule.xml
            // each gives its own rejection reason.
            t.Write(root + "/bin/Win64_Shipping_Client/Bannerlord.exe");
            t.Write(root + "/Modules/Native/SubModule.xml");
        }

        /// <summary>
        /// There are three drives: C holds the folder the registry names and the launcher
        /// manifests, D holds a second library and E holds the manifest-named installs. The test
        /// expects one install per store, in a fixed order, plus one rejection and one hint.
        /// </summary>
        [Fact]
        public void FindAll_finds_a_steam_library_install_and_an_epic_install_and_lists_a_rejection()
        {
            using var t = new TempTree();
            var host = new WindowsHost(t.Dir("C"));
            host.FileSystem.AddDrive('D', t.Dir("D"));
            host.FileSystem.AddDrive('E', t.Dir("E"));
            // Known folders are given as Windows paths; MappedFileSystem turns C:\ProgramData into
            // the tree's C/ProgramData, which is where the manifest files below are written.
            host.Folders[KnownFolderKind.ProgramFilesX86] = @"C:\Program Files (x86)";
            host.Folders[KnownFolderKind.ProgramData] = @"C:\ProgramData";
            // Steam writes its path in lower case; the folders on disk keep their own spelling.
            host.SetValue(RegistryHiveKind.CurrentUser, @"Software\Valve\Steam", "SteamPath", "c:/program files (x86)/steam");
            // Entry "0" repeats the registry path in lower case and entry "1" adds
            // D:\SteamLibrary; each \\\\ in the C# literal puts an escaped backslash into the
            // file.
            t.Write("C/Program Files (x86)/Steam/steamapps/libraryfolders.vdf",
                "\"libraryfolders\" { \"0\" { \"path\" \"c:\\\\program files (x86)\\\\steam\" } \"1\" { \"path\" \"D:\\\\SteamLibrary\" \"apps\" { \"261550\" \"1\" } } }");
            t.Write("D/SteamLibrary/steamapps/appmanifest_261550.acf", "\"AppState\" { \"installdir\" \"Mount & Blade II Bannerlord\" }");
            Game(t, "D/SteamLibrary/steamapps/common/Mount & Blade II Bannerlord");
            // Manifest A points at a full install. Manifest B points at E:\Epic\Old, which holds
            // only readme.txt, and becomes the single NoGameExecutable rejection.
            t.Write("C/ProgramData/Epic/EpicGamesLauncher/Data/Manifests/A.item", "{\"AppName\":\"Chickadee\",\"InstallLocation\":\"E:\\\\Epic\\\\Bannerlord\"}");
            Game(t, "E/Epic/Bannerlord");
            t.Write("C/ProgramData/Epic/EpicGamesLauncher/Data/Manifests/B.item", "{\"AppName\":\"Chickadee\",\"InstallLocation\":\"E:\\\\Epic\\\\Old\"}");
            t.Write("E/Epic/Old/readme.txt");
            // A half-written manifest gives a hint in the parser's own words.
            t.Write("C/ProgramData/Epic/EpicGamesLauncher/Data/Manifests/C.item", "{\"AppName\":\"Chickadee\",");

            // host.Access is the SystemAccess that WindowsHost built over itself as registry,
            // process list and environment, and over its MappedFileSystem.
            var result = GameLocator.FindAll(host.Access);

            // Assert.Equal compares the two as sequences, so the order counts as well as the
            // members.
            Assert.Equal(new[] { (GameStore.Steam, @"D:\SteamLibrary\steamapps\common\Mount & Blade II Bannerlord"), (GameStore.Epic, @"E:\Epic\Bannerlord") },
                result.Installs.Select(i => (i.Store, i.Root)));
            // The host's CheckWriteAccess always answers null. ProbeWriteWithTempFile answers true
            // when it can create and delete-on-close a temp file in the mapped folder, which a
            // fresh TempTree allows.
            Assert.All(result.Installs, i => Assert.True(i.Writable));
            var rejected = Assert.Single(result.Report.Rejected);
            Assert.Equal((@"E:\Epic\Old", RejectionReason.NoGameExecutable), (rejected.Path, rejected.Reason));
            // The manifest text {"AppName":"Chickadee", is 23 characters long, so position 23 is
            // the end of the input, where the parser still wanted a property name.
            Assert.Contains(@"Manifests\C.item: Expected string at 23", Assert.Single(result.Report.Hints));
        }

        /// <summary>
        /// A lower-case path deep inside an install is expected to lead back to the install, while
        /// a folder without the executable is refused with a single rejection.
        /// </summary>
        [Fact]
        public void Validate_accepts_a_folder_inside_an_install_and_rejects_a_folder_that_is_not_one_once()
        {
            using var t = new TempTree();
            var host = new WindowsHost(t.Dir("C"));
            Game(t, "C/Games/Bannerlord");
            t.Write("C/Games/Other/readme.txt");

            // Map matches each segment case-insensitively, so c:\games\bannerlord\modules\native
            // reaches the tree's C/Games/Bannerlord/Modules/Native, and GetCanonicalPath gives
            // back the spelling found on disk.
            var found = GameLocator.Validate(host.Access, @"c:\games\bannerlord\modules\native");
            var refused = GameLocator.Validate(host.Access, @"C:\Games\Other");

            Assert.Equal(@"C:\Games\Bannerlord\Modules", Assert.Single(found.Installs).ModulesPath);
            Assert.Empty(refused.Installs);
            Assert.Equal(RejectionReason.NoGameExecutable, Assert.Single(refused.Report.Rejected).Reason);
        }

        /// <summary>
        /// The install sits under C:\Users\&lt;current user name&gt;, so the plain report carries
        /// that name and the masked one is expected to hide it.
        /// </summary>
        [Fact]
        public void Masked_report_of_an_install_under_the_user_profile_holds_no_user_name()
        {
            using var t = new TempTree();
            var host = new WindowsHost(t.Dir("C"));
            string user = Environment.UserName;
            Game(t, "C/Users/" + user + "/Games/Bannerlord");

            var result = GameLocator.Validate(host.Access, @"C:\Users\" + user + @"\Games\Bannerlord");
            string plain = ReportJson.Serialize(result.Report);
            string masked = ReportJson.Serialize(result.Report, maskUserName: true);

            // JSON writes each backslash as two, so @"\\" + user + @"\\" matches the name only as
            // a whole path segment.
            Assert.Contains(@"\\" + user + @"\\", plain);
            Assert.DoesNotContain(@"\\" + user + @"\\", masked);
            Assert.Contains(@"C:\\Users\\<user>\\Games\\Bannerlord\\Modules", masked);
            // This detail is the text ProbeWriteWithTempFile builds from the folder path, so
            // masking is expected to reach free-text details as well as path fields.
            Assert.Contains("\"writeCheckDetail\": \"Temp-file probe: the current user can create files in C:\\\\Users\\\\<user>", masked);
        }

        /// <summary>
        /// Each C/Reject folder differs from a client install in one way. NoNative has an empty
        /// Modules, NoXml has a Native folder without SubModule.xml, Server has the Native files
        /// beside bin/Win64_Shipping_Server, and Kit has the executable only under
        /// Win64_Shipping_wEditor.
        /// </summary>
        [Fact]
        public void Each_rejection_reason_is_given_for_its_layout()
        {
            using var t = new TempTree();
            var host = new WindowsHost(t.Dir("C"));
            host.Folders[KnownFolderKind.UserDesktop] = @"C:\Users\Player\Desktop";
            t.Write("C/Reject/NoExe/readme.txt");
            t.Write("C/Reject/NoNative/bin/Win64_Shipping_Client/Bannerlord.exe");
            t.Dir("C/Reject/NoNative/Modules");
            t.Write("C/Reject/NoXml/bin/Win64_Shipping_Client/Bannerlord.exe");
            t.Dir("C/Reject/NoXml/Modules/Native");
            t.Write("C/Reject/Server/Modules/Native/SubModule.xml");
            t.Dir("C/Reject/Server/bin/Win64_Shipping_Server");
            t.Write("C/Reject/Kit/bin/Win64_Shipping_wEditor/Bannerlord.exe");
            // The .url points at C:\Games\Gone, which was never written, and the three-byte .lnk
            // is far shorter than a shell-link header. FindAll is expected to report the first as
            // ShortcutBroken and the second as ShortcutUnreadable.
            t.Write("C/Users/Player/Desktop/Bannerlord.url", "[InternetShortcut]\r\nURL=file:///C:/Games/Gone/bin/Win64_Shipping_Client/Bannerlord.exe\r\n");
            File.WriteAllBytes(Path.Combine(t.Dir("C/Users/Player/Desktop"), "Bannerlord.lnk"), new byte[] { 1, 2, 3 });

            // Validates one path, expects exactly one rejection and returns its reason.
            RejectionReason Reason(string path) => Assert.Single(GameLocator.Validate(host.Access, path).Report.Rejected).Reason;

            Assert.Equal(RejectionReason.PathNotFound, Reason(@"C:\Reject\Missing"));
            // A blank path is expected to count as not found rather than to throw.
            Assert.Equal(RejectionReason.PathNotFound, Reason(" "));
            Assert.Equal(RejectionReason.NoGameExecutable, Reason(@"C:\Reject\NoExe"));
            Assert.Equal(RejectionReason.NativeModuleMissing, Reason(@"C:\Reject\NoNative"));
            Assert.Equal(RejectionReason.NativeSubModuleXmlMissing, Reason(@"C:\Reject\NoXml"));
            Assert.Equal(RejectionReason.DedicatedServer, Reason(@"C:\Reject\Server"));
            Assert.Equal(RejectionReason.ModdingKitOnly, Reason(@"C:\Reject\Kit"));
            // Sorting by the enum value makes the comparison independent of the order in which
            // FindAll lists the two shortcut rejections.
            Assert.Equal(new[] { RejectionReason.ShortcutBroken, RejectionReason.ShortcutUnreadable },
                GameLocator.FindAll(host.Access).Report.Rejected.Select(r => r.Reason).OrderBy(r => r));
        }

        [Fact]
        public void Version_comes_from_Version_xml_before_the_native_module()
        {
            using var t = new TempTree();
            var host = new WindowsHost(t.Dir("C"));
            Game(t, "C/A");
            t.Write("C/A/bin/Win64_Shipping_Client/Version.xml", "<Version><Singleplayer Value=\"v1.2.12.77991\"/></Version>");
            // These writes come after Game and replace the SubModule.xml it made, so A carries two
            // different versions and the test shows which one wins.
            t.Write("C/A/Modules/Native/SubModule.xml", "<Module><Version value=\"v1.2.9\"/></Module>");
            Game(t, "C/B");
            t.Write("C/B/Modules/Native/SubModule.xml", "<Module><Version value=\"v1.2.9\"/></Module>");
            Game(t, "C/C");

            var a = Assert.Single(GameLocator.Validate(host.Access, @"C:\A").Installs);
            var b = Assert.Single(GameLocator.Validate(host.Access, @"C:\B").Installs);
            var c = Assert.Single(GameLocator.Validate(host.Access, @"C:\C").Installs);

            // A takes the Singleplayer value from Version.xml with no warnings. B falls back to
            // the Native module's version and gets a warning that Version.xml is missing. C has
            // neither, so its version is null and it has exactly one warning.
            Assert.Equal(("v1.2.12.77991", 0), (a.GameVersion, a.Details.Warnings.Count));
            Assert.Equal("v1.2.9", b.GameVersion);
            Assert.Contains(b.Details.Warnings, w => w.StartsWith(@"bin\...\Version.xml is missing"));
            Assert.Null(c.GameVersion);
            Assert.Equal("The game version could not be read.", Assert.Single(c.Details.Warnings));
        }
    }
}
