/*
 * The entry point. It reads the two command-line flags into static fields, applies the saved
 * language before any form is built, and sets up WinForms rendering. Exceptions on the UI thread
 * are shown in a message box. It then runs MainForm until that form closes.
 */
using System;
using System.Windows.Forms;

namespace Pitlane
{
    static class Program
    {
        public static readonly string Version =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        public static bool JustUpdated, StartMinimized;

        [STAThread]
        static void Main(string[] args)
        {
            JustUpdated = Array.IndexOf(args, "--updated") >= 0;
            StartMinimized = Array.IndexOf(args, "--minimized") >= 0;
            L.Set(Settings.Load().Language);
            Application.EnableVisualStyles();
            // This must be called before the first window is created, or WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate (object sender, System.Threading.ThreadExceptionEventArgs e)
            {
                MessageBox.Show(e.Exception.Message, "Pitlane Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new MainForm());
        }
    }
}
