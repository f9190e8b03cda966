/*
 * Tests GtaDetection against fake installs in temporary folders. One test builds two Steam
 * libraries and points the current user's Steam registry key at the first. It expects DetectAll to
 * list a Legacy and an Enhanced install in library order. The other test walks Validate through
 * its refusal reasons and the edition hint.
 */
using System.IO;
using System.Linq;
using LsaInstaller.Services;
using Microsoft.Win32;
using Xunit;

namespace LsaInstaller.Tests
{
    public class DetectionTests
    {
        [Fact]
        public void FindsGamesInEverySteamLibrary()
        {
            // The main Steam folder and a second library; the second is reachable only through the
            // libraryfolders.vdf written below, which lists both paths.
            string steam = Temp.Folder(), library = Temp.Folder();
            string legacy = Path.Combine(steam, "steamapps", "common", "Grand Theft Auto V");
            // The Legacy install carries GTA5.exe and x64a.rpf, while the Enhanced one below has
            // GTA5_Enhanced.exe and an update folder instead.
            Temp.Write(Path.Combine(legacy, "GTA5.exe"), "");
            Temp.Write(Path.Combine(legacy, "x64a.rpf"), "");
            string enhanced = Path.Combine(library, "steamapps", "common", "GTAV Enhanced");
            Temp.Write(Path.Combine(enhanced, "GTA5_Enhanced.exe"), "");
            Directory.CreateDirectory(Path.Combine(enhanced, "update"));
            // Each appmanifest sits in its library's steamapps folder and names the game folder
            // under steamapps/common through installdir, with a different app id per edition.
            Temp.Write(Path.Combine(steam, "steamapps", "appmanifest_271590.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"271590\"\n\t\"name\"\t\t\"Grand Theft Auto V Legacy\"\n\t\"installdir\"\t\t\"Grand Theft Auto V\"\n}\n");
            Temp.Write(Path.Combine(library, "steamapps", "appmanifest_3240220.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"3240220\"\n\t\"installdir\"\t\t\"GTAV Enhanced\"\n}\n");
            Temp.Write(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
            // This writes the real HKCU key, so the Steam path changes for anything else run as
            // this user.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
                key.SetValue("SteamPath", steam);

            // Json.Of round-trips the result through JavaScriptSerializer, so nested objects come
            // back as dictionaries and arrays as object[], which the casts below rely on.
            var found = Json.Of(GtaDetection.DetectAll());
            var valid = ((object[])found["valid"]).Cast<System.Collections.Generic.Dictionary<string, object>>().ToList();

            Assert.Equal(new[] { legacy, enhanced }, valid.Select(v => (string)v["path"]));
            Assert.Equal(new[] { "Legacy", "Enhanced" }, valid.Select(v => (string)v["edition"]));
            Assert.All(valid, v => Assert.Equal("Steam", v["platform"]));
            // Both installs are valid, and best is expected to be the first one listed, the Legacy
            // install.
            Assert.Equal(legacy, ((System.Collections.Generic.Dictionary<string, object>)found["best"])["path"]);
        }

        [Fact]
        public void ValidateExplainsWhatAFolderLacks()
        {
            string empty = Temp.Folder();
            // Each step adds one thing, so the reason moves from a missing folder, to no GTA5.exe,
            // to an executable without the rest of an install.
            Assert.Equal("That folder doesn't exist.", GtaDetection.Validate(empty + "-missing", "Manual").reason);
            Assert.Equal("This folder doesn't contain GTA5.exe. Pick the folder GTA V is installed in.", GtaDetection.Validate(empty, "Manual").reason);
            // GTAV.exe is a different name from GTA5.exe, yet it changes the reason, so Validate
            // recognises more than one executable name.
            File.WriteAllText(Path.Combine(empty, "GTAV.exe"), "");
            Assert.Equal("This folder has a GTA executable but doesn't look like a complete GTA V install.", GtaDetection.Validate(empty, "Manual").reason);

            // With both executables, the launcher's hint decides.
            string both = TestGame.New("GTA5_Enhanced.exe");
            Assert.Equal("Legacy", GtaDetection.Validate(both, "Steam").edition);
            Assert.Equal("Enhanced", GtaDetection.Validate(both, "Steam", "Enhanced").edition);
            // A path wrapped in double quotes still validates.
            Assert.True(GtaDetection.Validate("\"" + both + "\"", "Manual").valid);
        }
    }
}
