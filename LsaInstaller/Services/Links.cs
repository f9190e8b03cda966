using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LsaInstaller.Services
{
    /// <summary>
    /// Opens only known-good URLs, by id — the UI never passes a raw URL through to the OS. Covers both
    /// the main installer's install flow and the provider-link window's key pages.
    /// </summary>
    static class Links
    {
        /// <summary>
        /// Ids are compared ordinally, so they are case-sensitive and "Discord" is rejected.
        /// </summary>
        static readonly Dictionary<string, string> Allowed = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["lsaPro"] = "https://www.patreon.com/cw/ExampleCreator",
            ["discord"] = "https://discord.gg/exampleinvite",
            ["genesisApp"] = Genesis.AppUrl,
            ["genesisSite"] = "https://genesisgateway.stream",
            ["geminiKeys"] = "https://aistudio.google.com/api-keys",
            ["ragePluginHook"] = "https://ragepluginhook.net/Downloads.aspx",
            ["lspdfr"] = "https://www.lcpdfr.com/downloads/gta5mods/g17media/7792-lspd-first-response/",
            ["damageTrackingFramework"] = "https://www.lcpdfr.com/downloads/gta5mods/scripts/42767-damage-tracker-framework/",
            ["policingRedefined"] = "https://www.lcpdfr.com/downloads/gta5mods/scripts/52191-policing-redefined/",
            ["lspdfrEnhanced"] = "https://lspdfr-enhanced.com/",
            ["micPrivacy"] = "ms-settings:privacy-microphone"
        };

        public static void Open(string name)
        {
            // A null name is treated as an unknown id. The InstallerException text is shown to the
            // user unchanged.
            if (!Allowed.TryGetValue(name ?? "", out string url))
                throw new InstallerException("That link isn't available.");
            OpenUrl(url);
        }

        public static void OpenUrl(string url)
        {
            // Shell execute hands the string to its registered handler, which is how the
            // ms-settings: entry opens Windows Settings.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
