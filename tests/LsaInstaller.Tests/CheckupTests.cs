/*
 * Builds a game folder on disk, runs Checkup against it and reads back the JSON list of checks.
 * CompleteGame writes every file the story checks look at, so a test can remove one piece and see
 * which check fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LsaInstaller.Services;
using Xunit;

namespace LsaInstaller.Tests
{
    public class CheckupTests
    {
        static Dictionary<string, object> Run(string game, string mode) =>
            Json.Of(Checkup.Run(game, mode));

        /// <summary>
        /// The voice server files are written empty, so only their presence matters to these
        /// checks.
        /// </summary>
        static string CompleteGame()
        {
            string game = TestGame.New("RAGEPluginHook.exe", @"plugins\LosSantosAlive.dll");
            foreach (string file in new[] { "node.exe", "server.bundle.cjs", "ffmpeg.exe" })
                Temp.Write(Path.Combine(Microphones.ServerDir(game), file), "");
            Temp.Write(LsaConfig.ConfigPath(game), "InferenceProvider=gemini\r\nApiKey=AIzaSy-example-key-0000\r\n");
            // The LoadPlugin line is indented and comes after a comment line, yet it still counts.
            Temp.Write(Path.Combine(game, "startup.rphs"), "// plugins\r\n  LoadPlugin \"LosSantosAlive.dll\"\r\n");
            return game;
        }

        [Fact]
        public void ACompleteStoryInstallPassesEveryCheck()
        {
            var result = Run(CompleteGame(), "story");
            Assert.Equal(true, result["ok"]);
            // Story mode runs six checks.
            Assert.Equal(6, ((object[])result["checks"]).Length);
        }

        [Fact]
        public void EachMissingPieceFailsItsOwnCheck()
        {
            string game = CompleteGame();
            // Deleting ffmpeg.exe fails the voice server check. Switching to genesis while keeping
            // only ApiKey fails the AI check, so exactly those two fail, in this order.
            File.Delete(Path.Combine(Microphones.ServerDir(game), "ffmpeg.exe"));
            // Gemini is judged by ApiKey alone, Genesis by GenesisApiKey.
            File.WriteAllText(LsaConfig.ConfigPath(game), "InferenceProvider=genesis\r\nApiKey=AIzaSy-example-key-0000\r\n");

            var failed = ((object[])Run(game, "story")["checks"]).Cast<Dictionary<string, object>>()
                .Where(c => !(bool)c["ok"]).Select(c => (string)c["label"]).ToArray();
            Assert.Equal(new[] { "Voice server", "Voice AI connected" }, failed);
        }

        [Fact]
        public void StartupScriptRuleNeedsTheLineAtItsStart()
        {
            // reloadallplugins also counts as loading the plugin. A commented-out line or another
            // plugin's line does not.
            Assert.True(Checkup.LoadsAutomatically("reloadallplugins"));
            Assert.True(Checkup.LoadsAutomatically("Wait 1000\nLoadPlugin LosSantosAlive.dll"));
            Assert.False(Checkup.LoadsAutomatically("// LoadPlugin LosSantosAlive.dll"));
            Assert.False(Checkup.LoadsAutomatically("LoadPlugin Other.dll"));
        }
    }
}
