using System;
using System.IO;
using System.Text;

namespace LsaInstaller.Services
{
    static class Fs
    {
        /// <summary>
        /// Guarantees a computed destination stays within <paramref name="root"/> before anything is
        /// written or deleted — the main safeguard against a manifest that points somewhere it shouldn't.
        /// </summary>
        public static string Inside(string root, string relative)
        {
            // The trailing separator (the system's own, '\\' on Windows) stops "C:\\Games\\GTA" from
            // accepting "C:\\Games\\GTA2\\x" as a prefix match.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(rootFull, relative));
            // The second test lets a relative path of "" or "." resolve to the root itself.
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(full + Path.DirectorySeparatorChar, rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InstallerException("Refusing to write outside the GTA V folder.");
            return full;
        }

        public static void CopyFile(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // An existing destination file is replaced.
            File.Copy(source, destination, overwrite: true);
        }

        public static void DeleteIfExists(string path)
        {
            if (Directory.Exists(path))
            {
                // Directory.Delete fails on read-only files, so attributes are cleared first. A
                // file whose attributes can't be cleared makes the delete throw.
                ClearReadOnly(path);
                Directory.Delete(path, recursive: true);
            }
            else if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        static void ClearReadOnly(string directory)
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try { File.SetAttributes(file, FileAttributes.Normal); } catch { /* best effort */ }
            }
        }

        public static string ReadText(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        public static void WriteText(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF-8 is written without a byte-order mark.
            File.WriteAllText(path, content, new UTF8Encoding(false));
        }

        /// <summary>
        /// Local time in a sortable form with no colons, so it can go into file names.
        /// </summary>
        public static string Timestamp() => DateTime.Now.ToString("yyyyMMdd-HHmmss");
    }
}
