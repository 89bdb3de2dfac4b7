using System;
using System.Globalization;
using System.IO;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Журнал лаунчера: строки со временем дописываются в файл --log или в <see cref="DefaultPath"/>.
    /// В режиме --headless stdout занят строками LAUNCHER_, поэтому копия строк идёт в stderr;
    /// у окна консоли нет.
    /// </summary>
    public static class Log
    {
        private static readonly object Sync = new object();
        private static bool headlessMode = true;

        /// <summary>null, пока файл журнала не открыт.</summary>
        public static string FilePath { get; private set; }

        public static string DefaultPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteVio", "launcher.log");
        }

        public static void Init(string path, bool headless)
        {
            lock (Sync)
            {
                headlessMode = headless;
                try
                {
                    string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? DefaultPath() : path);
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    File.AppendAllText(full, string.Empty);
                    FilePath = full;
                }
                catch (Exception ex)
                {
                    // Without a file the launcher still works; the lines go to the console only.
                    FilePath = null;
                    Console.Error.WriteLine("log: " + ex.Message);
                }
            }
        }

        public static void Info(string message) { Write("INFO", message, null); }

        public static void Warn(string message) { Write("WARN", message, null); }

        public static void Error(string message, Exception exception) { Write("ERROR", message, exception); }

        private static void Write(string level, string message, Exception exception)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message
                + (exception != null ? Environment.NewLine + exception : string.Empty);
            lock (Sync)
            {
                try
                {
                    // Before Init (LaunchArgs.Parse warns early) and in headless mode the console
                    // copy goes to stderr, never to stdout.
                    if (headlessMode) Console.Error.WriteLine(line);
                    if (FilePath != null) File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }
    }
}
