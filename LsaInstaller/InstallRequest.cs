using System.Collections.Generic;
using LsaInstaller.Services;

namespace LsaInstaller
{
    // One install request.
    internal sealed class InstallRequest
    {
        public string GtaPath, Mode, Provider, GenesisKey, GeminiKey, TalkKey, TalkPadButton, Language;

        /// <summary>
        /// Absent or null fields become empty strings, and every value is trimmed.
        /// </summary>
        public InstallRequest(Dictionary<string, object> d)
        {
            string k(string key) => d.TryGetValue(key, out var v) ? v?.ToString()?.Trim() ?? "" : "";
            GtaPath = k("gtaPath");
            // Any value other than exactly "lspdfr" means story mode, and any provider other than
            // exactly "gemini" means genesis.
            Mode = k("mode") == "lspdfr" ? "lspdfr" : "story";
            Provider = k("provider") == "gemini" ? "gemini" : "genesis";
            GenesisKey = k("genesisKey");
            GeminiKey = k("geminiKey");
            TalkKey = k("talkKey");
            TalkPadButton = k("talkPadButton");
            Language = k("language");
        }
    }
}
