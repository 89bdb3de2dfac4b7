/*
 * Parses the launcher's command line into flags, paths, URLs and numeric test hooks, and keeps two
 * lists. One holds the arguments meant for the game, and the other holds the launcher arguments
 * that a restart after a self-update repeats. Parse walks the arguments once, matches options
 * without regard to case, and collects everything after "--" untouched. ToOptions then turns the
 * parsed values into the UpdateOptions the updater runs with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Аргументы командной строки лаунчера.
    ///
    /// Отдельно — аргументы после «--»: их лаунчер только запоминает, чтобы
    /// передать игре, а не трактует как свои.
    ///
    /// --game-dir — папка игры. По умолчанию — рядом с лаунчером.
    /// </summary>
    public sealed class LaunchArgs
    {
        // Testing hooks.
        public int TestFailApplyAfter = -1;
        /// <summary>
        /// A value of -1 leaves the hook off; both values are copied into UpdateOptions unchanged.
        /// </summary>
        public int TestCrashApplyAfter = -1;
        /// <summary>
        /// Адрес манифеста. Переопределяется --latest-url.
        /// </summary>
        public string LatestUrl = "https://raltevio.online/downloads/latest.json";

        /// <summary>
        /// Запрос только версии по HTTPS. Переопределяется --api-url.
        /// </summary>
        public string ApiUrl = "https://api.raltevio.online/v1/version";

        public bool Update;
        public bool ThenPlay;
        public bool Repair;
        public bool Headless;
        public bool NoLaunch;
        public bool NoRestart;
        public bool AfterSelfUpdate;
        public bool RemoveGame;
        public bool GameRunningCheck;

        public bool NoGz;

        public int WaitPid;
        public string GameDir;
        public string LogPath;

        public readonly List<string> GameArgs = new List<string>();
        /// <summary>
        /// ProcessUtil.Quote turns this list into SelfReplace.RestartArgs; options that Parse
        /// handles with continue never land here.
        /// </summary>
        public readonly List<string> Passthrough = new List<string>();

        public static LaunchArgs Parse(string[] args)
        {
            LaunchArgs r = new LaunchArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--")
                {
                    for (int j = i + 1; j < args.Length; j++) r.GameArgs.Add(args[j]);
                    break;
                }
                string value = null;
                // NextValue moves the shared loop index past the value it consumes and stores it
                // in value. The loop therefore skips the value, and it is still copied into
                // Passthrough afterwards. A missing value throws ArgumentException, which Main
                // turns into exit code 64.
                Func<string> NextValue = delegate
                {
                    if (i + 1 >= args.Length) throw new ArgumentException("Нет значения для " + a);
                    value = args[++i];
                    return value;
                };
                switch (a.ToLowerInvariant())
                {
                    case "--update": r.Update = true; break;
                    case "--then-play": r.ThenPlay = true; break;
                    case "--repair": r.Repair = true; break;
                    case "--headless": r.Headless = true; break;
                    case "--no-launch": r.NoLaunch = true; break;
                    case "--no-restart": r.NoRestart = true; break;
                    case "--no-gz": r.NoGz = true; break;
                    // Options that end in continue are not repeated on restart. Removal and the
                    // running check are one-shot modes, --after-self-update is appended by the
                    // restart itself, and the pid and test hook values are not carried over.
                    case "--remove-game": r.RemoveGame = true; continue;
                    case "--game-running": r.GameRunningCheck = true; continue;
                    case "--after-self-update": r.AfterSelfUpdate = true; continue;
                    // int.Parse with the invariant culture throws on non-numeric text, which also
                    // ends with exit code 64.
                    case "--wait-pid": r.WaitPid = int.Parse(NextValue(), CultureInfo.InvariantCulture); continue;
                    case "--test-fail-apply-after": r.TestFailApplyAfter = int.Parse(NextValue(), CultureInfo.InvariantCulture); continue;
                    case "--test-crash-apply-after": r.TestCrashApplyAfter = int.Parse(NextValue(), CultureInfo.InvariantCulture); continue;
                    case "--game-dir": r.GameDir = NextValue(); break;
                    case "--latest-url": r.LatestUrl = NextValue(); break;
                    case "--api-url": r.ApiUrl = NextValue(); break;
                    case "--log": r.LogPath = NextValue(); break;
                    // Unknown arguments are only logged and skipped, so they neither fail the run
                    // nor reach the restart.
                    default:
                        Log.Warn("unknown argument " + a);
                        continue;
                }
                // For example, --log run.txt adds two entries here: the option and its value.
                r.Passthrough.Add(a);
                if (value != null) r.Passthrough.Add(value);
            }
            if (r.GameArgs.Count > 0)
            {
                // Разделитель и аргументы игры уходят в перезапуск как есть.
                r.Passthrough.Add("--");
                r.Passthrough.AddRange(r.GameArgs);
            }
            return r;
        }

        public UpdateOptions ToOptions(string selfPath)
        {
            UpdateOptions o = new UpdateOptions();
            // GameDir must already be set here; Main fills it with the launcher's own folder when
            // it was not given.
            o.GameDir = System.IO.Path.GetFullPath(GameDir);
            o.LatestUrl = Net.CheckUrl(new Uri(LatestUrl));
            // An empty --api-url gives a null ApiVersionUrl instead of failing the scheme check.
            o.ApiVersionUrl = string.IsNullOrEmpty(ApiUrl) ? null : Net.CheckUrl(new Uri(ApiUrl));
            o.Repair = Repair;
            o.WaitPid = WaitPid;
            o.SelfPath = selfPath;
            o.AfterSelfUpdate = AfterSelfUpdate;
            o.TestFailApplyAfter = TestFailApplyAfter;
            o.TestCrashApplyAfter = TestCrashApplyAfter;
            o.NoGz = NoGz;
            return o;
        }
    }
}
