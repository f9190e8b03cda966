/*
 * Drives DownloadsWatcher against a temporary Downloads folder by redirecting the Windows
 * known-folder registry value there. Files are dropped in before and during watching. Each
 * announcement the watcher hands to its callback is read back through a BlockingCollection with a
 * timeout.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using LsaInstaller.Services;
using Microsoft.Win32;
using Xunit;

namespace LsaInstaller.Tests
{
    public class DownloadsTests
    {
        [Fact]
        public void AnnouncesADownloadThatSatisfiesAMissingRequirement()
        {
            string downloads = Temp.Folder();
            // Paths.Downloads reads this GUID value under User Shell Folders, as the next
            // assertion checks.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                key.SetValue("{374DE290-123F-4565-9164-39C4925E467B}", downloads);
            Assert.Equal(downloads, Paths.Downloads);

            using (var zip = ZipFile.Open(Path.Combine(downloads, "RAGEPluginHook.zip"), ZipArchiveMode.Create))
                zip.CreateEntry("RAGEPluginHook.exe");
            // Damage Tracker Framework is already in the game, so its copy here is not announced.
            string game = TestGame.New(@"plugins\DamageTrackingFramework.dll");
            Temp.Write(Path.Combine(downloads, "DamageTrackingFramework.dll"), "");

            // found.Add is the watcher's callback, and TryTake with a timeout turns each
            // announcement into a wait the test can fail on.
            var found = new BlockingCollection<object>();
            using (var watcher = new DownloadsWatcher(found.Add))
            {
                watcher.Start(game);
                // The zip present at Start is announced with fresh false. The DLL is skipped
                // because the game already has it, so this is the only item.
                Assert.True(found.TryTake(out object first, TimeSpan.FromSeconds(10)));
                var announced = Json.Of(first);
                Assert.Equal(new object[] { "ragePluginHook" }, announced["ids"]);
                Assert.Equal(false, announced["fresh"]);

                // A file that arrives while watching is announced once it has settled.
                using (var zip = ZipFile.Open(Path.Combine(downloads, "PolicingRedefined.zip"), ZipArchiveMode.Create))
                    zip.CreateEntry("PR/plugins/lspdfr/PolicingRedefined.dll");
                // The longer timeout leaves room for the watcher to wait until the new zip has
                // settled.
                Assert.True(found.TryTake(out object second, TimeSpan.FromSeconds(15)));
                Assert.Equal(new object[] { "policingRedefined" }, Json.Of(second)["ids"]);
                Assert.Equal(true, Json.Of(second)["fresh"]);
                // Nothing else arrives within two seconds, so the zip was announced only once.
                Assert.False(found.TryTake(out _, TimeSpan.FromSeconds(2)));

                // A file passed over while its requirement was installed is announced once it is missing.
                File.Delete(Path.Combine(game, @"plugins\DamageTrackingFramework.dll"));
                // Rewriting the file gives the watcher a new change to react to, and since the
                // requirement is now gone from the game, it is announced.
                Temp.Write(Path.Combine(downloads, "DamageTrackingFramework.dll"), "finished");
                Assert.True(found.TryTake(out object third, TimeSpan.FromSeconds(15)));
                Assert.Equal(new object[] { "damageTrackingFramework" }, Json.Of(third)["ids"]);
            }
        }
    }
}
