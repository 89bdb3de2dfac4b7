using System;
using System.Diagnostics;
using System.IO;

namespace RalteVio.Launcher
{
    /// <summary>Игра в папке: запущена ли она и как убрать то, что поставил лаунчер.</summary>
    public static class GameFiles
    {
        public sealed class Result
        {
            public int Deleted;
            public int Failed;
        }

        /// <summary>Запущен ли RalteVio.exe именно из этой папки.</summary>
        public static bool GameRunning(string gameDir)
        {
            string exe = Path.GetFullPath(Path.Combine(gameDir, "RalteVio.exe"));
            foreach (Process p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        if (string.Equals(p.ProcessName, "RalteVio", StringComparison.OrdinalIgnoreCase) && SamePath(p.MainModule.FileName, exe))
                            return true;
                        // Under Mono a managed game runs as the runtime with the exe path as an
                        // argument, so the command line is read instead.
                        string cmdline = "/proc/" + p.Id + "/cmdline";
                        if (Path.DirectorySeparatorChar == '/' && File.Exists(cmdline)
                            && Array.Exists(File.ReadAllText(cmdline).Split('\0'), delegate(string arg) { return SamePath(arg, exe); }))
                            return true;
                    }
                    catch (Exception) { }   // процесс завершился или к нему нет доступа
                }
            }
            return false;
        }

        private static bool SamePath(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && Path.IsPathRooted(a)
                && string.Equals(Path.GetFullPath(a), b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Удаляет файлы, записанные в installed.json, version.txt и папку .launcher.
        /// Сам лаунчер (selfPath) и файлы, добавленные пользователем, остаются.
        /// </summary>
        public static Result RemoveGame(string gameDir, string selfPath)
        {
            Result r = new Result();
            LocalState state = new LocalState(Path.GetFullPath(gameDir));
            Manifest installed = state.ReadInstalled();
            if (installed != null)
            {
                foreach (ManifestEntry entry in installed.Files)
                {
                    string local = Manifest.ToLocal(state.GameDir, entry.Path);
                    if (!string.IsNullOrEmpty(selfPath) && SamePath(local, Path.GetFullPath(selfPath))) continue;
                    Delete(local, r);
                    Fs.PruneEmptyDirs(Path.GetDirectoryName(local), state.GameDir);
                }
            }
            Delete(state.VersionPath, r);
            if (Directory.Exists(state.DataDir))
            {
                if (Fs.TryDeleteDirectory(state.DataDir)) r.Deleted++;
                else r.Failed++;
            }
            Log.Info("remove game: deleted " + r.Deleted + ", failed " + r.Failed);
            return r;
        }

        private static void Delete(string path, Result r)
        {
            if (!File.Exists(path)) return;
            try
            {
                Fs.ClearReadOnly(path);
                Fs.Retry(delegate { File.Delete(path); });
                r.Deleted++;
            }
            catch (Exception ex)
            {
                Log.Warn("remove " + path + ": " + ex.Message);
                r.Failed++;
            }
        }
    }
}
