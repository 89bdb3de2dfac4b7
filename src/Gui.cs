/*
 * Shows the launcher window and two message boxes, and returns a process exit code for each: the
 * form's own code, 6 when another launcher holds the lock, and 1 after a fatal error.
 */
using System;
using System.Windows.Forms;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Окно лаунчера и сообщения об ошибках запуска.
    /// </summary>
    public static class Gui
    {
        public static int Run(LaunchArgs args)
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, or WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e)
            {
                Log.Error("ui thread", e.Exception);
            };
            LauncherForm form = new LauncherForm(args);
            Application.Run(form);
            return form.ExitCode;
        }

        public static int AlreadyRunning()
        {
            MessageBox.Show("Лаунчер RalteVio уже открыт.", "RalteVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 6;
        }

        public static int Fatal(Exception e)
        {
            try
            {
                // Falls back to the default log path when logging never got a file.
                string body = "Лаунчер не смог запуститься:\n" + e.Message + "\n\nПодробности — в файле\n" + (Log.FilePath ?? Log.DefaultPath());
                MessageBox.Show(body, "RalteVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception) { }
            return 1;
        }
    }
}
