using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace LsaInstaller.Services
{
    static class Elevation
    {
        public static bool IsElevated
        {
            get
            {
                using (var identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// GTA V under Program Files isn't writable by a normal user, but WindowsApps and OneDrive paths
        /// generally are. Probing with a real (tiny) write is the only reliable way to find out, rather
        /// than guessing from the path.
        /// </summary>
        public static bool CanWrite(string folder)
        {
            try
            {
                // The random suffix avoids clashing with an existing file or another probe running
                // at the same time.
                string probe = Path.Combine(folder, ".lsa-write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch
            {
                // Any failure, including a folder that doesn't exist, reads as not writable.
                return false;
            }
        }

        /// <summary>
        /// Relaunches the installer elevated (UAC prompt) with a resume token so the user doesn't have
        /// to redo everything they'd already configured. Returns false only if the user cancels the
        /// prompt — the current (non-elevated) window stays open in that case.
        /// </summary>
        public static bool RelaunchElevated(Form form, string resumeState)
        {
            string args = "--elevated";
            if (!string.IsNullOrEmpty(resumeState))
                args += " --resume " + Convert.ToBase64String(Encoding.UTF8.GetBytes(resumeState));

            try
            {
                var psi = new ProcessStartInfo(Application.ExecutablePath, args)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                // The "runas" verb needs UseShellExecute. A Win32Exception from this call is
                // treated as a refused prompt.
                Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false; // user cancelled the UAC prompt
            }

            // The form closes only after the new process has started. Because this process may
            // still hold the single-instance mutex, Main lets "--elevated" past it.
            form.Close();
            return true;
        }
    }
}
