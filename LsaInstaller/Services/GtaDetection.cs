/*
 * DetectAll collects candidate folders from three launcher readers (DetectSteam, DetectEpic,
 * DetectRockstar), each run through TryAdd so an exception in one reader does not stop the others.
 * Every candidate then passes through Validate, which resolves the real on-disk path, requires a
 * known executable plus game data, and settles the edition. Valid results are deduplicated by path
 * and sorted, and the first one becomes the best pick. IsRunning is a separate check over live
 * processes, optionally limited to one folder. Nothing is cached between calls, so the registry
 * and disk are read fresh each time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LsaInstaller.Services
{
    // Put a GTA V folder path into the left column without the user ever typing one.
    //
    // 1. Launcher detection: each launcher records the install folder of its own games.
    //
    // 2. Validation: a registry key can outlive the install it named, so every candidate is
    //    checked for a GTA executable and the game's data before it is offered.
    internal static class GtaDetection
    {
        // Steam app IDs: Legacy 271590, Enhanced 3240220.
        private const string SteamLegacyAppId = "271590";
        private const string SteamEnhancedAppId = "3240220";

        /// <summary>
        /// Process names without the .exe extension, the form Process.GetProcessesByName takes;
        /// IsRunning tries each one in turn.
        /// </summary>
        private static readonly string[] RunningExecutables = { "GTA5", "GTA5_Enhanced", "GTAV", "PlayGTAV" };

        /// <summary>
        /// A raw launcher finding before validation. EditionHint is "Enhanced", "Legacy" or null,
        /// and Validate only consults it when both kinds of executable are present.
        /// </summary>
        private sealed class Candidate
        {
            public string Path;
            public string Platform;
            public string EditionHint;
        }

        /// <summary>
        /// Returns an anonymous object with the sorted valid list and best, which is null when
        /// nothing validated.
        /// </summary>
        public static object DetectAll()
        {
            var candidates = new List<Candidate>();
            TryAdd(candidates, DetectSteam);
            TryAdd(candidates, DetectEpic);
            TryAdd(candidates, DetectRockstar);

            // Dedup keys on the validated, real-cased path, lowercased and without a trailing
            // backslash. When two launchers report the same folder, only the first in source order
            // is kept (DetectSteam, then DetectEpic, then DetectRockstar).
            var valid = candidates.Select(c => Validate(c.Path, c.Platform, c.EditionHint))
                .Where(r => r.valid)
                .GroupBy(r => r.path.TrimEnd('\\').ToLowerInvariant())
                .Select(g => g.First())
                .OrderBy(r => r.edition == "Legacy" ? 0 : 1)
                .ThenBy(r => PlatformRank(r.platform))
                .ToList();

            return new { valid, best = valid.FirstOrDefault() };
        }

        /// <summary>
        /// Two of the readers are lazy iterators, so their exceptions surface while AddRange
        /// enumerates them, inside this try.
        /// </summary>
        private static void TryAdd(List<Candidate> list, Func<IEnumerable<Candidate>> source)
        {
            try { list.AddRange(source()); } catch { /* one broken launcher database never sinks the rest */ }
        }

        // --- validation -------------------------------------------------------

        // Legacy files are named GTA5.exe or GTAV.exe, Enhanced is GTA5_Enhanced.exe.
        public static GtaInstall Validate(string folder, string platform, string editionHint = null)
        {
            // A missing folder does not throw; it returns valid false with a user-facing reason. A
            // null platform is recorded as "Manual".
            var result = new GtaInstall { platform = platform ?? "Manual" };
            // Surrounding quotes are stripped so a path pasted with quotes still resolves.
            var path = (folder ?? "").Trim().Trim('"');
            if (path.Length == 0 || !Directory.Exists(path))
            {
                result.path = path;
                result.reason = "That folder doesn't exist.";
                return result;
            }

            // The trailing backslash is removed so the same folder written with or without it
            // produces one dedup key in DetectAll.
            path = RealCase(Path.GetFullPath(path).TrimEnd('\\'));
            result.path = path;
            // Both checks run so the edition can be decided below; either legacy file name counts.
            var enhancedExe = File.Exists(Path.Combine(path, "GTA5_Enhanced.exe"));
            var legacyExe = File.Exists(Path.Combine(path, "GTA5.exe")) || File.Exists(Path.Combine(path, "GTAV.exe"));

            if (!enhancedExe && !legacyExe)
            {
                result.reason = "This folder doesn't contain GTA5.exe. Pick the folder GTA V is installed in.";
                return result;
            }

            // Any one of these markers is enough. An executable with none of them gets its own
            // rejection reason.
            var looksLikeGta = Directory.Exists(Path.Combine(path, "x64")) ||
                               Directory.Exists(Path.Combine(path, "update")) ||
                               File.Exists(Path.Combine(path, "x64a.rpf"));
            if (!looksLikeGta)
            {
                result.reason = "This folder has a GTA executable but doesn't look like a complete GTA V install.";
                return result;
            }

            // The existing executables decide the edition. Only when both exist does the hint
            // matter: a hint containing "enhanced" picks Enhanced, and anything else, including
            // null, picks Legacy.
            if (enhancedExe && !legacyExe) result.edition = "Enhanced";
            else if (legacyExe && !enhancedExe) result.edition = "Legacy";
            else
                result.edition = (editionHint ?? "").IndexOf("enhanced", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "Enhanced"
                    : "Legacy";

            result.valid = true;
            result.displayName = result.edition == "Legacy" ? "GTA V Legacy" : "GTA V Enhanced";
            return result;
        }

        // Path.GetFullPath preserves what the caller TYPED; this restores each segment's casing on disk.
        private static string RealCase(string path)
        {
            try
            {
                // Walks from the leaf up to the drive root, collecting segment names in
                // front-to-back order.
                var item = new DirectoryInfo(path);
                var parts = new List<string>();
                while (item.Parent != null)
                {
                    // GetDirectories with the segment name as its pattern returns the entry as
                    // stored on disk, so a typed c:\games\folder comes back in its real casing. If
                    // no entry is found, the typed name is kept.
                    var actual = item.Parent.GetDirectories(item.Name).FirstOrDefault();
                    parts.Insert(0, actual != null ? actual.Name : item.Name);
                    item = item.Parent;
                }

                // The root is uppercased, so c:\ becomes C:\. Any IO exception along the way
                // returns the input unchanged.
                return Path.Combine(new[] { item.Name.ToUpperInvariant() }.Concat(parts).ToArray());
            }
            catch { return path; }
        }

        // --- process check -----------------------------------------------------

        // Path-tested when gtaPath is given.
        public static bool IsRunning(string gtaPath = null)
        {
            // The prefix ends in a backslash so D:\Game does not match a process under D:\Game2.
            // Without a path, any process with a listed name counts.
            var prefix = string.IsNullOrEmpty(gtaPath)
                ? null
                : Path.GetFullPath(gtaPath).TrimEnd('\\') + "\\";
            foreach (var name in RunningExecutables)
            {
                // Each Process is disposed by the using, including on the early returns inside it.
                foreach (var p in Process.GetProcessesByName(name))
                    using (p)
                    {
                        if (prefix == null) return true;
                        // A null path from NativeMethods.GetProcessPath still counts as a match,
                        // so a process whose path can't be read makes IsRunning return true.
                        var procPath = NativeMethods.GetProcessPath(p.Id);
                        if (procPath == null || procPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
            }

            return false;
        }

        // --- Steam ------------------------------------------------------------

        private static IEnumerable<Candidate> DetectSteam()
        {
            // With no root found, the iterator yields nothing.
            var root = FindSteamRoot();
            if (root == null) yield break;

            // Steam can split games across several libraries.
            var libraries = new List<string> { root };
            // The library list is pulled with a regex over every "path" entry rather than parsed.
            // The root is listed first, and case-insensitive duplicates are dropped below.
            var libraryFile = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (File.Exists(libraryFile))
            {
                // Captures the quoted value after "path", allowing backslash escapes inside. For
                // example, "path" "D:\\Lib" yields D:\Lib after UnescapeVdf.
                foreach (Match m in Regex.Matches(
                             File.ReadAllText(libraryFile), @"""path""\s*""((?:\\.|[^""])*)""", RegexOptions.IgnoreCase))
                    libraries.Add(UnescapeVdf(m.Groups[1].Value));
            }

            foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var steamApps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(steamApps)) continue;

                string[] manifests;
                // A library or manifest that can't be read is skipped instead of ending the scan.
                try { manifests = Directory.GetFiles(steamApps, "appmanifest_*.acf"); }
                catch { continue; }

                foreach (var manifest in manifests)
                {
                    string content;
                    try { content = File.ReadAllText(manifest); }
                    catch { continue; }

                    // VdfValue takes the first match anywhere in the manifest text, whatever its
                    // nesting.
                    var appId = VdfValue(content, "appid");
                    var name = VdfValue(content, "name") ?? "";
                    var installDir = VdfValue(content, "installdir");
                    // A manifest qualifies by either known app id or by a title match on its name.
                    // The folder is always built under steamapps\common of the same library.
                    var isGta = appId == SteamLegacyAppId || appId == SteamEnhancedAppId ||
                                Regex.IsMatch(name, "grand theft auto v", RegexOptions.IgnoreCase);
                    if (!isGta || string.IsNullOrEmpty(installDir)) continue;

                    // The Enhanced id or a name containing "enhanced" gives the Enhanced hint, and
                    // the Legacy id gives Legacy. A name-only match gives null.
                    yield return new Candidate
                    {
                        Path = Path.Combine(steamApps, "common", installDir),
                        Platform = "Steam",
                        EditionHint = appId == SteamEnhancedAppId ||
                                      name.IndexOf("enhanced", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "Enhanced"
                            : appId == SteamLegacyAppId ? "Legacy" : null,
                    };
                }
            }
        }

        private static string FindSteamRoot()
        {
            // Tried in order: the per-user registry value, the machine value (both views via
            // ReadRegistry), the explicit WOW6432Node key, and finally the Program Files (x86)
            // default. Empty entries are dropped.
            var candidates = new[]
            {
                ReadRegistry(RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
                ReadRegistry(RegistryHive.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"),
                ReadRegistry(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
            }.Where(c => !string.IsNullOrEmpty(c));

            // Forward slashes become backslashes before the check. The first candidate containing
            // a steamapps folder wins; otherwise the result is null.
            return candidates.Select(c => c.Replace('/', '\\'))
                .FirstOrDefault(c => Directory.Exists(Path.Combine(c, "steamapps")));
        }

        private static string VdfValue(string content, string key)
        {
            // Matches "key" followed by a quoted value, with the key escaped and case ignored. The
            // result is null when the key is absent.
            var m = Regex.Match(
                content, "\"" + Regex.Escape(key) + "\"\\s*\"((?:\\\\.|[^\"])*)\"", RegexOptions.IgnoreCase);
            return m.Success ? UnescapeVdf(m.Groups[1].Value) : null;
        }

        /// <summary>
        /// Only two escapes are undone: a doubled backslash becomes one, and an escaped quote
        /// becomes a plain quote.
        /// </summary>
        private static string UnescapeVdf(string value) =>
            value.Replace("\\\\", "\\").Replace("\\\"", "\"");

        // --- Epic Games -------------------------------------------------------

        private static IEnumerable<Candidate> DetectEpic()
        {
            // Reads per-item JSON manifests from the common application data folder; a missing
            // folder yields nothing.
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var manifestDir = Path.Combine(common, "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(manifestDir)) yield break;

            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            foreach (var itemFile in Directory.GetFiles(manifestDir, "*.item"))
            {
                Dictionary<string, object> doc;
                // A manifest that fails to read or parse is skipped.
                try { doc = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(itemFile)); }
                catch { continue; }

                // DisplayName is preferred and AppName is the fallback. A missing or null name
                // becomes an empty string, which then fails the title match.
                var name = (doc.TryGetValue("DisplayName", out var displayName) ? displayName : doc.TryGetValue("AppName", out var appName) ? appName : "")
                    ?.ToString() ?? "";
                var location = doc.TryGetValue("InstallLocation", out var installLocation) ? installLocation?.ToString() : null;
                // The folder itself is not checked here; Validate does that later.
                if (string.IsNullOrEmpty(location) ||
                    !Regex.IsMatch(name, "grand theft auto v", RegexOptions.IgnoreCase))
                    continue;

                yield return new Candidate
                {
                    Path = location,
                    Platform = "Epic Games",
                    EditionHint = name.IndexOf("enhanced", StringComparison.OrdinalIgnoreCase) >= 0 ? "Enhanced" : null,
                };
            }
        }

        // --- Rockstar launcher ------------------------------------------------

        private static IEnumerable<Candidate> DetectRockstar()
        {
            // Results go into a list instead of being yielded because C# forbids yield return
            // inside a try block that has a catch clause.
            var results = new List<Candidate>();

            // Every subkey naming "Grand Theft Auto V" is collected, so both
            // "Grand Theft Auto V" and "Grand Theft Auto V Enhanced" are found.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    using (var rockstar = root.OpenSubKey(@"SOFTWARE\Rockstar Games"))
                    {
                        // A continue inside the using blocks still disposes both keys.
                        if (rockstar == null) continue;
                        foreach (var subKeyName in rockstar.GetSubKeyNames())
                        {
                            if (subKeyName.IndexOf("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            using (var game = rockstar.OpenSubKey(subKeyName))
                            {
                                // Three value names are tried in order and the first non-null one
                                // wins. A subkey with none of them is skipped.
                                var location = game?.GetValue("InstallFolder") ??
                                               game?.GetValue("InstallLocation") ?? game?.GetValue("InstallDir");
                                if (location == null) continue;
                                // The hint comes only from the subkey name: "enhanced" in it gives
                                // Enhanced, otherwise null.
                                results.Add(new Candidate
                                {
                                    Path = location.ToString(),
                                    Platform = "Rockstar Games Launcher",
                                    EditionHint =
                                        subKeyName.IndexOf("enhanced", StringComparison.OrdinalIgnoreCase) >= 0
                                            ? "Enhanced"
                                            : null,
                                });
                            }
                        }
                    }
                }
                catch { /* hive unavailable on this view */ }
            }

            return results;
        }

        // --- registry ---------------------------------------------------------

        private static string ReadRegistry(RegistryHive hive, string key, string value)
        {
            // Tries the 64-bit view, then the 32-bit view, and returns the first nonempty value as
            // a string. A null result means neither view had it.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    using (var k = root.OpenSubKey(key))
                    {
                        var raw = k?.GetValue(value)?.ToString();
                        if (!string.IsNullOrEmpty(raw)) return raw;
                    }
                }
                catch { /* best-effort */ }
            }

            return null;
        }

        private static int PlatformRank(string platform)
        {
            // A lower rank sorts earlier in DetectAll. Any platform string other than the three
            // launcher names ranks last.
            switch (platform)
            {
                case "Steam": return 0;
                case "Epic Games": return 1;
                case "Rockstar Games Launcher": return 2;
                default: return 3;
            }
        }
    }
}
