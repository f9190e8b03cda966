using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LsaInstaller.Services
{
    /// <summary>
    /// The manifest: the mods LSA needs, the ones it can't run beside, and the checklist rows the page
    /// shows. Ids are those of Links, so each row can open its own download page.
    /// </summary>
    internal static class Requirements
    {
        public enum State { Missing, Outdated, Installed }

        public static readonly Dependency[] Dependencies =
        {
            new Dependency
            {
                Id = "ragePluginHook", Label = "RAGE Plugin Hook", RelativePath = "RAGEPluginHook.exe",
                MinVersion = new Version(1, 98),
            },
            new Dependency
            {
                Id = "lspdfr", Label = "LSPD First Response", RelativePath = @"plugins\LSPD First Response.dll",
                LspdfrOnly = true, MinVersion = new Version(0, 4, 9),
            },
            new Dependency
            {
                Id = "damageTrackingFramework", Label = "Damage Tracker Framework",
                RelativePath = @"plugins\DamageTrackingFramework.dll", LspdfrOnly = true,
                MinVersion = new Version(1, 0), UseAssemblyVersion = true,
            },
            new Dependency
            {
                Id = "policingRedefined", Label = "Policing Redefined", RelativePath = @"plugins\lspdfr\PolicingRedefined.dll",
                LspdfrOnly = true, MinVersion = new Version(1, 0), UseAssemblyVersion = true,
            },
            new Dependency
            {
                Id = "lspdfrEnhanced", Label = "LSPDFR Enhanced", RelativePath = @"plugins\lspdfr\LSPDFREnhanced.dll",
                LspdfrOnly = true, MinVersion = new Version(1, 0), UseAssemblyVersion = true,
            },
        };

        public static readonly Conflict[] Conflicts =
        {
            new Conflict
            {
                Id = "npci", Label = "NPCI",
                Description = "NPCI answers the same peds LSA talks to. LSA takes over its talk key.",
                RelativePath = @"plugins\lspdfr\NPCI.dll",
            },
        };

        public static readonly RequirementRow[] Rows =
        {
            new RequirementRow { Id = "ragePluginHook", Label = "RAGE Plugin Hook", Description = "Loads LSA into GTA V.", Link = "ragePluginHook", Covers = new string[0] },
            new RequirementRow { Id = "lspdfr", Label = "LSPD First Response", Description = "The police mod; its download includes RAGE Plugin Hook.", Link = "lspdfr", Covers = new[] { "ragePluginHook" } },
            new RequirementRow { Id = "damageTrackingFramework", Label = "Damage Tracker Framework", Description = "Tells LSA who was hurt and how.", Link = "damageTrackingFramework", Covers = new string[0] },
            new RequirementRow { Id = "policingRedefined", Label = "Policing Redefined", Description = "Stops, searches and arrests that LSA's peds take part in.", Link = "policingRedefined", Covers = new string[0] },
            new RequirementRow { Id = "lspdfrEnhanced", Label = "LSPDFR Enhanced", Description = "Extra callouts and backup that LSA can speak about.", Link = "lspdfrEnhanced", Covers = new string[0] },
        };

        /// <summary>LSPDFR's own mods are needed only in LSPDFR mode; the rest always.</summary>
        public static bool IsRequired(Dependency dependency, string mode) => !dependency.LspdfrOnly || mode == "lspdfr";

        /// <summary>
        /// Missing when the file isn't there, Outdated when its version is below MinVersion, else
        /// Installed, including a file whose version can't be read.
        /// </summary>
        public static State Check(string gtaPath, Dependency dependency, out Version installed)
        {
            installed = null;
            string path = Path.Combine(gtaPath, dependency.RelativePath);
            if (!File.Exists(path)) return State.Missing;
            installed = Versions.Read(path, dependency.UseAssemblyVersion);
            return installed != null && installed < dependency.MinVersion ? State.Outdated : State.Installed;
        }

        /// <summary>The rows needed in this mode, each with its state.</summary>
        public static object Checklist(string gtaPath, string mode)
        {
            return Rows.Select(row => (row, dep: Dependencies.First(d => d.Id == row.Id)))
                .Where(x => IsRequired(x.dep, mode))
                .Select(x =>
                {
                    State state = Check(gtaPath, x.dep, out Version installed);
                    return new { id = x.row.Id, label = x.row.Label, description = x.row.Description, link = x.row.Link, covers = x.row.Covers, state = state.ToString().ToLowerInvariant(), installed = installed == null ? null : Versions.Trim(installed) };
                })
                .ToList();
        }
    }
}
