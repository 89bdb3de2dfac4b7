/*
 * Runs one update pass of a game installation against a remote release. It reads a small latest
 * descriptor, and if the running launcher is too old it replaces the launcher and stops. Otherwise
 * it fetches the full manifest and plans which files differ, then downloads the needed blobs into
 * a staging folder. It waits for the game to close and then moves the files into place under a
 * rollback journal. Run is the only entry point, and it first reverts any half-applied earlier
 * update through the journal before comparing anything. Blobs are stored under their SHA-256
 * names, so the staging folder also serves as a resume cache between runs. The fields
 * brokenInstall and keepNewerLauncher carry decisions from one step to later ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Ядро обновления: latest.json → манифест → скачать только изменившиеся файлы →
    /// дождаться закрытия игры → применить (с журналом отката). Целостность — SHA256.
    /// Отмена — через <see cref="Cancel"/>.
    /// </summary>
    public sealed class Updater
    {
        private readonly UpdateOptions opts;
        private readonly IUpdateUi ui;
        private readonly LocalState state;
        /// <summary>
        /// Set by Cancel and read by the planning and download loops, and by Net calls through
        /// IsCanceled. It is volatile so a write made on another thread is seen by the running
        /// update loop.
        /// </summary>
        private volatile bool canceled;
        /// <summary>
        /// Set when a rollback could not restore every file. Fallback then blocks play instead of
        /// offering the installed version.
        /// </summary>
        private bool brokenInstall;
        /// <summary>
        /// True when latest.json names a launcher older than the running one. MakePlan then drops
        /// the installed launcher from the changes, and Commit records the kept file's actual size
        /// and hash.
        /// </summary>
        private bool keepNewerLauncher;
        /// <summary>
        /// Stopwatch time of the last UI refresh in ReportDownload, used to limit refreshes to one
        /// per 150 ms.
        /// </summary>
        private long lastUiMs;
        /// <summary>
        /// These operation kinds are written into the journal and compared again by Rollback after
        /// RecoverInterrupted reads them back, so the strings must stay as they are for an
        /// interrupted journal to still match.
        /// </summary>
        private const string OpAdd = "add";
        private const string OpReplace = "replace";
        private const string OpDelete = "delete";
        /// <summary>
        /// Holds pairs of (elapsed ms, bytes transferred this session) covering roughly the last
        /// six seconds. ReportDownload derives the speed from the oldest kept pair and the current
        /// totals.
        /// </summary>
        private readonly Queue<KeyValuePair<long, long>> speedSamples = new Queue<KeyValuePair<long, long>>();

        public Updater(UpdateOptions options, IUpdateUi updateUi)
        {
            opts = options;
            ui = updateUi;
            // LocalState, rooted in the game directory, supplies the version file, the installed
            // manifest and the staging, backup and journal paths used throughout.
            state = new LocalState(options.GameDir);
        }

        /// <summary>Остановить работающий <see cref="Run"/>.</summary>
        public void Cancel()
        {
            canceled = true;
        }

        /// <summary>
        /// Passed as a delegate to Net.DownloadFile and Net.Sleep so a transfer or a wait can stop
        /// as soon as Cancel is called.
        /// </summary>
        private bool IsCanceled()
        {
            return canceled;
        }

        private string GameExePath
        {
            get { return Path.Combine(opts.GameDir, "RalteVio.exe"); }
        }

        /// <summary>
        /// Never lets an exception escape. Cancellation becomes Outcome.Canceled, an
        /// UpdateException or any other exception goes through Fallback, and every normal path sets
        /// Outcome and Message on the same result object.
        /// </summary>
        public UpdateResult Run()
        {
            UpdateResult result = new UpdateResult();
            LatestInfo latest = null;
            try
            {
                // Created first because recovery, staging, backups and the state files all live
                // under this directory.
                Directory.CreateDirectory(opts.GameDir);
                // Must precede reading the version. Commit writes the version only after a full
                // apply, so once an interrupted apply is rolled back, the stored version again
                // matches the files on disk.
                RecoverInterrupted();
                // Runs after recovery because it deletes the backup directory whenever no journal
                // remains. Running it before recovery would destroy the backups a pending journal
                // still needs.
                CleanupLeftovers();

                result.LocalVersion = state.ReadVersion();
                Log.Info("game dir=" + opts.GameDir + " local=" + (result.LocalVersion ?? "-") + " launcher=" + LauncherInfo.Version);

                ui.Status("Проверяем обновления…");
                ui.Detail(string.Empty);
                ui.Progress(-1);
                try
                {
                    // Any UpdateException while fetching or parsing the descriptor is treated as
                    // being offline, so an installed game can still be offered for play.
                    latest = LatestInfo.Parse(Net.GetString(opts.LatestUrl, 256 * 1024), opts.LatestUrl);
                }
                catch (UpdateException e)
                {
                    Log.Warn("latest.json: " + e.Message);
                    // offline=true makes Fallback report OfflinePlayable rather than
                    // FailedPlayable when the installed game is usable.
                    return Fallback(result, "нет связи с сервером обновлений", true);
                }

                result.RemoteVersion = latest.Version;
                result.InstallerUrl = latest.Installer;
                Log.Info("latest=" + latest.Version + " manifest=" + latest.Manifest + " min_launcher=" + (latest.MinLauncher ?? "-"));

                // The running launcher's own version is LauncherInfo.Version, so a launcher older
                // than min_launcher must replace itself before any game file is touched, since the
                // manifest may assume a newer launcher.
                if (SemVer.IsValid(latest.MinLauncher) && SemVer.Compare(LauncherInfo.Version, latest.MinLauncher) < 0)
                {
                    if (opts.AfterSelfUpdate)
                    {
                        // зацикливание: уже перезапускались после обновления лаунчера, а версия всё ещё устарела
                        result.Outcome = Outcome.Blocked;
                        result.Message = "Лаунчер не смог обновиться сам. Скачайте установщик заново на game-site.example.";
                        return result;
                    }
                    // SelfUpdate returns after swapping the launcher executable, with Outcome
                    // RestartLauncher. No game file is compared or changed in this run.
                    return SelfUpdate(result, latest);
                }

                // A missing executable rules out the fast path below even when the stored version
                // matches latest.
                bool gameInstalled = File.Exists(GameExePath);
                // The fast path needs all of these: not in repair mode, the executable present, a
                // recorded version equal to latest by SemVer, and every installed file at its
                // recorded size. For example, with local 1.4.0 and latest 1.4.0 but one file
                // truncated, QuickCheckInstalled returns false and the full plan runs, which
                // hashes what it cannot trust.
                if (!opts.Repair && gameInstalled && result.LocalVersion != null && SemVer.Compare(result.LocalVersion, latest.Version) == 0 && QuickCheckInstalled())
                {
                    result.Outcome = Outcome.UpToDate;
                    result.Message = "Установлена последняя версия " + latest.Version;
                    ui.Progress(1);
                    return result;
                }

                ui.Status(opts.Repair ? "Проверяем файлы игры…" : (result.LocalVersion == null ? "Готовим установку " : "Готовим обновление ") + latest.Version + "…");
                Manifest manifest = FetchManifest(latest);
                // Must be set before MakePlan, which reads the field when filtering the launcher
                // out of the changes.
                keepNewerLauncher = IsLauncherDowngrade(latest);
                Plan plan = MakePlan(manifest);
                Log.Info("plan: download " + plan.Downloads.Count + " blobs / " + plan.Changed.Count + " files, " + plan.DownloadBytes + " bytes"
                         + (plan.Gz.Count > 0 ? " (gz " + plan.Gz.Count + " blobs; unpacked " + plan.RawBytes + " bytes)" : string.Empty)
                         + "; delete " + plan.Deletions.Count);

                // Even with nothing to fetch or delete, Commit rewrites the installed manifest
                // with the new version and current modification times. The next run can then skip
                // both hashing and this planning.
                if (plan.Changed.Count == 0 && plan.Deletions.Count == 0)
                {
                    Commit(manifest, plan);
                    result.Outcome = Outcome.Updated;
                    result.Message = opts.Repair ? "Файлы игры в порядке, версия " + manifest.Version : "Установлена версия " + manifest.Version;
                    result.LocalVersion = manifest.Version;
                    ui.Progress(1);
                    return result;
                }

                // Peak usage is every unpacked blob plus one compressed copy, because a .gz.part
                // and its unpacked .tmp coexist while one blob is being unpacked. Example: 500 MB
                // unpacked and a largest .gz of 120 MB ask for 620 MB, plus the margin added in
                // CheckDiskSpace.
                CheckDiskSpace(plan.RawBytes + plan.MaxGz);
                // Downloading happens before the wait, so the game may keep running during the
                // transfer and only the apply step needs it closed.
                Download(manifest, plan, result);
                WaitGameClosed();
                Apply(manifest, plan);

                result.DeletedFiles = plan.Deletions.Count;
                result.Outcome = Outcome.Updated;
                result.LocalVersion = manifest.Version;
                result.Message = (opts.Repair ? "Файлы игры восстановлены, версия " : "Игра обновлена до версии ") + manifest.Version;
                ui.Progress(1);
                return result;
            }
            catch (OperationCanceledException)
            {
                Log.Info("canceled");
                result.Outcome = Outcome.Canceled;
                result.Message = "Обновление отменено";
                return result;
            }
            catch (UpdateException e)
            {
                Log.Error("update failed: " + e.Message, e.InnerException);
                return Fallback(result, e.Message, false);
            }
            catch (Exception e)
            {
                Log.Error("unexpected", e);
                return Fallback(result, "Непредвиденная ошибка: " + e.Message, false);
            }
        }

        /// <summary>Дешёвая проверка установленных файлов по размеру; при расхождении — полная проверка.</summary>
        private bool QuickCheckInstalled()
        {
            Manifest installed = state.ReadInstalled();
            if (installed == null)
            {
                return true;  // нет сведений об установленных файлах — проверять нечего
            }
            foreach (ManifestEntry entry in installed.Files)
            {
                FileInfo info = new FileInfo(Manifest.ToLocal(opts.GameDir, entry.Path));
                if (!info.Exists || info.Length != entry.Size)
                {
                    Log.Warn("quick check: " + entry.Path + (info.Exists ? " size " + info.Length + " != " + entry.Size : " missing") + " — repairing");
                    return false;
                }
            }
            return true;
        }

        /// <summary>Сервер недоступен (нет интернета / нет CDN): играть установленное или объяснить, что делать.</summary>
        private UpdateResult Fallback(UpdateResult result, string reason, bool offline)
        {
            // Re-read because RecoverInterrupted may have deleted the version file after a run
            // started.
            string local = state.ReadVersion();
            result.LocalVersion = local;
            if (brokenInstall)
            {
                result.Outcome = Outcome.Blocked;
                result.Message = reason + "\nФайлы игры могли повредиться — нажмите «Повторить» или переустановите игру.";
                return result;
            }
            if (local == null || !File.Exists(GameExePath))
            {
                result.Outcome = Outcome.Blocked;
                result.Message = "Игра ещё не установлена, а скачать её не получилось: " + reason + (reason.EndsWith(".") ? "" : ".");
                return result;
            }
            // The minimum version is only queried here, after updating failed. A null from
            // TryGetMinVersion means no minimum is enforced.
            string min = TryGetMinVersion();
            // Example: local 1.2.0 with server minimum 1.3.0 gives Blocked. Local 1.3.0 passes
            // this check and falls through to a playable outcome.
            if (min != null && SemVer.Compare(local, min) < 0)
            {
                result.Outcome = Outcome.Blocked;
                result.Message = "Для игры нужна версия " + min + " или новее (у вас " + local + "), а обновить не получилось: " + reason
                                 + "\nПроверьте интернет и нажмите «Повторить».";
                return result;
            }
            result.Outcome = offline ? Outcome.OfflinePlayable : Outcome.FailedPlayable;
            // For offline reasons, the first letter is uppercased and a period is appended so the
            // reason reads as a sentence. Other failures are prefixed with a "could not update"
            // phrase instead.
            result.Message = (offline ? char.ToUpperInvariant(reason[0]) + reason.Substring(1) + "." : "Не удалось обновить: " + reason) + "\nМожно играть в установленную версию " + local + ".";
            return result;
        }

        /// <summary>Возвращает min поддерживаемой версии с сервера или null, если оно недоступно.</summary>
        private string TryGetMinVersion()
        {
            if (opts.ApiVersionUrl == null)
            {
                return null;
            }
            try
            {
                Dictionary<string, object> root = Json.ParseObject(Net.GetString(opts.ApiVersionUrl, 64 * 1024));
                string min = Json.GetString(root, "min");
                Log.Info("/v1/version min=" + (min ?? "-") + " latest=" + (Json.GetString(root, "latest") ?? "-"));
                return SemVer.IsValid(min) ? min : null;
            }
            catch (Exception e)
            {
                Log.Warn("/v1/version: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Rejects a manifest whose version differs from latest.json or that lacks the game
        /// executable. It then turns FilesUrl into an absolute base URL for blob downloads.
        /// </summary>
        private Manifest FetchManifest(LatestInfo latest)
        {
            Manifest manifest = Manifest.Parse(Net.GetString(latest.Manifest, 16 * 1024 * 1024));
            if (manifest.Version == null || SemVer.Compare(manifest.Version, latest.Version) != 0)
            {
                throw new UpdateException("Манифест версии " + (manifest.Version ?? "?") + " не совпадает с latest.json (" + latest.Version + ")");
            }
            if (manifest.Find("RalteVio.exe") == null)
            {
                throw new UpdateException("В манифесте нет RalteVio.exe");
            }
            // An empty FilesUrl falls back to "../files/". Either value is resolved against the
            // manifest URL, so relative values are relative to the manifest's location.
            manifest.FilesUrl = Net.Resolve(latest.Manifest, string.IsNullOrEmpty(manifest.FilesUrl) ? "../files/" : manifest.FilesUrl).ToString();
            // The trailing slash matters: Download builds blob URLs with new Uri(baseUri, sha),
            // which replaces the last path segment of a base that does not end in "/".
            if (!manifest.FilesUrl.EndsWith("/", StringComparison.Ordinal))
            {
                manifest.FilesUrl += "/";
            }
            return manifest;
        }

        /// <summary>
        /// Produced by MakePlan. CheckDiskSpace reads RawBytes and MaxGz. Download reads Downloads,
        /// Gz, Names and DownloadBytes. Apply and Commit read Changed and Deletions. Blob tables
        /// are keyed by content hash, so two paths with identical content are downloaded once.
        /// </summary>
        private sealed class Plan
        {
            public readonly List<ManifestEntry> Changed = new List<ManifestEntry>();      // превратить локальное в файл манифеста
            public readonly Dictionary<string, long> Downloads = new Dictionary<string, long>(StringComparer.Ordinal);   // sha256 блоба (то, что качается) → его размер
            public readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);   // sha256 блоба → относительный путь (для сообщений)
            public readonly List<string> Deletions = new List<string>();                  // относительные пути
            public readonly Dictionary<string, long> Gz = new Dictionary<string, long>(StringComparer.Ordinal);          // sha256 блоба → размер .gz (выгоднее размера файла)
            /// <summary>
            /// The bytes actually transferred, counting the .gz size where one is used and the raw
            /// size otherwise.
            /// </summary>
            public long DownloadBytes;
            public long RawBytes;                                                          // суммарный размер файлов после распаковки (для проверки диска)
            /// <summary>
            /// The largest single .gz chosen for download, added to RawBytes for the disk-space
            /// check.
            /// </summary>
            public long MaxGz;
        }

        /// <summary>
        /// Sorts each manifest file into one of three tiers. A missing file or a size mismatch is
        /// marked changed without reading it. A file whose size and modification time match the
        /// installed record has its recorded hash trusted. Every other file is hashed and compared.
        /// Old files to delete come from the previous installed manifest.
        /// </summary>
        private Plan MakePlan(Manifest manifest)
        {
            Plan plan = new Plan();
            Manifest installed = state.ReadInstalled();
            List<KeyValuePair<ManifestEntry, FileInfo>> verify = new List<KeyValuePair<ManifestEntry, FileInfo>>();
            long hashTotal = 0;

            foreach (ManifestEntry entry in manifest.Files)
            {
                FileInfo info = new FileInfo(Manifest.ToLocal(opts.GameDir, entry.Path));
                // A size difference alone proves the content differs, so no hashing is needed.
                if (!info.Exists || info.Length != entry.Size)
                {
                    plan.Changed.Add(entry);
                    continue;
                }
                ManifestEntry prev = installed != null ? installed.Find(entry.Path) : null;
                // The recorded hash is trusted only with a non-zero stored mtime, an equal size
                // and equal write ticks. Repair mode never trusts it and always hashes.
                if (!opts.Repair && prev != null && prev.MTime != 0 && prev.Size == info.Length && prev.MTime == info.LastWriteTimeUtc.Ticks)
                {
                    // Example: the installed record has hash A, the file is untouched, and the
                    // manifest now has hash B. The file is marked changed without being read.
                    if (prev.Sha256 != entry.Sha256)
                    {
                        plan.Changed.Add(entry);        // файл не трогали, а версия новая (защита вручную заменённого файла — в repair)
                    }
                    continue;
                }
                verify.Add(new KeyValuePair<ManifestEntry, FileInfo>(entry, info));
                // hashTotal sums only the files queued for hashing, so the progress bar reaches 1
                // exactly when the last of them is done.
                hashTotal += info.Length;
            }

            if (verify.Count > 0)
            {
                ui.Status(opts.Repair ? "Проверяем файлы игры…" : "Сравниваем файлы игры…");
                long hashed = 0;
                long lastReport = 0;
                foreach (var pair in verify)
                {
                    if (canceled)
                    {
                        throw new OperationCanceledException();
                    }
                    string sha;
                    try
                    {
                        // The callback receives byte counts per chunk. The UI is refreshed after
                        // each 8 MiB or when hashing reaches the total.
                        sha = Hashing.FileSha256(pair.Value.FullName, delegate(long n)
                        {
                            hashed += n;
                            if (hashed - lastReport > 8 * 1024 * 1024 || hashed == hashTotal)
                            {
                                lastReport = hashed;
                                ui.Progress(hashTotal > 0 ? (double)hashed / hashTotal : 1);
                                ui.Detail(Fs.FormatMb(hashed) + " из " + Fs.FormatMb(hashTotal));
                            }
                        });
                    }
                    catch (IOException e)
                    {
                        Log.Warn("hash " + pair.Key.Path + ": " + e.Message);
                        // An unreadable file gets a null hash, so the comparison below schedules
                        // it for replacement rather than failing the whole plan.
                        sha = null;
                    }
                    if (sha != pair.Key.Sha256)
                    {
                        plan.Changed.Add(pair.Key);
                    }
                }
            }

            // Drops the launcher only when a launcher file already exists locally. A missing
            // launcher is still installed from the older manifest.
            if (keepNewerLauncher && plan.Changed.RemoveAll(delegate(ManifestEntry e) { return IsLauncherPath(e.Path) && File.Exists(Manifest.ToLocal(opts.GameDir, e.Path)); }) > 0)
            {
                // манифест старее запущенного лаунчера: установленный лаунчер не заменяем более старым
                Log.Warn("manifest has an older launcher than " + LauncherInfo.Version + " — keeping the installed one");
            }

            // Builds the download list once per distinct hash, keeping the first path for
            // messages. The .gz is used only when it is smaller than the raw file and NoGz is off.
            // Example: a 10 MB file with a 3 MB .gz adds 3 MB to DownloadBytes and 10 MB to
            // RawBytes, and raises MaxGz to at least 3 MB.
            foreach (ManifestEntry entry in plan.Changed)
            {
                if (!plan.Downloads.ContainsKey(entry.Sha256))
                {
                    plan.Downloads[entry.Sha256] = entry.Size;
                    plan.Names[entry.Sha256] = entry.Path;
                    plan.RawBytes += entry.Size;
                    if (entry.GzSize > 0 && entry.GzSize < entry.Size && !opts.NoGz)
                    {
                        plan.Gz[entry.Sha256] = entry.GzSize;
                        plan.DownloadBytes += entry.GzSize;
                        if (entry.GzSize > plan.MaxGz)
                        {
                            plan.MaxGz = entry.GzSize;
                        }
                    }
                    else
                    {
                        plan.DownloadBytes += entry.Size;
                    }
                }
            }
            // Only files listed in the previous installed manifest, absent from the new one and
            // still present on disk are deleted. Without an installed manifest nothing is deleted,
            // and files the launcher never recorded are never touched.
            if (installed != null)
            {
                foreach (ManifestEntry old in installed.Files)
                {
                    if (manifest.Find(old.Path) == null && File.Exists(Manifest.ToLocal(opts.GameDir, old.Path)))
                    {
                        plan.Deletions.Add(old.Path);
                    }
                }
            }
            return plan;
        }

        /// <summary>
        /// Requires the requested bytes plus a 64 MiB margin. Any failure other than a shortage is
        /// only logged, so an unreadable drive does not block the update.
        /// </summary>
        private void CheckDiskSpace(long bytes)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(opts.GameDir));
                // Without a path root there is no drive to query, so the check is skipped.
                if (string.IsNullOrEmpty(root))
                {
                    return;
                }
                DriveInfo drive = new DriveInfo(root);
                long need = bytes + 64 * 1024 * 1024;
                // A drive that is not ready skips the check rather than failing it.
                if (drive.IsReady && drive.AvailableFreeSpace < need)
                {
                    throw new UpdateException("Мало места на диске " + root + ": нужно " + Fs.FormatMb(need) + ", свободно " + Fs.FormatMb(drive.AvailableFreeSpace));
                }
            }
            catch (UpdateException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Warn("disk space check: " + e.Message);
            }
        }

        private void Download(Manifest manifest, Plan plan, UpdateResult result)
        {
            Directory.CreateDirectory(state.StagingDir);
            // остатки, не нужные этому обновлению, чистим
            foreach (string leftover in Directory.GetFiles(state.StagingDir))
            {
                // Leftover names are reduced to a blob hash by stripping ".part" and then ".gz".
                // For example, "<sha>.gz.part" becomes "<sha>", so partial downloads of blobs
                // still in the plan survive and can resume. ".tmp" files get an empty name and are
                // always removed.
                string name = Path.GetFileName(leftover);
                if (name.EndsWith(".part", StringComparison.Ordinal))
                {
                    name = name.Substring(0, name.Length - 5);
                }
                if (name.EndsWith(".gz", StringComparison.Ordinal))
                {
                    name = name.Substring(0, name.Length - 3);
                }
                if (name.EndsWith(".tmp", StringComparison.Ordinal))
                {
                    name = string.Empty;
                }
                if (!plan.Downloads.ContainsKey(name))
                {
                    try { File.Delete(leftover); } catch (Exception) { }
                }
            }

            Uri baseUri = new Uri(manifest.FilesUrl);
            // Starts at the planned size and grows whenever a compressed blob falls back to its
            // raw form.
            long total = plan.DownloadBytes;
            long done = 0;
            int index = 0;
            Stopwatch watch = Stopwatch.StartNew();
            // Counts only bytes transferred in this session, so resumed parts do not inflate the
            // speed shown.
            long sessionBytes = 0;
            string phase = (opts.Repair ? "Восстанавливаем файлы " : (result.LocalVersion == null ? "Скачиваем игру " : "Скачиваем обновление ")) + manifest.Version;
            foreach (KeyValuePair<string, long> item in plan.Downloads)
            {
                index++;
                string sha = item.Key;
                long rawSize = item.Value;
                long gzSize;
                if (!plan.Gz.TryGetValue(sha, out gzSize))
                {
                    gzSize = 0;
                }
                string staged = Path.Combine(state.StagingDir, sha);
                ui.Status(phase + "…");

                // уже скачано в прошлый раз — проверить и не качать повторно
                if (File.Exists(staged))
                {
                    // A staged blob is reused only if hashing it gives its own name. Its size then
                    // counts as done, and a mismatching file is deleted and fetched again.
                    string existing = null;
                    try { existing = Hashing.FileSha256(staged, null); } catch (IOException) { }
                    if (existing == sha)
                    {
                        done += gzSize > 0 ? gzSize : rawSize;
                        Log.Info("staging reuse " + sha + " (" + plan.Names[sha] + ")");
                        continue;
                    }
                    try { File.Delete(staged); } catch (Exception) { }
                }

                // Falls back to false at most once per blob and stays false for the retries that
                // follow.
                bool usingGz = gzSize > 0;
                int attempt = 1;
                while (true)
                {
                    if (canceled)
                    {
                        throw new OperationCanceledException();
                    }
                    long fileDone = 0;
                    // For .gz this is the compressed size. The unpacked size is enforced
                    // separately by Unpack.
                    long expected = usingGz ? gzSize : rawSize;
                    // Writing to a .part name keeps incomplete data out of the reuse check above.
                    // The leftover cleanup keeps such parts, so a retry or a later run can resume
                    // them.
                    string target = usingGz ? staged + ".gz.part" : staged + ".part";
                    Uri source = usingGz ? new Uri(baseUri, sha + ".gz") : new Uri(baseUri, sha);
                    try
                    {
                        // DownloadFile returns the hash of the bytes it received. For .gz that is
                        // the hash of the compressed data, so it is replaced below by Unpack's
                        // hash of the decompressed content, which is what the blob name describes.
                        string gotSha = Net.DownloadFile(source, target, expected, delegate(long n)
                        {
                            fileDone += n;
                            sessionBytes += n;
                            ReportDownload(done + fileDone, total, sessionBytes, watch);
                        }, IsCanceled, delegate(long resumedBytes)
                        {
                            // докачка с места обрыва: показать уже имеющуюся часть, в скорость не входит
                            fileDone += resumedBytes;
                            ReportDownload(done + fileDone, total, sessionBytes, watch);
                        });
                        if (usingGz)
                        {
                            gotSha = Unpack(target, staged + ".tmp", rawSize);
                        }
                        // A mismatch raises BadDataException. For .gz this switches to the raw
                        // blob. For a raw download it deletes the .part so the next attempt starts
                        // from zero.
                        if (gotSha != sha)
                        {
                            Log.Warn("sha mismatch " + plan.Names[sha] + (usingGz ? " (gz)" : string.Empty) + ": expected " + sha + " got " + gotSha);
                            throw new BadDataException("файл пришёл повреждённым (контрольная сумма не совпала)");
                        }
                        if (usingGz)
                        {
                            // The unpacked .tmp becomes the staged blob, and the compressed part
                            // is no longer needed.
                            File.Move(staged + ".tmp", staged);
                            TryDelete(target);
                        }
                        else
                        {
                            File.Move(target, staged);
                        }
                        done += expected;
                        result.DownloadedFiles++;
                        result.DownloadedBytes += expected;
                        Log.Info("downloaded " + plan.Names[sha] + " " + expected + " bytes" + (usingGz ? " (gz, unpacked " + rawSize + ")" : string.Empty));
                        break;
                    }
                    catch (UpdateException e)
                    {
                        // Falls back when the compressed data is bad or the server answers 404,
                        // 410 or 403 for the .gz. Example: a 10 MB file with a 3 MB .gz raises
                        // total by 7 MB.
                        if (usingGz && (e is BadDataException || IsMissingOnServer(e)))
                        {
                            // сжатой копии блоба нет на сервере (старая выкладка или сжатие не помогло) — качаем как есть
                            Log.Warn("gz " + plan.Names[sha] + ": " + e.Message + " — downloading the uncompressed file");
                            TryDelete(target);
                            TryDelete(staged + ".tmp");
                            usingGz = false;
                            total += rawSize - gzSize;
                            // Set to 0 because the increment at the end of the loop makes it 1,
                            // giving the raw download its full number of attempts.
                            attempt = 0;
                        }
                        else
                        {
                            // For other errors the .part is kept, unless its data was bad, so the
                            // next attempt resumes. The wait grows as 1 s times the attempt
                            // number. For example, with DownloadAttempts 3 it waits 1 s and 2 s,
                            // then gives up with the file name in the message.
                            if (e is BadDataException)
                            {
                                TryDelete(target);
                            }
                            TryDelete(staged + ".tmp");
                            Log.Warn("download " + plan.Names[sha] + " attempt " + attempt + ": " + e.Message);
                            if (attempt >= opts.DownloadAttempts)
                            {
                                throw new UpdateException("Не удалось скачать " + plan.Names[sha] + ": " + e.Message, e);
                            }
                            ui.Detail("Повторяем (" + e.Message + ")…");
                            Net.Sleep(1000 * attempt, IsCanceled);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    attempt++;
                }
            }
            ui.Progress(1);
            ui.Transfer(-1, -1, 0, -1);
        }

        /// <summary>
        /// Counts 403 along with 404 and 410 as meaning no compressed copy is available, which
        /// triggers the raw fallback.
        /// </summary>
        private static bool IsMissingOnServer(UpdateException e)
        {
            HttpStatusException status = e as HttpStatusException;
            return status != null && (status.Status == 404 || status.Status == 410 || status.Status == 403);
        }

        /// <summary>Распаковать .gz в dest (с проверкой SHA256 и размера) и вернуть его sha256.</summary>
        private static string Unpack(string gzPath, string dest, long expectedSize)
        {
            // Decoding errors become BadDataException, which lets Download fall back to the raw
            // blob. Disk and access errors become a plain UpdateException, which goes through the
            // normal retry path.
            try
            {
                using (FileStream reader = new FileStream(gzPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
                using (GZipStream gz = new GZipStream(reader, CompressionMode.Decompress))
                using (FileStream writer = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                using (SHA256 sha = Hashing.Create())
                {
                    byte[] buffer = new byte[64 * 1024];
                    long written = 0;
                    while (true)
                    {
                        int read;
                        try
                        {
                            read = gz.Read(buffer, 0, buffer.Length);
                        }
                        catch (InvalidDataException e)
                        {
                            throw new BadDataException("сжатый файл повреждён (" + e.Message + ")");
                        }
                        catch (IOException e)
                        {
                            throw new BadDataException("сжатый файл повреждён (" + e.Message + ")");
                        }
                        if (read <= 0)
                        {
                            break;
                        }
                        written += read;
                        // The size limit is checked before writing, so oversized output stops at
                        // the chunk that crosses it. Example: with 1000 expected bytes and 1050
                        // produced, it throws at the crossing chunk, and the excess never reaches
                        // disk.
                        if (written > expectedSize)
                        {
                            throw new BadDataException("распакованный файл больше ожидаемого");
                        }
                        writer.Write(buffer, 0, read);
                        // The hash is built from the same bytes written to dest, so the returned
                        // value describes the file on disk.
                        sha.TransformBlock(buffer, 0, read, null, 0);
                    }
                    // An empty final block completes the hash after the stream has ended.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // Catches output shorter than expected, which the in-loop check cannot see.
                    if (written != expectedSize)
                    {
                        throw new BadDataException("распакованный файл не того размера (" + written + " из " + expectedSize + " байт)");
                    }
                    // Forces the data to disk before Download moves the .tmp into staging.
                    writer.Flush(true);
                    return Hashing.ToHex(sha.Hash);
                }
            }
            catch (UpdateException)
            {
                throw;
            }
            catch (InvalidDataException e)
            {
                throw new BadDataException("сжатый файл повреждён (" + e.Message + ")");
            }
            catch (IOException e)
            {
                throw new UpdateException("Ошибка диска при распаковке: " + e.Message, e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UpdateException("Ошибка диска при распаковке: " + e.Message, e);
            }
        }

        /// <summary>
        /// Refreshes at most once per 150 ms unless done has reached total. Speed is measured over
        /// a sliding window of samples no older than six seconds, keeping at least two.
        /// </summary>
        private void ReportDownload(long done, long total, long sessionBytes, Stopwatch watch)
        {
            long elapsedMs = watch.ElapsedMilliseconds;
            if (elapsedMs - lastUiMs < 150 && done < total)
            {
                return;  // не дёргать потоки окна чаще ~7 раз в секунду
            }
            lastUiMs = elapsedMs;
            speedSamples.Enqueue(new KeyValuePair<long, long>(elapsedMs, sessionBytes));
            // Example: the oldest kept sample is at 4000 ms with 2 MB and now is 10000 ms with 8
            // MB. That gives 6 MB over 6 s, or 1 MB/s.
            while (speedSamples.Count > 2 && elapsedMs - speedSamples.Peek().Key > 6000)
            {
                speedSamples.Dequeue();
            }
            KeyValuePair<long, long> first = speedSamples.Peek();
            double seconds = (elapsedMs - first.Key) / 1000.0;
            double speed = seconds >= 1 ? (sessionBytes - first.Value) / seconds : 0;
            // When the window is shorter than a second or shows no gain, the whole-session average
            // is used instead.
            if (speed <= 0 && elapsedMs > 1000)
            {
                speed = sessionBytes / (elapsedMs / 1000.0);   // одна длинная выборка: среднее за всё время
            }
            ui.Progress(total > 0 ? (double)done / total : 1);
            // The remaining time is computed only above 1 KiB/s. Example: 100 MB left at 1 MB/s
            // gives 100 s, which FormatTime shows as "~2 мин".
            double eta = speed > 1024 ? (total - done) / speed : -1;
            // Speed and remaining time are withheld during the first second, when too few bytes
            // give unreliable numbers.
            ui.Transfer(done, total, speed > 1024 && elapsedMs > 1000 ? speed : 0, elapsedMs > 1000 ? eta : -1);
            string detail = Fs.FormatMb(done) + " из " + Fs.FormatMb(total);
            if (speed > 1024 && elapsedMs > 1000)
            {
                detail += " · " + Fs.FormatMb((long)speed) + "/с";
                if (eta >= 1)
                {
                    detail += " · осталось " + FormatTime(eta);
                }
            }
            ui.Detail(detail);
        }

        /// <summary>«15 с», «12 мин», «1 ч 5 мин» — для строки про оставшееся время.</summary>
        public static string FormatTime(double seconds)
        {
            if (seconds < 60)
            {
                return "~" + (int)Math.Ceiling(seconds) + " с";
            }
            if (seconds < 3600)
            {
                return "~" + (int)Math.Ceiling(seconds / 60) + " мин";
            }
            return "~" + (int)(seconds / 3600) + " ч " + (int)(seconds % 3600 / 60) + " мин";
        }

        /// <summary>
        /// Waits in two stages. It first waits up to 60 s for the process given by WaitPid, then
        /// polls GameFiles.GameRunning once per second until WaitGameSeconds pass.
        /// </summary>
        private void WaitGameClosed()
        {
            if (opts.WaitPid > 0)
            {
                try
                {
                    using (Process process = Process.GetProcessById(opts.WaitPid))
                    {
                        ui.Status("Ждём, пока игра закроется…");
                        Log.Info("waiting for pid " + opts.WaitPid);
                        // A timeout is only logged. The polling loop below makes the final
                        // decision.
                        if (!process.WaitForExit(60000))
                        {
                            Log.Warn("pid " + opts.WaitPid + " still running");
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // процесс уже завершился
                }
                catch (Exception e)
                {
                    Log.Warn("wait pid: " + e.Message);
                }
            }
            // The deadline starts after the pid wait, so the two waits add up.
            DateTime deadline = DateTime.UtcNow.AddSeconds(opts.WaitGameSeconds);
            bool warned = false;
            while (GameRunning())
            {
                if (!warned)
                {
                    ui.Status("Закройте игру, чтобы установить обновление");
                    ui.Detail("RalteVio сейчас запущена");
                    Log.Info("game is running, waiting");
                    warned = true;
                }
                if (DateTime.UtcNow > deadline)
                {
                    throw new UpdateException("Игра запущена — закройте её и нажмите «Повторить»");
                }
                // Sleeping through Net.Sleep with IsCanceled lets Cancel end the wait.
                Net.Sleep(1000, IsCanceled);
            }
        }

        private bool GameRunning()
        {
            return GameFiles.GameRunning(opts.GameDir);
        }

        /// <summary>
        /// Turns the plan into ordered operations: adds and replaces first, deletions last. It
        /// writes the journal before touching any file and moves each existing target into a
        /// per-apply backup folder. On any error it rolls back and reports whether the old state
        /// was restored.
        /// </summary>
        private void Apply(Manifest manifest, Plan plan)
        {
            ui.Busy(true);
            try
            {
                ui.Status("Устанавливаем обновление " + manifest.Version + "…");
                ui.Detail("Не выключайте компьютер");
                List<Op> ops = new List<Op>();
                foreach (ManifestEntry entry in plan.Changed)
                {
                    // Decided now: a replace backs up the existing file, and an add is undone by
                    // Rollback removing the new file.
                    bool exists = File.Exists(Manifest.ToLocal(opts.GameDir, entry.Path));
                    ops.Add(new Op { Path = entry.Path, Kind = exists ? OpReplace : OpAdd, Sha = entry.Sha256 });
                }
                foreach (string path in plan.Deletions)
                {
                    ops.Add(new Op { Path = path, Kind = OpDelete });
                }

                // Ticks give each apply its own folder under BackupDir. The journal records that
                // folder so recovery knows where the backups are.
                string backupRoot = Path.Combine(state.BackupDir, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                // Written atomically before the first move. A crash at any later point then leaves
                // a journal that RecoverInterrupted can undo.
                WriteJournal(manifest.Version, backupRoot, ops);
                Log.Info("apply " + ops.Count + " ops, backup " + backupRoot);

                // блоб → индекс последней операции, которой он нужен: на ней его перемещают, до неё — копируют
                Dictionary<string, int> lastUse = new Dictionary<string, int>(StringComparer.Ordinal);
                // Example: if blob X serves paths at operations 0 and 3, operation 0 copies it and
                // operation 3 moves it. This keeps the staged file available until its last use.
                for (int i = 0; i < ops.Count; i++)
                {
                    if (ops[i].Sha != null)
                    {
                        lastUse[ops[i].Sha] = i;
                    }
                }
                int done = 0;
                try
                {
                    for (int i = 0; i < ops.Count; i++)
                    {
                        Op op = ops[i];
                        // Test hooks are disabled when negative. One throws to exercise rollback,
                        // and the other exits the process with code 99 to exercise journal
                        // recovery on the next start.
                        if (opts.TestFailApplyAfter >= 0 && done == opts.TestFailApplyAfter)
                        {
                            throw new IOException("тестовый сбой применения после " + done + " операций");
                        }
                        if (opts.TestCrashApplyAfter >= 0 && done == opts.TestCrashApplyAfter)
                        {
                            Log.Warn("test crash after " + done + " ops");
                            Environment.Exit(99);
                        }
                        string local = Manifest.ToLocal(opts.GameDir, op.Path);
                        // Replace and delete operations move an existing file into the backup tree
                        // under the same relative path. A file already missing is skipped, so
                        // Rollback finds no backup for it and leaves that path alone.
                        if (op.Kind != OpAdd && File.Exists(local))
                        {
                            string backup = Manifest.ToLocal(backupRoot, op.Path);
                            Directory.CreateDirectory(Path.GetDirectoryName(backup));
                            Fs.ClearReadOnly(local);
                            Fs.Retry(delegate { File.Move(local, backup); });
                        }
                        if (op.Kind != OpDelete)
                        {
                            string dir = Path.GetDirectoryName(local);
                            if (!string.IsNullOrEmpty(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }
                            string staged = Path.Combine(state.StagingDir, op.Sha);
                            if (lastUse[op.Sha] == i)
                            {
                                Fs.Retry(delegate { File.Move(staged, local); });
                            }
                            else
                            {
                                Fs.Retry(delegate { File.Copy(staged, local, true); });
                            }
                        }
                        done++;
                        ui.Progress((double)done / ops.Count);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("apply failed after " + done + " ops", e);
                    // After a full rollback the journal and backups are removed and the error says
                    // everything was restored. Otherwise both are kept and brokenInstall is set,
                    // so Fallback blocks play and the next run's RecoverInterrupted retries the
                    // rollback.
                    if (Rollback(backupRoot, ops))
                    {
                        TryDelete(state.JournalPath);
                        Fs.TryDeleteDirectory(state.BackupDir);
                        string hint = e is UnauthorizedAccessException || e is IOException ? " (файл занят или нет доступа — закройте игру)" : string.Empty;
                        throw new UpdateException("Не удалось установить обновление" + hint + ": " + e.Message + ". Всё возвращено как было.", e);
                    }
                    brokenInstall = true;
                    throw new UpdateException("Не удалось установить обновление и вернуть прежние файлы: " + e.Message, e);
                }

                // Empty folders are pruned up to the game directory only after every operation
                // succeeded, so a rollback never needs them recreated.
                foreach (string path in plan.Deletions)
                {
                    Fs.PruneEmptyDirs(Path.GetDirectoryName(Manifest.ToLocal(opts.GameDir, path)), opts.GameDir);
                }
                Commit(manifest, plan);
            }
            finally
            {
                ui.Busy(false);
            }
        }

        /// <summary>
        /// Deletes the journal first, since from here on the new files stand. It then records each
        /// file's current modification time in the installed manifest so the next MakePlan can skip
        /// hashing. Version, backups and staging are handled last.
        /// </summary>
        private void Commit(Manifest manifest, Plan plan)
        {
            TryDelete(state.JournalPath);
            Manifest installed = new Manifest();
            installed.Version = manifest.Version;
            installed.Exe = manifest.Exe;
            // Blob locations are a download detail, so the stored manifest does not keep them.
            installed.FilesUrl = null;
            foreach (ManifestEntry entry in manifest.Files)
            {
                string local = Manifest.ToLocal(opts.GameDir, entry.Path);
                // MTimeOf must yield the same value MakePlan compares with LastWriteTimeUtc.Ticks.
                // Otherwise every file would be rehashed on the next run.
                ManifestEntry localEntry = new ManifestEntry { Path = entry.Path, Size = entry.Size, Sha256 = entry.Sha256, MTime = LocalState.MTimeOf(local) };
                if (keepNewerLauncher && IsLauncherPath(entry.Path))
                {
                    // оставленный более новый лаунчер: записать его фактический размер и хэш
                    try
                    {
                        FileInfo info = new FileInfo(local);
                        // The kept launcher is rehashed only when its size differs from the
                        // manifest entry. Otherwise the manifest's size and hash are recorded as
                        // they are.
                        if (info.Exists && info.Length != entry.Size)
                        {
                            localEntry.Size = info.Length;
                            localEntry.Sha256 = Hashing.FileSha256(local, null);
                        }
                    }
                    catch (IOException) { }
                }
                installed.Files.Add(localEntry);
            }
            state.WriteInstalled(installed);
            state.WriteVersion(manifest.Version);
            Log.Info("committed version " + manifest.Version);
            Fs.TryDeleteDirectory(state.BackupDir);
            Fs.TryDeleteDirectory(state.StagingDir);
        }

        /// <summary>
        /// One journal operation. Sha is null for deletions and names the staged blob for adds and
        /// replaces.
        /// </summary>
        private sealed class Op
        {
            public string Path;
            public string Kind;
            public string Sha;
        }

        /// <summary>
        /// Stores "to", "backup" and an ordered "ops" list of path, kind and optional sha256.
        /// RecoverInterrupted reads "backup" and "ops" back.
        /// </summary>
        private void WriteJournal(string version, string backupRoot, List<Op> ops)
        {
            List<object> list = new List<object>();
            foreach (Op op in ops)
            {
                OrderedJsonObject o = new OrderedJsonObject();
                o.Add("path", op.Path);
                o.Add("kind", op.Kind);
                if (op.Sha != null)
                {
                    o.Add("sha256", op.Sha);
                }
                list.Add(o);
            }
            OrderedJsonObject root = new OrderedJsonObject();
            root.Add("to", version);
            root.Add("backup", backupRoot);
            root.Add("ops", list);
            Fs.WriteAllTextAtomic(state.JournalPath, Json.Write(root, true));
        }

        /// <summary>Вернуть затронутые файлы из бэкапа, новые удалить. false — откатилось не всё.</summary>
        private bool Rollback(string backupRoot, List<Op> ops)
        {
            ui.Status("Возвращаем прежние файлы…");
            bool ok = true;
            for (int i = ops.Count - 1; i >= 0; i--)
            {
                Op op = ops[i];
                string local = Manifest.ToLocal(opts.GameDir, op.Path);
                try
                {
                    // An added file is removed and its now-empty folders pruned, since nothing
                    // existed there before.
                    if (op.Kind == OpAdd)
                    {
                        if (File.Exists(local))
                        {
                            RemoveNewFile(local, op.Sha);
                        }
                        Fs.PruneEmptyDirs(Path.GetDirectoryName(local), opts.GameDir);
                    }
                    else
                    {
                        string backup = Manifest.ToLocal(backupRoot, op.Path);
                        // A backup is moved back only if it exists. Any new file occupying the
                        // path is cleared first, and for deletions, whose Sha is null, it is
                        // simply deleted.
                        if (File.Exists(backup))
                        {
                            if (File.Exists(local))
                            {
                                RemoveNewFile(local, op.Kind == OpReplace ? op.Sha : null);
                            }
                            Directory.CreateDirectory(Path.GetDirectoryName(local));
                            Fs.Retry(delegate { File.Move(backup, local); });
                        }
                    }
                }
                catch (Exception e)
                {
                    ok = false;
                    Log.Error("rollback " + op.Path, e);
                }
            }
            Log.Info(ok ? "rollback ok" : "rollback INCOMPLETE");
            return ok;
        }

        /// <summary>Файл, добавленный обновлением, удалить, но блоб (sha = имя стейджинга) убрать в стейджинг — ещё пригодится.</summary>
        private void RemoveNewFile(string local, string sha)
        {
            Fs.ClearReadOnly(local);
            if (sha != null)
            {
                string staged = Path.Combine(state.StagingDir, sha);
                try
                {
                    if (!File.Exists(staged))
                    {
                        Directory.CreateDirectory(state.StagingDir);
                        File.Move(local, staged);
                        return;
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("rollback keep staged " + sha + ": " + e.Message);
                }
            }
            File.Delete(local);
        }

        /// <summary>
        /// Parses the journal, normalizing paths and dropping values that are not SHA-256 hashes.
        /// It rolls back using the recorded backup folder. If reading or rolling back throws, it
        /// discards the journal and the stored version and installed manifest, so the next plan
        /// hashes every file.
        /// </summary>
        private void RecoverInterrupted()
        {
            if (!File.Exists(state.JournalPath))
            {
                return;
            }
            Log.Warn("found journal — previous update was interrupted, rolling back");
            try
            {
                Dictionary<string, object> root = Json.ParseObject(File.ReadAllText(state.JournalPath));
                string backup = Json.GetString(root, "backup");
                List<Op> ops = new List<Op>();
                List<object> items = Json.GetArray(root, "ops");
                if (items != null)
                {
                    foreach (object item in items)
                    {
                        Dictionary<string, object> o = item as Dictionary<string, object>;
                        if (o != null)
                        {
                            string sha = Json.GetString(o, "sha256");
                            ops.Add(new Op { Path = Manifest.NormalizeRelative(Json.GetString(o, "path")), Kind = Json.GetString(o, "kind"), Sha = Hashing.IsSha256(sha) ? sha : null });
                        }
                    }
                }
                // The backup path must lie inside BackupDir, because Rollback moves files from
                // under it into the game directory.
                if (string.IsNullOrEmpty(backup) || !IsInside(backup, state.BackupDir))
                {
                    throw new UpdateException("журнал повреждён");
                }
                if (Rollback(backup, ops))
                {
                    TryDelete(state.JournalPath);
                    Fs.TryDeleteDirectory(state.BackupDir);
                }
                else
                {
                    brokenInstall = true;
                }
            }
            catch (Exception e)
            {
                Log.Error("journal recovery", e);
                TryDelete(state.JournalPath);
                brokenInstall = false;
                // Without an installed manifest and version, the fast path is off and MakePlan
                // trusts no recorded hash.
                TryDelete(state.InstalledPath);
                TryDelete(state.VersionPath);
            }
        }

        /// <summary>
        /// A backup folder without a journal is left over, since the journal is removed only after
        /// a commit or a full rollback. It also deletes SelfPath plus ".old" when SelfPath is set.
        /// </summary>
        private void CleanupLeftovers()
        {
            if (Directory.Exists(state.BackupDir) && !File.Exists(state.JournalPath))
            {
                Fs.TryDeleteDirectory(state.BackupDir);
            }
            if (!string.IsNullOrEmpty(opts.SelfPath))
            {
                TryDelete(opts.SelfPath + ".old");
            }
        }

        private static bool IsInside(string path, string root)
        {
            try
            {
                // A separator is appended to both paths so that a sibling such as "...\backup2"
                // does not match the root "...\backup". The comparison ignores case, and any path
                // error yields false.
                string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Swallows every error, so callers use it only where a leftover file does no harm to the
        /// outcome.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    Fs.ClearReadOnly(path);
                    File.Delete(path);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Путь относительно корня игры указывает на сам лаунчер.</summary>
        private static bool IsLauncherPath(string relative)
        {
            return string.Equals(relative, "RalteVioLauncher.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>В latest.json лаунчер старше запущенного: установленный лаунчер не заменяем более старым.</summary>
        private static bool IsLauncherDowngrade(LatestInfo latest)
        {
            // A missing or non-SemVer launcher_version yields false, so the installed launcher is
            // replaced as usual.
            return SemVer.IsValid(latest.LauncherVersion) && SemVer.Compare(latest.LauncherVersion, LauncherInfo.Version) < 0;
        }

        /// <summary>Лаунчер устарел (latest.json → min_launcher): скачать новый exe, подменить себя и перезапуститься.</summary>
        private UpdateResult SelfUpdate(UpdateResult result, LatestInfo latest)
        {
            Log.Info("self-update: launcher " + LauncherInfo.Version + " < min " + latest.MinLauncher);
            ui.Status("Обновляем лаунчер…");
            Manifest manifest = FetchManifest(latest);
            ManifestEntry entry = manifest.Find("RalteVioLauncher.exe");
            if (entry == null)
            {
                throw new UpdateException("В манифесте нет RalteVioLauncher.exe");
            }
            if (string.IsNullOrEmpty(opts.SelfPath))
            {
                throw new UpdateException("Не удалось определить путь лаунчера");
            }
            Directory.CreateDirectory(state.StagingDir);
            string file = Path.Combine(state.StagingDir, entry.Sha256);
            string part = file + ".part";
            // Always fetches the raw blob, never the .gz.
            Uri source = new Uri(new Uri(manifest.FilesUrl), entry.Sha256);
            int attempt = 1;
            while (true)
            {
                try
                {
                    if (Net.DownloadFile(source, part, entry.Size, null, IsCanceled) != entry.Sha256)
                    {
                        throw new UpdateException("лаунчер скачался повреждённым");
                    }
                    // A stale staged copy is removed so the move below can succeed.
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                    File.Move(part, file);
                    break;
                }
                catch (UpdateException e)
                {
                    TryDelete(part);
                    if (attempt >= opts.DownloadAttempts)
                    {
                        // After the last attempt the original exception is rethrown, keeping its
                        // message for the player.
                        throw;
                    }
                    Log.Warn("self-update attempt " + attempt + ": " + e.Message);
                    Net.Sleep(1000 * attempt, IsCanceled);
                }
                attempt++;
            }
            // Outcome RestartLauncher tells the caller to start the new executable. That restart
            // runs with AfterSelfUpdate set, which the check in Run relies on.
            SelfReplace.Replace(opts.SelfPath, file);
            result.Outcome = Outcome.RestartLauncher;
            result.Message = "Лаунчер обновлён — перезапускаем";
            return result;
        }
    }
}
