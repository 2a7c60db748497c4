using System.IO;

namespace Program.Tests
{
    /// <summary>Module folders as the team publishes them: SubModule.xml at the top, then any files.</summary>
    internal static class ModuleFolders
    {
        public static string Write(TempTree t, string folder, params (string path, string text)[] files)
        {
            string id = Path.GetFileName(folder);
            t.Write(folder + "/SubModule.xml", $"<Module><Name value=\"{id}\"/><Id value=\"{id}\"/><Version value=\"v1.0.0\"/></Module>");
            foreach (var (path, text) in files) t.Write(folder + "/" + path, text);
            return Path.Combine(t.Root, folder);
        }
    }
}
