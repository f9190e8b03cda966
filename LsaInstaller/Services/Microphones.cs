using System.IO;

namespace LsaInstaller.Services
{
    internal static class Microphones
    {
        /// <summary>The voice server's folder inside the game: node.exe, server.bundle.cjs and ffmpeg.exe.</summary>
        public static string ServerDir(string gtaPath) => Path.Combine(gtaPath, "plugins", "LosSantosAlive", "VoiceServer");
    }
}
