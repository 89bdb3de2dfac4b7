/*
 * Entry point that parses arguments and starts logging. It then either answers a game-running
 * query or, while holding a single-instance mutex, removes the game, runs the updater without a
 * window, or opens the launcher window. In headless mode, the outcome goes to standard output as
 * keyword lines for a parent process. Exit codes include those from ExitCodeOf, 1 on a crash, 6
 * when another launcher runs, 10 when the game runs, and 64 for bad arguments.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Точка входа. В режиме --headless родителю пишутся строки
    /// LAUNCHER_RESULT, LAUNCHER_MESSAGE, LAUNCHER_REMOVE и LAUNCHER_GAME_RUNNING.
    /// </summary>
    public static class Program
    {
        public static string SelfPath;

        [STAThread]
        public static int Main(string[] argv)
        {
            LaunchArgs a;
            try
            {
                a = LaunchArgs.Parse(argv);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Неверные аргументы: " + ex.Message);
                // Parsing happens before Log.Init, so a bad argument is reported only on standard
                // error.
                return 64;
            }

            Log.Init(a.LogPath, a.Headless);
            try
            {
                SelfPath = Assembly.GetEntryAssembly().Location;
                // Without --game-dir, the game folder is the launcher's own folder.
                if (string.IsNullOrEmpty(a.GameDir)) a.GameDir = Path.GetDirectoryName(SelfPath);
                Log.Info("start " + LauncherInfo.UserAgent + " args=[" + string.Join(" ", argv) + "] self=" + SelfPath +
                    " os=" + Environment.OSVersion + " clr=" + Environment.Version);

                if (a.GameRunningCheck)
                {
                    // This runs before TLS setup and the mutex, so the query answers even while
                    // another launcher is open; exit code 10 means the game is running.
                    bool running = GameFiles.GameRunning(Path.GetFullPath(a.GameDir));
                    Console.Out.WriteLine("LAUNCHER_GAME_RUNNING " + (running ? 1 : 0));
                    return running ? 10 : 0;
                }

                Net.ConfigureTls();
                // Computed before any update, so a later restart or swap script repeats this run's
                // arguments.
                SelfReplace.RestartArgs = ProcessUtil.Quote(a.Passthrough);

                // Один экземпляр: второй поймал бы занятые файлы.
                // После автообновления лаунчера ждём дольше, пока закроется старый процесс.
                const string MutexName = "Local\\BraroFen";
                using (Mutex mutex = new Mutex(false, MutexName))
                {
                    // An abandoned mutex, left by a process that exited while holding it, still
                    // gives this process ownership, so it counts as locked.
                    bool locked = false;
                    try
                    {
                        locked = mutex.WaitOne(a.AfterSelfUpdate ? 20000 : 1500);
                    }
                    catch (AbandonedMutexException) { locked = true; }

                    if (!locked)
                    {
                        Log.Warn("another launcher is running");
                        // Callers without a window get the result line and exit code 6, the same
                        // code the message-box path returns.
                        if (a.Headless || a.RemoveGame)
                        {
                            Console.Out.WriteLine("LAUNCHER_RESULT outcome=AlreadyRunning can_play=0");
                            return 6;
                        }
                        return Gui.AlreadyRunning();
                    }

                    try
                    {
                        if (a.RemoveGame)
                        {
                            GameFiles.Result rm = GameFiles.RemoveGame(a.GameDir, SelfPath);
                            Console.Out.WriteLine("LAUNCHER_REMOVE deleted=" + rm.Deleted + " failed=" + rm.Failed);
                            // The exit code is 0 only when no file failed to delete.
                            return rm.Failed == 0 ? 0 : 1;
                        }
                        return a.Headless ? RunHeadless(a) : Gui.Run(a);
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            catch (Exception ex)
            {
                Log.Error("fatal", ex);
                // Parsing has succeeded by this point, so a is set; headless callers get a Crash
                // result line with the exception message.
                if (a.Headless)
                {
                    Console.Out.WriteLine("LAUNCHER_RESULT outcome=Crash can_play=0 message=" + ex.Message);
                    return 1;
                }
                return Gui.Fatal(ex);
            }
        }

        private static int RunHeadless(LaunchArgs args)
        {
            UpdateOptions options = args.ToOptions(SelfPath);
            Updater updater = new Updater(options, new ConsoleUi());
            UpdateResult r = updater.Run();

            // Prints one space-separated line of key=value pairs. A missing version prints as a
            // dash, and the whats-new link uses the remote version, or the local one when there is
            // none.
            Console.Out.WriteLine("LAUNCHER_RESULT outcome=" + r.Outcome + " can_play=" + (r.CanPlay ? 1 : 0) +
                " local=" + (r.LocalVersion ?? "-") + " remote=" + (r.RemoteVersion ?? "-") +
                " downloaded_files=" + r.DownloadedFiles + " downloaded_bytes=" + r.DownloadedBytes +
                " deleted=" + r.DeletedFiles + " whats_new=" + LauncherInfo.WhatsNewUrl(r.RemoteVersion ?? r.LocalVersion));
            // Line breaks in the message (LF, CRLF or CR) are replaced so LAUNCHER_MESSAGE stays on
            // one line.
            Console.Out.WriteLine("LAUNCHER_MESSAGE " + (r.Message ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", " | "));
            if (r.Outcome == Outcome.RestartLauncher)
            {
                // There is no restart when --no-restart was given or the swap script will start
                // the launcher itself; the exit code is 4 either way.
                if (!args.NoRestart && !SelfReplace.ScriptWillRestart)
                    ProcessUtil.Restart(SelfPath, SelfReplace.RestartArgs, args.GameDir);
                return 4;
            }
            // The game starts only when the update left it playable and --then-play was given
            // without --no-launch. A start failure prints LAUNCHER_PLAY_FAIL and returns 3.
            if (r.CanPlay && args.ThenPlay && !args.NoLaunch)
            {
                string failure = ProcessUtil.StartGame(args.GameDir, ProcessUtil.Quote(args.GameArgs), args.WaitPid);
                if (failure != null)
                {
                    Console.Out.WriteLine("LAUNCHER_PLAY_FAIL " + failure);
                    return 3;
                }
            }
            return ExitCodeOf(r.Outcome);
        }

        /// <summary>Код выхода для итога обновления; окно возвращает те же коды.</summary>
        public static int ExitCodeOf(Outcome outcome)
        {
            switch (outcome)
            {
                case Outcome.UpToDate:
                case Outcome.Updated: return 0;
                case Outcome.OfflinePlayable:
                case Outcome.FailedPlayable: return 2;
                case Outcome.RestartLauncher: return 4;
                case Outcome.Canceled: return 5;
                // Every other outcome, failures included, maps to 3.
                default: return 3;
            }
        }

        /// <summary>Интерфейс без окна: статус пишется только в лог.</summary>
        private sealed class ConsoleUi : IUpdateUi
        {
            private string lastDetail;
            /// <summary>
            /// Only status text is logged; detail, progress and transfer updates are not shown
            /// anywhere.
            /// </summary>
            public void Status(string text) { Log.Info("[status] " + text); }
            public void Detail(string text) { if (text != lastDetail && !string.IsNullOrEmpty(text)) { lastDetail = text; } }
            public void Progress(double fraction) { }
            public void Busy(bool critical) { }
            public void Transfer(long done, long total, double bytesPerSecond, double secondsLeft) { }
        }
    }
}
