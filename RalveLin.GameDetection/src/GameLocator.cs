using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection
{
    /// <summary>
    /// The stable entry point for finding and validating Bannerlord installations.
    /// </summary>
    public static class GameLocator
    {
        /// <summary>
        /// Finds every verified Bannerlord installation (Steam, GOG, Epic, Xbox)
        /// and explains anything that was seen but not accepted.
        /// </summary>
        public static GameLocateResult FindAll(DetectionOptions options = null)
        {
            // Each call builds a new detector bound to the real machine, so no state carries over
            // between calls.
            var detector = GameDetector.CreateForThisPc();
            return new GameLocateResult(detector.Detect(options));
        }

        /// <summary>
        /// Validates a folder the player picked by hand (Browse… or a saved manual path):
        /// the folder, and every level above it, must resolve to a real client install.
        /// Returns exactly one install or exactly one rejection — never plain "not found".
        /// </summary>
        public static GameLocateResult Validate(string path, DetectionOptions options = null)
        {
            var detector = GameDetector.CreateForThisPc();
            return new GameLocateResult(detector.ValidateManualSelection(path, options));
        }

        /// <summary>
        /// Testable overload.
        /// </summary>
        public static GameLocateResult FindAll(SystemAccess system, DetectionOptions options = null)
        {
            // Takes a caller-supplied SystemAccess, such as a fake file system for tests.
            var detector = new GameDetector(system);
            return new GameLocateResult(detector.Detect(options));
        }

        /// <summary>Testable overload.</summary>
        public static GameLocateResult Validate(SystemAccess system, string path, DetectionOptions options = null)
        {
            var detector = new GameDetector(system);
            return new GameLocateResult(detector.ValidateManualSelection(path, options));
        }
    }
}
