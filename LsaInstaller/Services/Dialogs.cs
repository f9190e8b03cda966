using System.Windows.Forms;

namespace LsaInstaller.Services
{
    static class Dialogs
    {
        /// <summary>Picks a folder and validates it as a GTA V install. A pick that isn't a valid GTA V
        /// folder is reported as a readable error rather than silently accepted.</summary>
        public static object BrowseForGta(IWin32Window owner)
        {
            using (var dialog = new FolderBrowserDialog
            {
                Description = "Select your Grand Theft Auto V folder (the one with GTA5.exe)",
                ShowNewFolderButton = false
            })
            {
                // On cancel the result is { cancelled = true } with no install property.
                if (dialog.ShowDialog(owner) != DialogResult.OK) return new { cancelled = true };
                // Validation is left to GtaDetection.Validate, and its result is returned together
                // with cancelled = false.
                GtaInstall install = GtaDetection.Validate(dialog.SelectedPath, "Manual", null);
                return new { cancelled = false, install };
            }
        }

        /// <summary>Lets someone point the installer straight at the mod zips/folders they already have
        /// downloaded, which is the common way this works when nothing can be fetched automatically.</summary>
        public static string[] ChooseDependencyFiles(IWin32Window owner)
        {
            using (var dialog = new OpenFileDialog
            {
                Title = "Choose the files you downloaded",
                Multiselect = true,
                Filter = "Mod downloads (*.zip;*.dll;*.exe)|*.zip;*.dll;*.exe|All files (*.*)|*.*",
                InitialDirectory = Paths.Downloads
            })
            {
                // Cancelling returns an empty array, never null, so callers can iterate the result
                // directly.
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileNames : new string[0];
            }
        }
    }
}
