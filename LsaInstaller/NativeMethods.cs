using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LsaInstaller
{
    internal static class NativeMethods
    {
        const int SwRestore = 9;
        const uint ProcessQueryLimitedInformation = 0x1000;

        /// <summary>Brings the window of an instance that is already running to the front.</summary>
        public static void FocusExistingWindow(string title)
        {
            IntPtr window = FindWindow(null, title);
            if (window == IntPtr.Zero) return;
            ShowWindow(window, SwRestore);
            SetForegroundWindow(window);
        }

        /// <summary>The full path of a process's executable, or null when it can't be read.</summary>
        public static string GetProcessPath(int pid)
        {
            try
            {
                IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
                if (process == IntPtr.Zero) return null;
                try
                {
                    var path = new StringBuilder(1024);
                    int size = path.Capacity;
                    return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString(0, size) : null;
                }
                finally { CloseHandle(process); }
            }
            catch { return null; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XInputGamepad
        {
            public ushort Buttons;
            public byte LeftTrigger;
            public byte RightTrigger;
            public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XInputState
        {
            public uint PacketNumber;
            public XInputGamepad Gamepad;
        }

        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        public static extern int XInputGetState14(int userIndex, out XInputState state);

        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
        public static extern int XInputGetState910(int userIndex, out XInputState state);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);
    }
}
