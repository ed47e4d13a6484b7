/*
 * Holds the fixed facts about the package that MainForm checks against: version, byte length,
 * SHA-256 digest, entry program and inner folder, plus per-mirror URLs, timeouts and names that
 * MainForm looks up by the same index.
 */
namespace DefenseSetup {
    static class Release {
        public const string Version = "1.1.0";
        public const long Size = 903850725;
        public const string Sha256 = "179EA49BC45F1DFB3347916EFD25508804944DF3FCF92961398DF3120D0C40FA";
        public const string EntryExe = "防御命令.exe";
        public const string FolderInZip = "防御命令_2026.12.03";
        public const string AppName = "\u9632\u5fa1\u547d\u4ee4";

        /// <summary>
        /// The environment variable DEFENSE_MIRRORS, when set, replaces these with its
        /// space-separated URLs, one for each entry and in the same order.
        /// </summary>
        public static readonly string[] Mirrors = System.Environment.GetEnvironmentVariable("DEFENSE_MIRRORS") != null
            ? System.Environment.GetEnvironmentVariable("DEFENSE_MIRRORS").Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
            : new string[] {
            "https://mirror-accelerate.example/Defence-Order-v1.1.0.zip",
            "https://mirror-hk.example/Defence-Order-v1.1.0.zip"
        };
        /// <summary>
        /// Milliseconds; Probe uses each entry as both the request timeout and the read/write
        /// timeout for the mirror at the same index.
        /// </summary>
        public static readonly int[] MirrorTimeout = new int[] { 20000, 8000 };
        public static readonly string[] MirrorName = new string[] { "\u52a0\u901f\u94fe\u8def", "\u9999\u6e2f\u76f4\u8fde" };
    }
}
