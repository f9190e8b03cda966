using System;
using System.IO;

namespace LsaInstaller.Services
{
    /// <summary>The installer's own single, clean throw for "this can't be done" situations.</summary>
    sealed class InstallerException : Exception
    {
        public InstallerException(string message) : base(message) { }
    }

    /// <summary>Turns .NET exception types (which read as a developer's stack report when they land in
    /// an alert box) into a sentence that tells a modder what actually went wrong and what to do. One
    /// place, everywhere the installer shows an error.</summary>
    static class UserFacingError
    {
        /// <summary>
        /// Case order matters. InstallerException text is already written for users and is returned
        /// as is. Unmatched types fall back to the raw Message.
        /// </summary>
        public static string From(Exception ex)
        {
            switch (ex)
            {
                case InstallerException _:
                    return ex.Message;
                case UnauthorizedAccessException _:
                    return "Windows blocked access to a file. Close GTA V and any mod tools, then try again. " +
                           "If the game is under Program Files, restart the installer with admin rights.";
                case IOException io when IsSharingViolation(io):
                    return "A file is in use. Close GTA V, RAGE Plugin Hook and any open LSA windows, then try again.";
                case IOException io when io.HResult == unchecked((int)0x80070070):
                    return "Not enough free disk space on the drive GTA V is installed on.";
            }
            return ex.Message;
        }

        static bool IsSharingViolation(IOException ex)
        {
            // The low 16 bits of a Win32-based HRESULT hold the Win32 error code. For example,
            // 0x80070020 gives 32.
            int code = ex.HResult & 0xFFFF;
            return code == 32 || code == 33; // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION
        }
    }
}
