/*
 * Runs LsaInstaller.exe and LsaLink.exe as child processes and talks to them through Window, one
 * JSON command a line, with local servers for the gateway and the Pro licence check. The installer
 * tests cover game validation and key checks at the gateway named in the game's settings. They
 * also cover refused saves, unknown commands, and an install that stops without touching the game
 * folder. The link tests cover saving a key into the game's settings and the exit code: 0 after a
 * save and 1 without one.
 */
using System.IO;
using System.Linq;
using LsaInstaller.Services;
using Xunit;

namespace LsaInstaller.Tests
{
    // The two builds started as their users start them, driven through MainForm's bridge.
    public class WindowTests
    {
        [Fact]
        public void InstallerAnswersCommandsThroughItsServices()
        {
            string game = TestGame.New();
            using (var gateway = new Server("GenesisGateway.exe", LoopbackSignIn.FreePort(), "gsk_test_0123456789abcdef=7.25"))
            using (var window = new Window("LsaInstaller.exe"))
            {
                // init reports link as false for the installer build and true for LsaLink.exe.
                Assert.Equal(false, Window.Result(window.Ask("init"))["link"]);
                var install = Window.Result(window.Ask("validateGta", new { path = game }));
                Assert.Equal(true, install["valid"]);
                Assert.Equal("Legacy", install["edition"]);

                // The key is checked at the gateway named in that game's settings.
                Temp.Write(LsaConfig.ConfigPath(game), "GenesisGatewayUrl=" + gateway.Url + "\r\n");
                var key = Window.Result(window.Ask("validateGenesis", new { key = "gsk_test_0123456789abcdef", gtaPath = game }));
                Assert.Equal("ok", key["status"]);

                // An empty talk key is refused with ok false and an error message instead of a
                // result.
                var refused = window.Ask("saveQuickSetup", new { gtaPath = game, talkKey = "", language = "English" });
                Assert.Equal(false, refused["ok"]);
                Assert.Equal("Choose a talk key.", refused["error"]);
                Assert.Equal("Unknown command: nope", window.Ask("nope")["error"]);
                // Close sends the id 0 message, and the installer exits with 0.
                Assert.Equal(0, window.Close());
            }
        }

        [Fact]
        public void InstallStopsAtTheLicenceCheckAndWritesNothing()
        {
            string game = TestGame.New();
            // A sorted listing of every file and folder; comparing it after the window closes
            // shows the refused install wrote nothing.
            var before = Directory.GetFileSystemEntries(game, "*", SearchOption.AllDirectories).OrderBy(p => p).ToArray();
            using (var pro = Server.Pro())
            using (var window = new Window("LsaInstaller.exe", "", "LSA_PRO_SERVER", pro.Url))
            {
                var answer = window.Ask("install", new { gtaPath = game, mode = "lspdfr", provider = "gemini", geminiKey = "k", language = "English" });
                Assert.Equal(false, answer["ok"]);
                Assert.Equal("Sign in with Patreon to activate LSA Pro.", answer["error"]);
                // With the folder missing, install fails with the same reason Validate gives.
                Assert.Equal("That folder doesn't exist.", window.Ask("install", new { gtaPath = game + "-missing" })["error"]);
                window.Close();
            }
            Assert.Equal(before, Directory.GetFileSystemEntries(game, "*", SearchOption.AllDirectories).OrderBy(p => p).ToArray());
        }

        [Fact]
        public void LinkWindowSavesTheKeyIntoTheGameAndExitsZero()
        {
            string game = TestGame.New();
            // The number after the equals sign comes back as availableUsd below, 12.50 here.
            using (var gateway = new Server("GenesisGateway.exe", LoopbackSignIn.FreePort(), "gsk_test_0123456789abcdef=12.50"))
            using (var window = new Window("LsaLink.exe", "--provider genesis --gta \"" + game + "\""))
            {
                // The settings file is written after the window starts and is still used by the
                // key check below.
                Temp.Write(LsaConfig.ConfigPath(game), "Language=English\r\nGenesisGatewayUrl=" + gateway.Url + "\r\n");
                Assert.Equal(true, Window.Result(window.Ask("init"))["link"]);
                // The page sends no game; the key is checked at the gateway of the game given by --gta.
                var key = Window.Result(window.Ask("validateGenesis", new { key = "gsk_test_0123456789abcdef", gtaPath = "" }));
                Assert.Equal("ok", key["status"]);
                Assert.Equal(12.5m, System.Convert.ToDecimal(key["availableUsd"]));
                var info = Window.Result(window.Ask("linkInfo"));
                Assert.Equal("genesis", info["provider"]);
                // The settings hold no Genesis key yet.
                Assert.Equal(false, info["hasGenesisKey"]);
                // The key is sent with spaces around it, and the saved value checked below has
                // them trimmed.
                Assert.True((bool)window.Ask("linkSave", new { provider = "genesis", key = " gsk_live_0123456789abcdef " })["ok"]);
                Assert.Equal(0, window.Close());
            }
            string config = File.ReadAllText(LsaConfig.ConfigPath(game));
            Assert.Equal("genesis", LsaConfig.Get(config, "InferenceProvider"));
            Assert.Equal("gsk_live_0123456789abcdef", LsaConfig.Get(config, "GenesisApiKey"));
            // The Language line written earlier is kept when the key is saved.
            Assert.Equal("English", LsaConfig.Get(config, "Language"));
        }

        [Fact]
        public void LinkWindowClosedWithoutASavedKeyExitsOne()
        {
            string game = TestGame.New();
            using (var window = new Window("LsaLink.exe", "--provider gemini --gta \"" + game + "\""))
            {
                // No settings file yet: the window can't save, and says where to open it from.
                Assert.Equal("Couldn't find LSA's settings. Open this from the LSA menu in game (F7).", window.Ask("linkInfo")["error"]);
                Temp.Write(LsaConfig.ConfigPath(game), "");
                // A key this short is refused with the same message as no key at all.
                Assert.Equal("Add your Gemini API key first.", window.Ask("linkSave", new { provider = "gemini", key = "too-short" })["error"]);
                // Nothing was saved, so the link window exits with 1.
                Assert.Equal(1, window.Close());
            }
        }
    }
}
