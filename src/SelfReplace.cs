/*
 * Puts a new launcher executable in place of the running one. Replace first tries renames: it
 * moves the running file aside to a .old name and moves the new file into its place. If that fails
 * on Windows, it falls back to a temporary batch script that keeps retrying the move and then
 * starts the launcher again. Main sets RestartArgs for that restart, and ScriptWillRestart tells
 * RunHeadless whether the script or the launcher must start the new instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Обновление самого лаунчера. Работающий EXE нельзя затереть напрямую,
    /// поэтому он переименовывается. Если переименование не удалось, замену
    /// выполняет короткий .cmd, который затем перезапускает лаунчер.
    /// </summary>
    public static class SelfReplace
    {
        public static string RestartArgs = string.Empty;

        /// <summary>
        /// Сценарий сам перезапустит лаунчер после замены.
        /// </summary>
        public static bool ScriptWillRestart { get; private set; }

        public static void Replace(string selfPath, string newExe)
        {
            string old = selfPath + ".old";
            try
            {
                // A leftover .old file is cleared first; if it cannot be deleted, a name with the
                // current UTC ticks is used instead.
                if (File.Exists(old)) { Fs.ClearReadOnly(old); File.Delete(old); }
            }
            catch (Exception ex) { Log.Warn("cannot delete " + old + ": " + ex.Message); old = selfPath + "." + DateTime.UtcNow.Ticks + ".old"; }
            try
            {
                File.Move(selfPath, old);
                try { File.Move(newExe, selfPath); }
                catch (Exception) { File.Move(old, selfPath); throw; }
                Log.Info("self-update: replaced via rename, old kept as " + old);
                ScriptWillRestart = false;
                return;
            }
            catch (Exception ex)
            {
                Log.Warn("self-update rename failed: " + ex.Message + " — using script");
            }

            // The script fallback exists only where the path separator is a backslash, which means
            // Windows.
            if (Path.DirectorySeparatorChar != '\\') throw new UpdateException("Не удалось заменить лаунчер");
            string cmd = Path.Combine(Path.GetTempPath(), "raltevio-launcher-swap-" + Process.GetCurrentProcess().Id + ".cmd");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("setlocal");
            sb.AppendLine("set tries=0");
            sb.AppendLine(":retry");
            // Percent signs in paths are doubled because the batch file would otherwise expand
            // them.
            sb.AppendLine("move /y \"" + newExe.Replace("%", "%%") + "\" \"" + selfPath.Replace("%", "%%") + "\" >nul 2>&1");
            sb.AppendLine("if not errorlevel 1 goto ok");
            sb.AppendLine("set /a tries+=1");
            // The script makes up to 60 attempts, with ping -n 2 pausing about a second between
            // them, so it gives up after roughly a minute if the file stays locked.
            sb.AppendLine("if %tries% geq 60 goto end");
            sb.AppendLine("ping -n 2 127.0.0.1 >nul");
            sb.AppendLine("goto retry");
            sb.AppendLine(":ok");
            sb.AppendLine("start \"\" \"" + selfPath.Replace("%", "%%") + "\" " + EscapeForCmd(RestartArgs + " --after-self-update"));
            sb.AppendLine(":end");
            // %~f0 is the script's own full path, so the script deletes itself whether or not the
            // move succeeded.
            sb.AppendLine("del \"%~f0\"");
            // Code page 65001 lets cmd read the UTF-8 paths; the file is written without a BOM and
            // with CRLF line endings throughout.
            string text = "@chcp 65001 >nul\r\n" + sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
            File.WriteAllText(cmd, text, new UTF8Encoding(false));
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"")
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            ScriptWillRestart = true;
            Log.Info("self-update: swap script started " + cmd);
        }

        private static string EscapeForCmd(string s)
        {
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            foreach (char c in s ?? string.Empty)
            {
                // A batch file expands % even inside quotes, so it is doubled everywhere. Outside
                // quotes the other cmd metacharacters get ^ so they are not read as redirects;
                // inside quotes cmd would keep the ^ literally.
                if (c == '"') quoted = !quoted;
                // For example, a&b outside quotes becomes a^&b, and 100% becomes 100%%.
                if (c == '%') sb.Append('%');
                else if (!quoted && (c == '^' || c == '&' || c == '|' || c == '<' || c == '>')) sb.Append('^');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
