/*
 * Checks DependencyInstaller.InstallPaths, which takes zips, folders and loose files and copies
 * what it recognizes into the game folder. It returns one JSON result for each source, in input
 * order. Zip builds an archive whose entries each hold their own path as text. The last test
 * checks Requirements, which decides which mods each mode needs and whether they are installed,
 * and how Checkup reports that.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LsaInstaller.Services;
using Xunit;

namespace LsaInstaller.Tests
{
    public class DependencyTests
    {
        static string Zip(string folder, params string[] entries)
        {
            // Every archive is named download.zip, which the error text in a later test repeats.
            string zip = Path.Combine(folder, "download.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string entry in entries)
                    using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write(entry);
            return zip;
        }

        [Fact]
        public void InstallsAZipAFolderAndALooseFileIntoTheGame()
        {
            string game = TestGame.New(), downloads = Temp.Folder();
            // The shared top folder "RPH 1.98" is stripped, so its contents land at the game root.
            // The readme is copied too, which gives 3 files.
            string zip = Zip(downloads, "RPH 1.98/RAGEPluginHook.exe", "RPH 1.98/plugins/RAGENativeUI.dll", "RPH 1.98/readme.txt");
            string folder = Path.Combine(downloads, "PR");
            // In the folder source the mod's root is Mod. Docs.txt sits outside it and stays out,
            // so only the two files under Mod are copied.
            Temp.Write(Path.Combine(folder, "Mod", "plugins", "lspdfr", "PolicingRedefined.dll"), "pr");
            Temp.Write(Path.Combine(folder, "Mod", "plugins", "lspdfr", "PolicingRedefined.ini"), "settings");
            Temp.Write(Path.Combine(folder, "Docs.txt"), "outside the mod's root");
            // A loose dll is recognized by its file name and placed under plugins.
            string loose = Temp.Write(Path.Combine(downloads, "DamageTrackingFramework.dll"), "dtf");

            var results = ((object[])Json.Of(DependencyInstaller.InstallPaths(game, new List<string> { zip, folder, loose }))["results"])
                .Cast<Dictionary<string, object>>().ToList();

            Assert.All(results, r => Assert.Equal(true, r["ok"]));
            // Each result lists the dependencies its source supplied.
            Assert.Equal(new object[] { "ragePluginHook" }, results[0]["dependencies"]);
            Assert.Equal(3, results[0]["filesCopied"]);
            Assert.Equal(2, results[1]["filesCopied"]);
            Assert.True(File.Exists(Path.Combine(game, "RAGEPluginHook.exe")));
            Assert.True(File.Exists(Path.Combine(game, "plugins", "RAGENativeUI.dll")));
            Assert.Equal("settings", File.ReadAllText(Path.Combine(game, "plugins", "lspdfr", "PolicingRedefined.ini")));
            Assert.False(File.Exists(Path.Combine(game, "Docs.txt")));
            Assert.Equal("dtf", File.ReadAllText(Path.Combine(game, "plugins", "DamageTrackingFramework.dll")));
        }

        [Fact]
        public void StoryModeLeavesLspdfrFilesOutAndUnsafeEntriesAreSkipped()
        {
            string game = TestGame.New(), downloads = Temp.Folder();
            // The last entry uses .. to climb out of the archive's top folder.
            string zip = Zip(downloads, "LSPDFR/plugins/LSPD First Response.dll", "LSPDFR/RAGEPluginHook.exe",
                "LSPDFR/lspdfr/data/config.xml", "LSPDFR/../evil.txt");

            // With withLspdfr false, the lspdfr dll and the data folder are skipped while
            // RAGEPluginHook.exe is still installed. The .. entry is not written beside the game
            // folder.
            var result = Json.Of(DependencyInstaller.InstallPaths(game, new List<string> { zip }, withLspdfr: false));
            var single = (Dictionary<string, object>)((object[])result["results"])[0];

            Assert.Equal(new object[] { "ragePluginHook" }, single["dependencies"]);
            Assert.True(File.Exists(Path.Combine(game, "RAGEPluginHook.exe")));
            Assert.False(File.Exists(Path.Combine(game, "plugins", "LSPD First Response.dll")));
            Assert.False(Directory.Exists(Path.Combine(game, "lspdfr")));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(game), "evil.txt")));
        }

        [Fact]
        public void EachSourceFailsOnItsOwnWithAReadableError()
        {
            string game = TestGame.New(), downloads = Temp.Folder();
            string unrelated = Zip(downloads, "SomeOtherMod/plugins/Other.dll");
            string stray = Temp.Write(Path.Combine(downloads, "notes.dll"), "");

            // A zip with nothing recognized, an unknown loose file and a missing path each fail on
            // their own, and each error names the file.
            var results = ((object[])Json.Of(DependencyInstaller.InstallPaths(game,
                new List<string> { unrelated, stray, Path.Combine(downloads, "gone.zip") }))["results"]).Cast<Dictionary<string, object>>().ToList();

            Assert.Equal("download.zip doesn't contain any of the mods LSA needs.", results[0]["error"]);
            Assert.Equal("notes.dll isn't one of the files LSA needs.", results[1]["error"]);
            Assert.Equal("gone.zip no longer exists.", results[2]["error"]);
        }

        [Fact]
        public void RequirementsFollowTheModeAndTheFilesInTheGame()
        {
            // The game has RAGEPluginHook.exe and NPCI.dll but none of the lspdfr files.
            string game = TestGame.New("RAGEPluginHook.exe", @"plugins\lspdfr\NPCI.dll");
            var lspdfr = Requirements.Dependencies.Single(d => d.Id == "lspdfr");

            Assert.False(Requirements.IsRequired(lspdfr, "story"));
            Assert.True(Requirements.IsRequired(lspdfr, "lspdfr"));
            // The lspdfr dependency is needed only in lspdfr mode, and here it is missing.
            Assert.Equal(Requirements.State.Missing, Requirements.Check(game, lspdfr, out _));
            // A file whose version can't be read counts as installed.
            Assert.Equal(Requirements.State.Installed, Requirements.Check(game, Requirements.Dependencies[0], out var version));
            // The file was written empty, so no version can be read and version stays null.
            Assert.Null(version);

            // In lspdfr mode, the missing mods fail the up-to-date check and are listed after
            // "Missing or outdated: ". The NPCI.dll that is present fails the conflict check.
            var checkup = Json.Of(Checkup.Run(game, "lspdfr"));
            var checks = ((object[])checkup["checks"]).Cast<Dictionary<string, object>>().ToDictionary(c => (string)c["label"]);
            Assert.Equal(false, checkup["ok"]);
            Assert.StartsWith("Missing or outdated: LSPD First Response, ", (string)checks["Required mods up to date"]["detail"]);
            Assert.Equal("NPCI still enabled", checks["No conflicting mods"]["detail"]);
        }
    }
}
