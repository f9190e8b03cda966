using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace LsaInstaller.Services
{
    /// <summary>The install itself: the files, the voice server, the settings, then the checkup.</summary>
    internal static class Installation
    {
        const string PayloadPrefix = "payload/";

        /// <summary>
        /// Order matters: the game folder and the licence are checked before anything is written,
        /// then files, voice server, settings, startup entry, conflicting files, activation, and
        /// finally the checkup, whose result is returned.
        /// </summary>
        public static async Task<object> RunAsync(InstallRequest request, Action<long, long> nodeProgress)
        {
            string gtaPath = request.GtaPath;
            GtaInstall install = GtaDetection.Validate(gtaPath, "Manual");
            if (!install.valid) throw new InstallerException(install.reason);
            // From here on, the validated path is used instead of the one in the request.
            gtaPath = install.path;
            if (GtaDetection.IsRunning(gtaPath))
                throw new InstallerException("GTA V is running. Close it, then click Install again.");

            // The licence check comes before anything is written.
            ProActivation.EnsureInstallable(gtaPath);

            string configPath = LsaConfig.ConfigPath(gtaPath);
            // This is read before CopyPayload, so an existing settings file is skipped rather than
            // overwritten by the carried copy.
            bool hadConfig = File.Exists(configPath);
            CopyPayload(gtaPath, hadConfig ? configPath : null);

            // The voice server runs on the pinned Node.js, adopted from the game folder when it is
            // already there.
            string serverNode = Fs.Inside(gtaPath, Path.Combine(Microphones.ServerDir(gtaPath), "node.exe"));
            // Runs before EnsureAsync so that a matching node.exe already in the game fills the
            // cache and nothing is downloaded.
            NodeRuntime.TryAdopt(serverNode);
            Fs.CopyFile(await NodeRuntime.EnsureAsync(nodeProgress).ConfigureAwait(false), serverNode);

            // The backup is taken after the payload copy but before any edit, so it holds the
            // user's own settings, e.g. "LosSantosAlive.config.<timestamp>.bak".
            if (hadConfig) File.Copy(configPath, configPath + "." + Fs.Timestamp() + ".bak", true);
            string text = LsaConfig.Read(gtaPath) ?? "";
            text = LsaConfig.Set(text, "InferenceProvider", request.Provider);
            // An empty key leaves any key already in the file as it is.
            if (request.Provider == "genesis" && request.GenesisKey.Length > 0)
                text = LsaConfig.Set(text, "GenesisApiKey", request.GenesisKey);
            if (request.Provider == "gemini" && request.GeminiKey.Length > 0)
                text = LsaConfig.Set(text, "ApiKey", request.GeminiKey);
            // The gateway is filled only when it is missing or blank, so a custom gateway survives
            // a reinstall.
            if (string.IsNullOrEmpty(LsaConfig.Get(text, "GenesisGatewayUrl")))
                text = LsaConfig.Set(text, "GenesisGatewayUrl", LsaConfig.DefaultGenesisGateway);
            LsaConfig.Write(gtaPath, text);
            // The talk key comes from the request, then NPCI.ini's Keybind, then Mouse4.
            string talkKey = request.TalkKey.Length > 0 ? request.TalkKey
                : LsaConfig.ReadNpciTalkKey(gtaPath) ?? LsaConfig.DefaultTalkKey;
            LsaConfig.SaveQuickSetup(gtaPath, talkKey, request.Language, request.TalkPadButton);

            string startupPath = Fs.Inside(gtaPath, "startup.rphs");
            string startup = Fs.ReadText(startupPath) ?? "";
            // The load line is appended only once. Blank content gives just "LoadPlugin
            // LosSantosAlive.dll\r\n", and other content is separated by one CRLF.
            if (!Checkup.LoadsAutomatically(startup))
                Fs.WriteText(startupPath, startup.TrimEnd() + (startup.Trim().Length > 0 ? "\r\n" : "") + "LoadPlugin LosSantosAlive.dll\r\n");

            if (request.Mode == "lspdfr") LsaConfig.ConfigurePolicingRedefined(gtaPath);

            foreach (var conflict in Requirements.Conflicts)
                Fs.DeleteIfExists(Fs.Inside(gtaPath, conflict.RelativePath));

            ProActivation.SaveToGame(gtaPath);
            return Checkup.Run(gtaPath, request.Mode);
        }

        // The files the installer carries, copied into the game folder. An existing settings file
        // is kept.
        static void CopyPayload(string gtaPath, string keep)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var names = assembly.GetManifestResourceNames()
                .Where(n => n.Replace('\\', '/').StartsWith(PayloadPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // An installer with no payload stops before any file is touched.
            if (names.Count == 0)
                throw new InstallerException("This installer was built without LSA's files. Download it again.");

            foreach (var name in names)
            {
                // Resource names are matched with either slash, and the prefix is cut off, e.g.
                // "payload/plugins/x.dll" becomes "plugins/x.dll" under the game folder.
                string destination = Fs.Inside(gtaPath, name.Replace('\\', '/').Substring(PayloadPrefix.Length));
                // keep is the settings file that already existed; it is null on a fresh install,
                // so every file is copied.
                if (keep != null && string.Equals(destination, Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (var source = assembly.GetManifestResourceStream(name))
                using (var target = File.Create(destination))
                    source.CopyTo(target);
            }
        }
    }
}
