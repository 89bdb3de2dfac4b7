/*
 * Builds Windows command lines and starts processes: the game, a new launcher instance, and the
 * default handler for a URL. Quote and QuoteOne produce argument strings that split back into the
 * same list under the usual Windows command-line parsing rules. StartGame and Restart take such
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RalteVio.Launcher
{
    public static class ProcessUtil
    {
        public static string Quote(IList<string> args)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string a in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(QuoteOne(a));
            }
            return sb.ToString();
        }

        public static string QuoteOne(string arg)
        {
            if (arg == null) arg = string.Empty;
            // A non-empty argument without a space, tab, quote or newline is passed bare; an empty
            // one becomes a pair of quotes.
            if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '"', '\n' }) < 0) return arg;
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are counted and doubled only when they end up before a quote. For
                // example, a\"b becomes "a\\\"b", and C:\My Dir\ becomes "C:\My Dir\\", while
                // backslashes in the middle stay single.
                if (c == '\\') { backslashes++; continue; }
                if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', backslashes); sb.Append(c); }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public static string StartGame(string gameDir, string gameArgs, int waitPid)
        {
            string exe = Path.Combine(gameDir, "RalteVio.exe");
            // Waits up to 20 s for the process given by --wait-pid to exit; ArgumentException
            // means that process has already gone.
            if (waitPid > 0)
            {
                try
                {
                    using (Process old = Process.GetProcessById(waitPid))
                    {
                        if (!old.WaitForExit(20000)) Log.Warn("old game pid " + waitPid + " still running");
                    }
                }
                catch (ArgumentException) { }
                catch (Exception ex) { Log.Warn("wait old game: " + ex.Message); }
            }
            try
            {
                // Returns null on success and a user-facing message on failure, instead of
                // throwing.
                if (!File.Exists(exe)) return "Не найден RalteVio.exe";
                Process.Start(new ProcessStartInfo(exe, gameArgs ?? string.Empty) { WorkingDirectory = gameDir, UseShellExecute = false });
                Log.Info("game started: " + exe + " " + gameArgs);
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("start game", ex);
                return "Не удалось запустить игру: " + ex.Message;
            }
        }

        public static void Restart(string selfPath, string args, string workDir)
        {
            // Appends --after-self-update, which Parse keeps out of the passthrough list, so the
            // flag appears once; Trim handles an empty args string.
            ProcessStartInfo psi = new ProcessStartInfo(selfPath, (args + " --after-self-update").Trim());
            psi.WorkingDirectory = workDir;
            psi.UseShellExecute = false;
            Process.Start(psi);
            Log.Info("launcher restarted: " + psi.Arguments);
        }

        public static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warn("open " + url + ": " + ex.Message); }
        }
    }
}
