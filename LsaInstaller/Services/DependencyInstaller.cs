using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace LsaInstaller.Services
{
    /// <summary>
    /// Detects and copies already-downloaded dependency zips/folders into the GTA V folder — the
    /// application-level half of dependency resolution (Requirements.cs holds the manifest itself).
    /// </summary>
    static class DependencyInstaller
    {
        /// <summary>
        /// Null becomes "", and leading slashes are dropped. For example, "\\plugins\\a.dll"
        /// becomes "plugins/a.dll".
        /// </summary>
        static string Normalize(string path) => (path ?? "").Replace('\\', '/').TrimStart('/');

        /// <summary>
        /// Markers are recomputed on every enumeration from the manifest's RelativePath values.
        /// </summary>
        static IEnumerable<(Dependency Dep, string Marker)> Markers =>
            Requirements.Dependencies.Select(d => (d, Normalize(d.RelativePath).ToLowerInvariant()));

        /// <summary>Finds which dependency a normalized (lower-case, forward-slash) path identifies.</summary>
        static Dependency MatchMarker(string normalizedLower, out string marker)
        {
            foreach (var (dep, mark) in Markers)
            {
                // A path matches when it equals the marker or ends with "/" plus the marker. So
                // "plugins/a.dll" matches "pkg/plugins/a.dll" but not "pkg/myplugins/a.dll". The
                // first dependency in manifest order wins.
                if (normalizedLower == mark || normalizedLower.EndsWith("/" + mark))
                {
                    marker = mark;
                    return dep;
                }
            }
            marker = null;
            return null;
        }

        /// <summary>Direct-file match: a dropped loose .dll is matched by filename alone.</summary>
        static Dependency MatchFileName(string path)
        {
            // Only the file name is compared, so the first dependency whose RelativePath ends in
            // that name wins.
            return Requirements.Dependencies.FirstOrDefault(d =>
                string.Equals(Path.GetFileName(d.RelativePath), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
        }

        static bool IsSafeRelative(string normalized)
        {
            // Rejects empty paths, drive-letter paths such as "c:/x", and any ".." segment.
            return normalized.Length > 0 &&
                   !(normalized.Length >= 2 && normalized[1] == ':') &&
                   !normalized.Split('/').Any(s => s == "..");
        }

        /// <summary>Which known dependencies a zip or folder contains, keyed by dependency, valued by
        /// its version (null if unreadable). Never extracts anything — detection only.</summary>
        public static Dictionary<Dependency, System.Version> Inspect(string path)
        {
            var found = new Dictionary<Dependency, System.Version>();

            if (Directory.Exists(path))
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    string normalized = Normalize(file).ToLowerInvariant();
                    var dep = MatchMarker(normalized, out _);
                    // Only the first file found per dependency is versioned; later copies are
                    // ignored.
                    if (dep != null && !found.ContainsKey(dep))
                        found[dep] = Versions.Read(file, dep.UseAssemblyVersion);
                }
            }
            else if (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (var archive = ZipFile.OpenRead(path))
                {
                    foreach (var entry in archive.Entries)
                    {
                        string normalized = Normalize(entry.FullName).ToLowerInvariant();
                        var dep = MatchMarker(normalized, out _);
                        if (dep != null && !found.ContainsKey(dep))
                            found[dep] = Versions.ReadFromZipEntry(entry, dep.UseAssemblyVersion);
                    }
                }
            }
            else
            {
                // Any path that is neither a folder nor a .zip is matched by file name, including
                // one that no longer exists.
                var dep = MatchFileName(path);
                if (dep != null) found[dep] = Versions.Read(path, dep.UseAssemblyVersion);
            }

            return found;
        }

        /// <summary>Installs already-provided dependency zips/folders directly into the GTA V folder,
        /// restricted to each dependency's own known file tree. Never downloads.
        /// <paramref name="withLspdfr"/>=false skips anything under LSPDFR/ or LSPDFR's own plugin
        /// files, and leaves LSPDFR-only dependencies out of the reported ids.</summary>
        public static object InstallPaths(string gtaPath, List<string> sources, bool withLspdfr = true)
        {
            var results = new List<object>();
            foreach (var source in sources)
            {
                // Each source fails on its own, so one bad source doesn't stop the rest. Its error
                // goes into the results as user-facing text.
                try { results.Add(InstallOne(gtaPath, source, withLspdfr)); }
                catch (Exception ex) { results.Add(new { ok = false, path = source, name = Path.GetFileName(source), error = UserFacingError.From(ex) }); }
            }
            return new { results };
        }

        static object InstallOne(string gtaPath, string source, bool withLspdfr)
        {
            // Trimming the trailing separator makes "C:\\mods\\RPH\\" give "RPH" instead of "".
            string name = Path.GetFileName(source.TrimEnd('\\'));

            if (Directory.Exists(source))
                return InstallFolder(gtaPath, source, name, withLspdfr);

            if (!File.Exists(source))
                throw new InstallerException(name + " no longer exists.");

            if (string.Equals(Path.GetExtension(source), ".zip", StringComparison.OrdinalIgnoreCase))
                return InstallZip(gtaPath, source, name, withLspdfr);

            // Loose single file.
            var dep = MatchFileName(source) ?? throw new InstallerException(name + " isn't one of the files LSA needs.");
            // A loose file goes to its dependency's RelativePath no matter where it sits on disk.
            Fs.CopyFile(source, Fs.Inside(gtaPath, dep.RelativePath));
            return new { ok = true, path = source, name, dependencies = new[] { dep.Id }, filesCopied = 1 };
        }

        static bool IsLspdfrOnly(string relative)
        {
            string lower = Normalize(relative).ToLowerInvariant();
            // Lower-case ordinal prefix test. The second prefix catches every file named "LSPD
            // First Response.*" under plugins, whatever its extension.
            return lower.StartsWith("lspdfr/", StringComparison.Ordinal)
                   || lower.StartsWith("plugins/lspd first response.", StringComparison.Ordinal);
        }

        static string[] InstalledIds(IEnumerable<Dependency> deps, bool withLspdfr)
            => deps.Where(d => withLspdfr || !d.LspdfrOnly).Select(d => d.Id).Distinct().ToArray();

        static object InstallZip(string gtaPath, string zipPath, string name, bool withLspdfr)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                var matches = new List<(Dependency Dep, string Base)>();
                foreach (var entry in archive.Entries)
                {
                    string normalized = Normalize(entry.FullName);
                    var dep = MatchMarker(normalized.ToLowerInvariant(), out string marker);
                    if (dep != null)
                    {
                        // The text before the last occurrence of the marker is the archive's root
                        // for that dependency. For example, "pkg/v1/plugins/a.dll" with marker
                        // "plugins/a.dll" gives "pkg/v1/", keeping its trailing slash.
                        int index = normalized.ToLowerInvariant().LastIndexOf(marker, StringComparison.Ordinal);
                        matches.Add((dep, normalized.Substring(0, index)));
                    }
                }

                if (matches.Count == 0)
                    throw new InstallerException(name + " doesn't contain any of the mods LSA needs.");

                // Prefer the shallowest marker so a nested extra folder doesn't outvote the archive's
                // real root.
                string baseFolder = matches.Select(m => m.Base).OrderBy(b => b.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length).First();

                int filesCopied = 0;
                foreach (var entry in archive.Entries)
                {
                    // Directory entries are skipped; the folders are created from the file paths
                    // instead.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) continue;
                    string normalized = Normalize(entry.FullName);
                    // Entries outside the chosen root are ignored, using a case-sensitive test. An
                    // empty root admits every entry.
                    if (!IsSafeRelative(normalized) || !normalized.StartsWith(baseFolder, StringComparison.Ordinal)) continue;
                    // The remainder below the root maps directly onto the GTA V folder's root.
                    string relative = normalized.Substring(baseFolder.Length).TrimStart('/');
                    if (!IsSafeRelative(relative) || (!withLspdfr && IsLspdfrOnly(relative))) continue;

                    // Fs.Inside is checked again after IsSafeRelative before anything is written.
                    string destination = Fs.Inside(gtaPath, relative.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination, overwrite: true);
                    filesCopied++;
                }

                return new { ok = true, path = zipPath, name, dependencies = InstalledIds(matches.Select(m => m.Dep), withLspdfr), filesCopied };
            }
        }

        static object InstallFolder(string gtaPath, string folder, string name, bool withLspdfr)
        {
            var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList();
            var matches = new List<(Dependency Dep, string Base)>();

            foreach (var file in files)
            {
                // Only the separators change: a leading '/' (a Unix or UNC root) must stay, or the
                // root found below would never prefix the file paths again.
                string normalized = file.Replace('\\', '/');
                var dep = MatchMarker(normalized.ToLowerInvariant(), out string marker);
                if (dep != null)
                {
                    int index = normalized.ToLowerInvariant().LastIndexOf(marker, StringComparison.Ordinal);
                    // Unlike the zip case, the root here has no trailing slash and uses the
                    // system's separator again so it can be compared with EnumerateFiles paths. For
                    // example, on Windows "C:/mods/pkg/plugins/a.dll" gives "C:\\mods\\pkg".
                    matches.Add((dep, normalized.Substring(0, index).TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)));
                }
            }

            if (matches.Count == 0)
                throw new InstallerException(name + " doesn't contain any of the mods LSA needs.");

            string baseFolder = matches.Select(m => m.Base).OrderBy(b => b.Split(Path.DirectorySeparatorChar).Length).First();
            int filesCopied = 0;
            foreach (var file in files)
            {
                // Adding the separator stops a sibling such as "pkg2" from matching the root "pkg".
                // Files outside the root are not copied.
                if (file.StartsWith(baseFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    // The +1 skips the separator after the root.
                    string relative = file.Substring(baseFolder.Length + 1);
                    if (!withLspdfr && IsLspdfrOnly(relative)) continue;
                    Fs.CopyFile(file, Fs.Inside(gtaPath, relative));
                    filesCopied++;
                }
            }
            return new { ok = true, path = folder, name, dependencies = InstalledIds(matches.Select(m => m.Dep), withLspdfr), filesCopied };
        }
    }
}
