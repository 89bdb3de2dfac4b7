/*
 * Derives every launcher data path from the game folder, and reads and writes the installed
 * version and file manifest kept there. Reads never throw: a missing, unreadable or invalid file
 * yields null and a logged warning. Writes go through Fs.WriteAllTextAtomic.
 */
using System;
using System.IO;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Состояние установки на диске без единого пути, привязанного к машине сборки.
    /// </summary>
    public sealed class LocalState
    {
        public readonly string GameDir;

        public LocalState(string gameDir) { GameDir = gameDir; }

        /// <summary>
        /// The staging, backup, journal and installed-manifest paths all sit under the .launcher
        /// subfolder of the game folder.
        /// </summary>
        public string DataDir => Path.Combine(GameDir, ".launcher");

        public string StagingDir => Path.Combine(DataDir, "staging");

        public string BackupDir => Path.Combine(DataDir, "backup");

        public string JournalPath => Path.Combine(DataDir, "journal.json");

        public string InstalledPath => Path.Combine(DataDir, "installed.json");

        public string VersionPath => Path.Combine(GameDir, "version.txt");

        public string ReadVersion()
        {
            try
            {
                if (!File.Exists(VersionPath)) return null;
                // Trims surrounding whitespace, including the CRLF that WriteVersion appends, and
                // removes a leading byte-order mark before validation.
                string v = File.ReadAllText(VersionPath).Trim().TrimStart('\uFEFF');
                return SemVer.IsValid(v) ? v : null;
            }
            catch (Exception ex)
            {
                Log.Warn("version.txt: " + ex.Message);
                return null;
            }
        }

        public void WriteVersion(string version)
        {
            Fs.WriteAllTextAtomic(VersionPath, version + "\r\n");
        }

        public Manifest ReadInstalled()
        {
            try
            {
                if (!File.Exists(InstalledPath)) return null;
                return Manifest.Parse(File.ReadAllText(InstalledPath));
            }
            catch (Exception ex)
            {
                Log.Warn("installed.json повреждён, будет пересчитан: " + ex.Message);
                return null;
            }
        }

        public void WriteInstalled(Manifest m)
        {
            Fs.WriteAllTextAtomic(InstalledPath, m.ToJson(true));
        }

        /// <summary>
        /// Returns the UTC write time in ticks, or 0 when reading it throws.
        /// </summary>
        public static long MTimeOf(string path)
        {
            try { return File.GetLastWriteTimeUtc(path).Ticks; }
            catch (Exception) { return 0; }
        }
    }
}
