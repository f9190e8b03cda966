/*
 * Covers LsaConfig's line-by-line settings edits and quick setup, the spelling of controller
 * bindings in PadButtons, and the path checks in Fs and Elevation. It also checks how
 * InstallRequest and UserFacingError reshape user input and exceptions. Each test that needs a
 * folder gets a new one from TestGame.New.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LsaInstaller.Services;
using Xunit;

namespace LsaInstaller.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SettingsEditsKeepEveryOtherLine()
        {
            // Keys match without regard to case or surrounding spaces. Set replaces only the
            // value, trimmed, and keeps the key's spelling and the spacing around '='.
            string text = "; LSA\r\n  talkkey = Mouse5  \r\nLanguage=English\r\n";
            Assert.Equal("Mouse5", LsaConfig.Get(text, "TalkKey"));
            Assert.Null(LsaConfig.Get(text, "ApiKey"));
            Assert.Equal("; LSA\r\n  talkkey = F\r\nLanguage=English\r\n", LsaConfig.Set(text, "TalkKey", " F "));
            // A new key goes after the last line that isn't blank, so trailing blank lines are
            // dropped. Remove deletes the whole line.
            Assert.Equal("; LSA\r\n  talkkey = Mouse5  \r\nLanguage=English\r\nApiKey=k\r\n", LsaConfig.Set(text + "\r\n\r\n", "ApiKey", "k"));
            Assert.Equal("; LSA\r\nLanguage=English\r\n", LsaConfig.Remove(text, "TalkKey"));
        }

        [Fact]
        public void QuickSetupChecksEverythingBeforeWriting()
        {
            string game = TestGame.New();
            // "E" is refused as a language and "A+A" as a binding, and neither call writes the
            // config file.
            Assert.Equal("Choose a language.", Assert.Throws<InstallerException>(() => LsaConfig.SaveQuickSetup(game, "F", "E", null)).Message);
            Assert.Equal("That controller button can't be used.", Assert.Throws<InstallerException>(() => LsaConfig.SaveQuickSetup(game, "F", "English", "A+A")).Message);
            Assert.False(File.Exists(LsaConfig.ConfigPath(game)));

            Temp.Write(Path.Combine(game, LsaConfig.NpciIniRelative), "[Keys]\nKeybind=XButton2\n");
            // The ini's Keybind value XButton2 reads back as Mouse5.
            Assert.Equal("Mouse5", LsaConfig.ReadNpciTalkKey(game));
            // The pad binding is saved as RB+LT, and the file uses bare newline line endings.
            LsaConfig.SaveQuickSetup(game, "Mouse5", "Brazilian Portuguese", " rb + lt ");
            Assert.Equal("TalkKey=Mouse5\nTalkPadButton=RB+LT\nLanguage=Brazilian Portuguese\n", File.ReadAllText(LsaConfig.ConfigPath(game)));
        }

        [Fact]
        public void PolicingRedefinedMarkersAreTurnedOffOnlyWhereItIsInstalled()
        {
            string game = TestGame.New();
            // Without the settings ini the call returns false. With it, the existing key is set to
            // False and the traffic-stop key is appended.
            Assert.False(LsaConfig.ConfigurePolicingRedefined(game));
            string ini = Temp.Write(Path.Combine(game, @"plugins\lspdfr\PolicingRedefined\Settings\InteractionSettings.ini"), "EnableStoppedPedMarkers=True\n");
            Assert.True(LsaConfig.ConfigurePolicingRedefined(game));
            Assert.Equal("EnableStoppedPedMarkers=False\nEnableTrafficStopPedMarkers=False\n", File.ReadAllText(ini));
        }

        [Fact]
        public void ControllerBindingsHaveOneSpelling()
        {
            // Bindings are trimmed and upper-cased. Three buttons or a trailing '+' give null, and
            // NameOf returns null for a value with two bits set.
            Assert.Equal("LB+A", PadButtons.Normalize(" lb + a "));
            Assert.Equal("None", PadButtons.Normalize("NONE"));
            Assert.Null(PadButtons.Normalize("A+B+X"));
            Assert.Null(PadButtons.Normalize("A+"));
            Assert.Equal("LT", PadButtons.NameOf(PadButtons.LeftTriggerBit));
            Assert.Null(PadButtons.NameOf(4096 | 8192));
        }

        [Fact]
        public void WritesStayInsideTheGameFolder()
        {
            string game = TestGame.New();
            // Relative paths resolve under the game folder. Climbing out with .. throws, even into
            // a sibling whose name only begins with the game folder's name.
            Assert.Equal(Path.Combine(game, "plugins", "a.dll"), Fs.Inside(game, "plugins/a.dll"));
            Assert.Equal(game, Fs.Inside(game, "."));
            Assert.Throws<InstallerException>(() => Fs.Inside(game, "../x.dll"));
            Assert.Throws<InstallerException>(() => Fs.Inside(game, "../" + Path.GetFileName(game) + "2/x.dll"));
            // CanWrite is false for a folder that doesn't exist.
            Assert.True(Elevation.CanWrite(game));
            Assert.False(Elevation.CanWrite(Path.Combine(game, "missing")));
        }

        [Fact]
        public void RequestsAndErrorsReadAsTheUserExpects()
        {
            // Values are trimmed. The mode "LSPDFR" in capitals becomes story, and a null talk key
            // becomes "".
            var request = new InstallRequest(new Dictionary<string, object> { ["gtaPath"] = " D:\\GTA ", ["mode"] = "LSPDFR", ["provider"] = "gemini", ["talkKey"] = null });
            Assert.Equal("D:\\GTA", request.GtaPath);
            Assert.Equal("story", request.Mode);
            Assert.Equal("gemini", request.Provider);
            Assert.Equal("", request.TalkKey);

            // An unknown link name throws. UserFacingError rewrites access and IO errors by their
            // HResult, and passes any other message through unchanged.
            Assert.Equal("That link isn't available.", Assert.Throws<InstallerException>(() => Links.Open("Discord")).Message);
            Assert.StartsWith("Windows blocked access", UserFacingError.From(new UnauthorizedAccessException("x")));
            Assert.StartsWith("A file is in use.", UserFacingError.From(new IOException("x", unchecked((int)0x80070020))));
            Assert.Equal("Not enough free disk space on the drive GTA V is installed on.", UserFacingError.From(new IOException("x", unchecked((int)0x80070070))));
            Assert.Equal("raw", UserFacingError.From(new FormatException("raw")));
        }
    }
}
