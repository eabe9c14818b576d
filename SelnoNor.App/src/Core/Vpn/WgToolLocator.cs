/*
 * Finds wg.exe and wireguard-go.exe by probing a fixed list of folders in order and returning the
 * first file that exists. For wg.exe alone, the search then continues through the PATH
 * directories. HasWintunNextTo and IsOfficialInstall inspect a path that one of the Find methods
 * returned. Nothing is cached, so every call repeats the file checks.
 */
using System.IO;

namespace SelnoNor.App.Core.Vpn
{
    // Locates the WireGuard tools:
    //   wg.exe             — key generation (`wg genkey | pubkey`)
    //   wireguard-go.exe   — userspace WireGuard engine (wintun.dll is looked for next to it)
    // Search order: next to the app, then bin/, then the WireGuard folders under Program Files.
    internal static class WgToolLocator
    {
        /// <summary>
        /// Yields folders lazily, so Find stops evaluating the list at the first match.
        /// </summary>
        private static IEnumerable<string> CandidateDirs()
        {
            var exeDir = AppContext.BaseDirectory;
            yield return exeDir;
            yield return Path.Combine(exeDir, "bin");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) ?? "", "WireGuard");
        }

        public static string? FindWg() => Find("wg.exe", searchPath: true);

        /// <summary>
        /// wireguard-go.exe is never looked up on PATH, only in the fixed folders.
        /// </summary>
        public static string? FindWireGuardGo() => Find("wireguard-go.exe", searchPath: false);

        public static bool HasWintunNextTo(string wireGuardGoExe) =>
            File.Exists(Path.Combine(Path.GetDirectoryName(wireGuardGoExe) ?? "", "wintun.dll"));

        // True when the located wg.exe lives under a Program Files folder.
        public static bool IsOfficialInstall(string wgExe)
        {
            var roots = new[]
            {
                Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
            };
            var full = Path.GetFullPath(wgExe);
            // Compares full paths case-insensitively, so a path under c:\program files matches the
            // Program Files root whatever its letter case.
            return roots.Any(r => r != null && full.StartsWith(Path.GetFullPath(r), StringComparison.OrdinalIgnoreCase));
        }

        private static string? Find(string fileName, bool searchPath)
        {
            foreach (var dir in CandidateDirs())
            {
                var candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate)) return candidate;
            }
            // Returns null when nothing is found and PATH searching is off.
            if (!searchPath) return null;
            return FindInPath(fileName);
        }

        private static string? FindInPath(string fileName)
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(path)) return null;
            // Quotes around an entry are stripped before combining. An entry whose lookup throws
            // is skipped, and the search continues with the next one.
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                try
                {
                    var candidate = Path.Combine(dir.Trim('"'), fileName);
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
            return null;
        }
    }
}
