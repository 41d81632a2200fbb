/*
 * Runs the game window once, and any exception it throws is logged in --qa mode or shown in a
 * message box otherwise.
 */
using System;
using System.Windows.Forms;

namespace Alderwick
{
    internal static class Launcher
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool qa = Array.IndexOf(args, "--qa") >= 0;
            // In --qa mode the exit code starts at 1, so a run reports failure unless something
            // resets it.
            if (qa) Environment.ExitCode = 1;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                using (var window = new GameWindow(qa))
                {
                    Application.Run(window);
                }
            }
            catch (Exception ex)
            {
                // This is set in both modes, so any caught exception gives a nonzero exit code.
                Environment.ExitCode = 1;
                if (qa) GameWindow.Log(ex.ToString());
                else MessageBox.Show(ex.Message, "Alderwick", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
