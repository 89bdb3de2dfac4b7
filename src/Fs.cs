/*
 * Provides file helpers: writing text by swapping in a fully flushed temporary file, retrying
 * operations that fail with IO or access errors, deleting directory trees and empty parent
 * folders, and formatting byte counts. WriteAllTextAtomic and TryDeleteDirectory rely on
 * ClearReadOnly, and WriteAllTextAtomic also relies on Retry, so a read-only flag or a briefly
 * locked file does not cause an immediate failure. Errors that only affect cleanup are logged
 * through Log.Warn and swallowed, while errors from writing or replacing are thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace RalteVio.Launcher
{
    /// <summary>Файловые операции, которые переживают антивирус, атрибут «только чтение» и сбой питания.</summary>
    public static class Fs
    {
        /// <summary>Пишет во временный файл рядом и подменяет им path: читатель видит старый или новый текст целиком.</summary>
        public static void WriteAllTextAtomic(string path, string text)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // The temporary name is fixed, so if an earlier write was interrupted and left a .tmp
            // file behind, FileMode.Create truncates it on the next call.
            string tmp = path + ".tmp";
            using (FileStream file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(file))
            {
                writer.Write(text);
                writer.Flush();
                // Flush(true) asks the OS to write its buffers through to disk before the file is
                // swapped in, instead of only handing them to the cache.
                file.Flush(true);
            }
            if (File.Exists(path))
            {
                // File.Replace fails on a read-only target, so the flag is dropped first;
                // ClearReadOnly swallows its own errors, which leaves Retry to report any real
                // failure.
                ClearReadOnly(path);
                Retry(delegate { File.Replace(tmp, path, null); });
            }
            else
            {
                // With no existing target a plain move is enough, and this step is not retried.
                File.Move(tmp, path);
            }
        }

        public static void ClearReadOnly(string path)
        {
            try
            {
                FileAttributes a = File.GetAttributes(path);
                // Only the ReadOnly bit is removed; all other attributes are written back
                // unchanged.
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
            }
            catch (Exception) { }
        }

        /// <summary>Несколько попыток с паузой: файл бывает ненадолго занят антивирусом или индексатором.</summary>
        public static void Retry(Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    // Only IO and access errors are retried, and only up to the fifth attempt; any
                    // other exception, or the fifth failure, is rethrown with its original stack.
                    if (!(ex is IOException || ex is UnauthorizedAccessException) || attempt >= 5) throw;
                    Log.Warn("retry " + attempt + ": " + ex.Message);
                    // The back-off grows linearly: 200, 400, 600 and 800 ms after attempts 1 to 4,
                    // about 2 s of waiting in all before giving up.
                    Thread.Sleep(200 * attempt);
                }
            }
        }

        public static bool TryDeleteDirectory(string path)
        {
            try
            {
                // A directory that is already missing counts as deleted.
                if (!Directory.Exists(path)) return true;
                // Directory.Delete refuses read-only files, so every file in the tree is unflagged
                // first.
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories)) ClearReadOnly(file);
                Directory.Delete(path, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("cannot delete " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Удаляет опустевшие папки от dir вверх; stopAt и всё выше него не трогает.</summary>
        public static void PruneEmptyDirs(string dir, string stopAt)
        {
            try
            {
                string stop = Path.GetFullPath(stopAt).TrimEnd(Path.DirectorySeparatorChar);
                string current = string.IsNullOrEmpty(dir) ? null : Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
                // The walk stops at the first directory that is outside stop, is stop itself, no
                // longer exists or still has entries. E.g. with stopAt C:\Game and dir
                // C:\Game\data\maps, maps is removed if empty, then data if empty, and the loop
                // ends at C:\Game because its length is not greater than stop.
                while (current != null && current.Length > stop.Length
                       && current.StartsWith(stop + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                       && Directory.Exists(current) && Directory.GetFileSystemEntries(current).Length == 0)
                {
                    Directory.Delete(current);
                    current = Path.GetDirectoryName(current);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("prune " + dir + ": " + ex.Message);
            }
        }

        /// <summary>«12,3 МБ».</summary>
        public static string FormatMb(long bytes)
        {
            // Uses binary megabytes with one decimal and a comma: 12,900,000 / 1,048,576 ≈ 12.30,
            // which becomes "12,3 МБ".
            return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " МБ";
        }
    }
}
