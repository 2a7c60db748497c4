using System;
using System.Collections.Generic;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Sources
{
    /// <summary>
    /// Bounded filesystem scan: never the whole disk. Each fixed drive root is scanned at depth 1,
    /// then the conventional root folders below are scanned up to the configured depth, within a
    /// directory budget. A directory becomes a candidate when it holds a game executable.
    /// </summary>
    public sealed class DeepScanSource : IDiscoverySource
    {
        /// <summary>
        /// These are relative to each drive root. Nested entries are scanned again at full depth
        /// from their own level, even though the parent scan can reach them.
        /// </summary>
        private static readonly string[] RootNames =
        {
            "Program Files", "Program Files (x86)", "Games", "Jeux", "SteamLibrary", "Steam",
            "XboxGames", "Epic Games", "GOG Games", "GOG Galaxy", "Program Files\\Epic Games",
            "Program Files (x86)\\Steam", "Program Files (x86)\\GOG Galaxy\\Games",
            "Program Files\\ModifiableWindowsApps",
        };

        private static readonly HashSet<string> SkipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Windows", "WindowsApps", "$Recycle.Bin", "System Volume Information", "node_modules",
            ".git", "Modules", "Microsoft", "Common Files", "WindowsPowerShell", "dotnet",
        };

        public DiscoverySource Kind { get { return DiscoverySource.DeepScan; } }

        public IReadOnlyList<Candidate> Discover(DiscoveryContext ctx)
        {
            var results = new List<Candidate>();
            int budget = ctx.Options.DeepScanMaxDirectories;
            // Maps each directory to the depth that remained when it was last visited. It is
            // shared across all drives and roots so that overlapping scans reuse earlier visits.
            var visited = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var drive in ctx.Fs.GetFixedDriveRoots())
            {
                // A drive root gets depth 1, so only the root and its direct children are checked.
                Scan(ctx, drive, 1, results, visited, ref budget);
                foreach (var name in RootNames)
                {
                    string root = PathUtil.Combine(drive, name);
                    if (ctx.Fs.DirectoryExists(root))
                        Scan(ctx, root, ctx.Options.DeepScanMaxDepth, results, visited, ref budget);
                }
            }

            // The budget is shared by all scans. Once it reaches zero, later scans return
            // immediately.
            if (budget <= 0)
                ctx.Hints.Add("Deep scan stopped early: directory budget exhausted.");
            return results;
        }

        private void Scan(DiscoveryContext ctx, string root, int maxDepth, List<Candidate> list,
                          Dictionary<string, int> visited, ref int budget)
        {
            var resolver = new GameRootResolver(ctx.Fs);
            var queue = new Queue<KeyValuePair<string, int>>();
            queue.Enqueue(new KeyValuePair<string, int>(root, 0));

            while (queue.Count > 0 && budget > 0)
            {
                var cur = queue.Dequeue();
                int remaining = maxDepth - cur.Value;
                int seenRemaining;
                bool seen = visited.TryGetValue(cur.Key, out seenRemaining);
                // Re-visit only if more depth remains than last time (cheap dedup).
                if (seen && seenRemaining >= remaining) continue;
                visited[cur.Key] = remaining;
                // Only the first visit costs budget; a deeper revisit is free.
                if (!seen) budget--;

                // A directory holding the executable is not descended into. It is added only on
                // its first visit, to avoid duplicates.
                if (resolver.FindGameExecutables(cur.Key).Count > 0)
                {
                    if (!seen)
                        list.Add(new Candidate(cur.Key, Kind, "deep scan of " + root, GameStore.Unknown, true));
                    continue;
                }
                if (cur.Value >= maxDepth) continue;

                foreach (var sub in ctx.Fs.EnumerateDirectories(cur.Key))
                {
                    // Matching names are skipped at every level below the scan root.
                    if (SkipNames.Contains(PathUtil.GetFileName(sub)) && !PathUtil.PathEquals(sub, root)) continue;
                    queue.Enqueue(new KeyValuePair<string, int>(sub, cur.Value + 1));
                }
            }
        }
    }
}
