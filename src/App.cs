using System;
using System.Windows.Forms;

namespace YHMidiHumanizer
{
    internal static class App
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment for COM-based features
        /// such as common dialogs.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // DPI awareness has to be declared before any window exists, so it comes first.
                if (Native.IsWindows) { Native.SetProcessDPIAware(); }
            }
            catch { } // not available prior to Windows Vista — nothing we can do
            Application.EnableVisualStyles();
            // This must run before any control is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            // An unhandled exception on the UI thread shows its message instead of ending the
            // process.
            Application.ThreadException += (_s, e) =>
            {
                MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message,
                    "ALVOFEN Midi Humanizer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Theme and assets are set up before the main form is built.
            Theme.Init();
            Assets.Load();
            // Blocks until the main form closes; the command-line arguments go to the form
            // unchanged.
            Application.Run(new MainForm(args));
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────────────────────
    //  Glyph — vector title-bar buttons (drawn, no font dependency).
    // ─────────────────────────────────────────────────────────────────────────────────────────────
    internal enum Glyph { None, Left, Right, Min, Max, Restore, Close, Bars }
}
