/*
 * Builds one request from a loosely typed argument dictionary. Every value becomes a trimmed
 * string, and mode and provider are narrowed to two allowed values each.
 */
using System.Collections.Generic;
using LsaInstaller.Services;

namespace LsaInstaller
{
    // One install request.
    internal sealed class InstallRequest
    {
        public string GtaPath, Mode, Provider, GenesisKey, GeminiKey, TalkKey, TalkPadButton, Language;

        public InstallRequest(Dictionary<string, object> args)
        {
            // A missing key or a null value yields an empty string, so no field is ever null.
            string arg(string key) => args.TryGetValue(key, out var value) ? value?.ToString()?.Trim() ?? "" : "";
            GtaPath = arg("gtaPath");
            Mode = arg("mode") == "lspdfr" ? "lspdfr" : "story";
            Provider = arg("provider") == "gemini" ? "gemini" : "genesis";
            GenesisKey = arg("genesisKey");
            GeminiKey = arg("geminiKey");
            TalkKey = arg("talkKey");
            TalkPadButton = arg("talkPadButton");
            Language = arg("language");
        }
    }
}
