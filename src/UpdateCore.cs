/*
 * Declares the data exchanged with an update run: the options it is given, the result it returns,
 * the Outcome values that classify that result, and the interface it reports progress through. The
 * result's CanPlay is computed from Outcome alone, so callers need not repeat that mapping.
 */
using System;

namespace RalteVio.Launcher
{
    public sealed class UpdateResult
    {
        public Outcome Outcome;
        public string Message;
        public string LocalVersion;
        public string RemoteVersion;
        public int DownloadedFiles;
        public long DownloadedBytes;
        public int DeletedFiles;
        public Uri InstallerUrl;
        /// <summary>
        /// CanPlay is true for UpToDate, Updated, OfflinePlayable and FailedPlayable, and false for
        /// Canceled, RestartLauncher and Blocked.
        /// </summary>
        public bool CanPlay { get { return Outcome == Outcome.UpToDate || Outcome == Outcome.Updated || Outcome == Outcome.OfflinePlayable || Outcome == Outcome.FailedPlayable; } }
    }

    public sealed class UpdateOptions
    {
        public string GameDir;
        public Uri LatestUrl;
        public Uri ApiVersionUrl;
        public bool Repair;
        public int WaitPid;
        public string SelfPath;
        public bool AfterSelfUpdate;
        public bool NoGz;
        public int TestFailApplyAfter = -1;
        public int TestCrashApplyAfter = -1;
        public int WaitGameSeconds = 90;
        public int DownloadAttempts = 3;
    }

    /// <summary>Чем закончился запуск обновления.</summary>
    public enum Outcome
    {
        UpToDate,
        Updated,
        OfflinePlayable,
        FailedPlayable,
        Canceled,
        RestartLauncher,
        Blocked
    }

    /// <summary>
    /// То, что Updater показывает человеку. Вызывается из рабочего потока.
    /// </summary>
    public interface IUpdateUi
    {
        void Status(string text);
        void Detail(string text);
        /// <summary>0..1; отрицательное значение — конец неизвестен.</summary>
        void Progress(double fraction);
        /// <summary>true — файлы игры сейчас заменяются, прерывать нельзя.</summary>
        void Busy(bool critical);
        void Transfer(long done, long total, double bytesPerSecond, double secondsLeft);
    }
}
