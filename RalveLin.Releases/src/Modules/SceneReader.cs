/*
 * Collects scene metadata for a module by listing each subfolder of SceneObj in ordinal name order
 * and reading only the root element attributes of its scene.xscene. ReadModule drives ReadScene,
 * replaces each declared scene name with its folder name, and routes every irregularity into the
 * optional warnings list instead of failing. The exception is XML that cannot reach a root
 * element, which ReadScene turns into InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Modules
{
    /// <summary>
    /// Reads the root element of a <c>SceneObj/&lt;Scene&gt;/scene.xscene</c>:
    /// the scene name, its <c>unique_token</c> and its <c>revision</c>.
    /// Everything below it is not needed.
    /// </summary>
    public static class SceneReader
    {
        /// <summary>
        /// Every <c>SceneObj/&lt;Scene&gt;/scene.xscene</c> of a module, ordered
        /// by folder name. A folder without a scene file is skipped with a
        /// warning.
        /// </summary>
        public static List<SceneInfo> ReadModule(string moduleFolder, List<string> warnings = null)
        {
            var result = new List<SceneInfo>();
            string sceneRoot = Path.Combine(moduleFolder, "SceneObj");
            // A module with no SceneObj folder yields an empty list, not an error.
            if (!Directory.Exists(sceneRoot))
            {
                return result;
            }
            // Ordinal ordering fixes the result order regardless of how the file system enumerates
            // folders; for example, "Arena" sorts before "arena" because 'A' is 65 and 'a' is 97.
            foreach (var dir in Directory.GetDirectories(sceneRoot)
                .OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal))
            {
                string file = Path.Combine(dir, "scene.xscene");
                if (!File.Exists(file))
                {
                    warnings?.Add("SceneObj/" + Path.GetFileName(dir) + " has no scene.xscene");
                    continue;
                }
                var info = ReadScene(file);
                string folder = Path.GetFileName(dir);
                // the folder name wins over the name the scene declares
                if (info.Name != null && !string.Equals(info.Name, folder, StringComparison.Ordinal))
                {
                    warnings?.Add("SceneObj/" + folder + "/scene.xscene declares name '" + info.Name +
                        "' (the folder name is used)");
                }
                // The name is set unconditionally, so a scene whose root has no name attribute
                // still gets one.
                info.Name = folder;
                // A missing token or revision only warns; the SceneInfo is still added with those
                // fields null.
                if (info.UniqueToken == null || info.Revision == null)
                {
                    warnings?.Add("SceneObj/" + folder + "/scene.xscene lacks unique_token or revision");
                }
                result.Add(info);
            }
            return result;
        }

        /// <exception cref="InvalidDataException">the file is not a well-formed scene document.</exception>
        public static SceneInfo ReadScene(string path)
        {
            // DTDs are prohibited and there is no resolver, so no external entity is fetched;
            // CheckCharacters off lets invalid XML characters through without an error.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                CheckCharacters = false,
            };
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
            using (var reader = XmlReader.Create(stream, settings))
            {
                try
                {
                    // MoveToContent skips the declaration, whitespace and comments to the first
                    // content node; only that read can raise XmlException here, so only it sits in
                    // the try.
                    if (reader.MoveToContent() != XmlNodeType.Element)
                    {
                        throw new InvalidDataException(path + ": no root element");
                    }
                }
                catch (XmlException e)
                {
                    throw new InvalidDataException(path + ": " + e.Message, e);
                }
                // The attributes are read while the reader is still open on the root element;
                // GetAttribute gives null for an absent attribute, which ReadModule then warns
                // about.
                return new SceneInfo
                {
                    Name = reader.GetAttribute("name"),
                    UniqueToken = reader.GetAttribute("unique_token"),
                    Revision = reader.GetAttribute("revision"),
                };
            }
        }
    }
}
