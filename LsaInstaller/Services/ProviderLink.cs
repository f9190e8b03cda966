/*
 * Links LSA's settings to an inference provider chosen through command-line arguments: Provider
 * and GtaPath come from --provider and --gta. Info reports which keys the game's config already
 * holds, and Save validates a key and writes it with the provider choice. Both go through
 * ReadConfig, which throws when the config file can't be found.
 */
using System;
using System.IO;

namespace LsaInstaller.Services
{
    internal static class ProviderLink
    {
        public static string Provider
        {
            get
            {
                // Any other value, or none, selects gemini. This match ignores case, but Save
                // compares exactly.
                return string.Equals(Program.GetArg("--provider"), "genesis", StringComparison.OrdinalIgnoreCase)
                    ? "genesis" : "gemini";
            }
        }

        public static string GtaPath
        {
            // Surrounding spaces, quotes and trailing backslashes are removed, so a quoted path
            // ending in a backslash becomes the bare folder; a missing argument gives an empty
            // string, which ReadConfig rejects.
            get { return (Program.GetArg("--gta") ?? "").Trim().Trim('"').TrimEnd('\\'); }
        }

        public static object Info()
        {
            var text = ReadConfig();
            return new
            {
                provider = Provider,
                hasGenesisKey = !string.IsNullOrWhiteSpace(LsaConfig.Get(text, "GenesisApiKey")),
                hasGeminiKey = !string.IsNullOrWhiteSpace(LsaConfig.Get(text, "ApiKey")),
            };
        }

        public static object Save(string provider, string key)
        {
            provider = provider == "genesis" ? "genesis" : "gemini";
            key = (key ?? "").Trim();

            // Keys are checked after trimming. A Gemini key needs at least 20 characters.
            if (provider == "genesis" && !Genesis.LooksLikeKey(key))
                throw new InstallerException("Connect your Genesis account first.");
            if (provider == "gemini" && key.Length < 20)
                throw new InstallerException("Add your Gemini API key first.");

            var text = ReadConfig();
            // The provider is always written, and the other provider's key stays in place. The
            // gateway URL is filled in only when missing, so an existing one is kept.
            text = LsaConfig.Set(text, "InferenceProvider", provider);
            if (provider == "genesis")
            {
                text = LsaConfig.Set(text, "GenesisApiKey", key);
                if (string.IsNullOrEmpty(LsaConfig.Get(text, "GenesisGatewayUrl")))
                    text = LsaConfig.Set(text, "GenesisGatewayUrl", "https://eu.genesisgateway.stream");
            }
            else
            {
                text = LsaConfig.Set(text, "ApiKey", key);
            }

            LsaConfig.Write(GtaPath, text);
            ExitCode = 0;
            return true;
        }

        private static string ReadConfig()
        {
            if (GtaPath.Length == 0 || !File.Exists(LsaConfig.ConfigPath(GtaPath)))
                throw new InstallerException("Couldn't find LSA's settings. Open this from the LSA menu in game (F7).");
            return LsaConfig.Read(GtaPath) ?? "";
        }

        /// <summary>
        /// Starts at 1, so the process reports failure unless Save has finished writing.
        /// </summary>
        public static int ExitCode { get; private set; } = 1;
    }
}
