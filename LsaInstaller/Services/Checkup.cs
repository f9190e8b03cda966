/*
 * Runs six fixed post-install checks against the game folder and returns an anonymous object
 * holding the list of label, ok and detail entries plus an overall ok. Each check only reads files
 * or config; nothing is changed on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LsaInstaller.Services
{
    /// <summary>Post-install verification — a single yes/no list of everything that has to be true
    /// for LSA to actually work in-game.</summary>
    static class Checkup
    {
        public static object Run(string gtaPath, string mode)
        {
            var checks = new List<object>();
            void add(string label, bool ok, string detail = null) => checks.Add(new { label, ok, detail });

            string plugin = Path.Combine(gtaPath, "plugins", "LosSantosAlive.dll");
            add("Los Santos Alive plugin", File.Exists(plugin));

            string serverDir = Microphones.ServerDir(gtaPath);
            add("Voice server",
                File.Exists(Path.Combine(serverDir, "node.exe")) &&
                File.Exists(Path.Combine(serverDir, "server.bundle.cjs")) &&
                File.Exists(Path.Combine(serverDir, "ffmpeg.exe")));

            string iniText = LsaConfig.Read(gtaPath);
            string provider = LsaConfig.Get(iniText, "InferenceProvider");
            // The provider comparison is exact and case-sensitive: only "gemini" checks ApiKey,
            // and any other value, including a missing entry, checks GenesisApiKey.
            bool aiConnected = provider == "gemini"
                ? !string.IsNullOrEmpty(LsaConfig.Get(iniText, "ApiKey"))
                : !string.IsNullOrEmpty(LsaConfig.Get(iniText, "GenesisApiKey"));
            add("Voice AI connected", aiConnected, provider == "gemini" ? "Gemini" : "Genesis");

            // A missing startup file becomes "", which fails the autoload check instead of
            // throwing.
            string startup = Fs.ReadText(Path.Combine(gtaPath, "startup.rphs")) ?? "";
            add("Loads automatically with RAGE Plugin Hook", LoadsAutomatically(startup));

            // Only dependencies required for this mode are counted. Any state other than Installed is
            // listed.
            var missingReqs = Requirements.Dependencies
                .Where(d => Requirements.IsRequired(d, mode) && Requirements.Check(gtaPath, d, out _) != Requirements.State.Installed)
                .Select(d => d.Label)
                .ToList();
            add("Required mods up to date", missingReqs.Count == 0,
                missingReqs.Count == 0 ? null : "Missing or outdated: " + string.Join(", ", missingReqs));

            // A conflict counts whenever its file exists in the game folder, whatever its version.
            var conflicts = Requirements.Conflicts
                .Where(c => File.Exists(Path.Combine(gtaPath, c.RelativePath)))
                .Select(c => c.Label)
                .ToList();
            add("No conflicting mods", conflicts.Count == 0,
                conflicts.Count == 0 ? null : string.Join(", ", conflicts) + " still enabled");

            // The entries are anonymous types stored as object, so ok is read back by reflection;
            // the overall ok is true only if all six checks pass.
            return new { checks, ok = checks.All(c => (bool)c.GetType().GetProperty("ok").GetValue(c)) };
        }

        /// <summary>
        /// Multiline makes ^ match at each line start, and only whitespace may come before the
        /// command, so '  loadplugin "LosSantosAlive.dll"' matches while "// ReloadAllPlugins" and
        /// "ReloadAllPluginsX" do not.
        /// </summary>
        public static bool LoadsAutomatically(string startup) =>
            Regex.IsMatch(startup, @"^\s*ReloadAllPlugins\b", RegexOptions.IgnoreCase | RegexOptions.Multiline) ||
                Regex.IsMatch(startup, @"^\s*LoadPlugin\s+""?LosSantosAlive\.dll", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    }
}
