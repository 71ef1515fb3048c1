using System;
using System.Runtime.InteropServices;

namespace YHMidiHumanizer
{
    // Platform calls; App.Main calls SetProcessDPIAware only where IsWindows holds.
    internal static class Native
    {
        public static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();
    }
}
