/*
 * Starts RAGEPluginHook.exe with the game folder as its working directory, throwing an
 * InstallerException when it is absent. It also opens an existing folder in Explorer, quoting the
 * path so spaces survive; both methods return true, and a missing folder is silently skipped.
 */
using System.Diagnostics;
using System.IO;

namespace LsaInstaller.Services
{
    /// <summary>Launches RAGE Plugin Hook (which loads LSA) and safe Explorer/URL shortcuts.</summary>
    static class Launcher
    {
        public static object StartRagePluginHook(string gtaPath)
        {
            string exe = Path.Combine(gtaPath, "RAGEPluginHook.exe");
            if (!File.Exists(exe))
                throw new InstallerException("RAGEPluginHook.exe wasn't found in your GTA V folder.");

            var psi = new ProcessStartInfo(exe) { WorkingDirectory = gtaPath, UseShellExecute = true };
            Process.Start(psi);
            return true;
        }

        public static object OpenFolder(string path)
        {
            if (Directory.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            return true;
        }
    }
}
