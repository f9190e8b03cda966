using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LsaInstaller.Services
{
    // Reads the version a mod's file carries.
    internal static class Versions
    {
        /// <summary>
        /// The product version, or the assembly version when <paramref name="useAssemblyVersion"/>
        /// is set; null when the file has none that can be read.
        /// </summary>
        public static Version Read(string path, bool useAssemblyVersion)
        {
            try
            {
                if (!File.Exists(path)) return null;
                if (useAssemblyVersion) return AssemblyName.GetAssemblyName(path).Version;
                var info = FileVersionInfo.GetVersionInfo(path);
                return Parse(info.ProductVersion) ?? Parse(info.FileVersion);
            }
            catch { return null; }
        }

        /// <summary>Reads a zip entry through a temporary copy, which is deleted afterwards.</summary>
        public static Version ReadFromZipEntry(ZipArchiveEntry entry, bool useAssemblyVersion)
        {
            string temp = Path.Combine(Path.GetTempPath(), "lsa-version-" + Guid.NewGuid().ToString("N") + Path.GetExtension(entry.Name));
            try
            {
                entry.ExtractToFile(temp, true);
                return Read(temp, useAssemblyVersion);
            }
            catch { return null; }
            finally
            {
                try { File.Delete(temp); } catch { }
            }
        }

        /// <summary>Drops trailing zero parts past the minor version: 1.2.0.0 gives "1.2", 0.4.9.0 gives "0.4.9".</summary>
        public static string Trim(Version version)
        {
            if (version == null) return "";
            int[] parts = { version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision) };
            int count = parts.Length;
            while (count > 2 && parts[count - 1] == 0) count--;
            return string.Join(".", parts.Take(count));
        }

        // "1.98.1234.1 (release)" and "0.4.9+abc" read as their leading numbers.
        private static Version Parse(string text)
        {
            var m = Regex.Match(text ?? "", @"\d+(\.\d+){1,3}");
            return m.Success && Version.TryParse(m.Value, out var version) ? version : null;
        }
    }
}
