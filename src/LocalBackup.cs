/*
 * Keeps rolling local backups of the data directory and restores one at the next start. Create
 * snapshots each listed database with the SQLite online backup API and checks its integrity. It
 * then copies the listed plain files, adds a manifest, zips the work folder under a timestamped
 * name, and Prune trims old archives. A named mutex stops backups from overlapping, and
 * StartSchedule calls Create in the background once the newest archive is a day old. Restoring has
 * two steps: StageRestore checks an archive and extracts it into a pending folder, writing a ready
 * marker last; ApplyPendingRestore moves those files into place at startup.
 */
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 本机数据备份：每天一份完整快照，保留最近一周的每日版和一个月的每周版。
///
/// 跟 WebDAV 同步不是一回事：同步是为了让多台设备数据一致，会把删除也同步过去，
/// 而且它能同步的不包括整理、模型设置、外观这些本机状态。备份是为了东西删了、
/// 记录删了、本机坏了之后还能拿回来。
///
/// 安全关键在"快照"这一步：数据库用 SQLite 的在线备份接口拷一份，而不是把文件
/// 原地复制一遍。复制正在写的文件可能拿到一份对不上自己的残品——https://sqlite.org 提了。
/// 拷出来之后再做一次 integrity_check，坏了的备份比没有备份更糟，因为它会被当成真的保存下来。
/// </summary>
public static class LocalBackup
{
    /// <summary>
    /// Every new archive is named with this prefix, then the TimeFormat stamp, then Extension. List
    /// parses the stamp back out of the name, so if the format changes, existing archives drop out
    /// of listing and pruning.
    /// </summary>
    private const string Prefix = "OrchidNote-backup-";
    private const string Extension = ".zip";
    private const string TimeFormat = "yyyyMMdd-HHmmss";

    /// <summary>必须能放回原处的数据库。</summary>
    private static readonly string[] Databases = { "annotations.db", "learning.db" };

    /// <summary>
    /// 其他随用户操作写入的文件，原样拷进备份。想改备份范围就改这份清单。
    /// </summary>
    private static readonly string[] Files =
    {
        "settings.json",
        "pinned_items.json",
        "pinned_folders.json",
        "file_page_states.json",
        "file_browser_state.json",
        "file_browser_settings.txt",
        "learning-prompts.json",
        "学习计划.json",
        "device.dat",
    };

    /// <summary>
    /// Written into each archive. StageRestore refuses an archive without it, and ReadTime reads
    /// the creation time from it.
    /// </summary>
    private const string ManifestName = "manifest.json";

    /// <summary>认得的备份文件名前缀，旧前缀的老文件也兼容认得。</summary>
    private static readonly string[] Prefixes = { "OrchidNote-backup-", "Deft-backup-" };

    /// <summary>每日备份保留天数。</summary>
    private const int KeepDaily = 7;

    /// <summary>每周备份保留周数。</summary>
    private const int KeepWeekly = 4;

    /// <summary>
    /// StartSchedule checks once an hour, so a backup can start up to an hour after this interval
    /// has passed.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>
    /// The Local\ scope shares the mutex between processes in the same session, so two app windows
    /// cannot back up at the same time.
    /// </summary>
    private const string MutexName = @"Local\OrchidNote.LocalBackup";

    /// <summary>
    /// 恢复用的暂存目录。恢复必须在程序没打开数据库的时候做——所以不能当场替换，
    /// 先解到这里，下次启动时、任何数据库打开之前换过去。
    /// </summary>
    private static string PendingDir => Path.Combine(AppPaths.DataDir, "restore_pending");

    /// <summary>
    /// Serialized as JSON at the archive root. Files lists only the names actually copied, which
    /// can be fewer than Databases plus Files when some sources are missing.
    /// </summary>
    private sealed class Manifest
    {
        public DateTime CreatedAt { get; set; }
        public string? Label { get; set; }
        public string? AppVersion { get; set; }
        public List<string> Files { get; set; } = new();
    }

    public static string DefaultDirectory => Path.Combine(AppPaths.DataDir, "Backups");

    /// <summary>
    /// The setting is read again on each access. After the folder changes, archives in the old
    /// folder are no longer listed or pruned.
    /// </summary>
    public static string Directory => ResolveDirectory(SettingsManager.Instance.BackupDirectory);

    private static string ResolveDirectory(string? setting)
        => string.IsNullOrWhiteSpace(setting) ? DefaultDirectory : setting;

    /// <summary>所有备份，最新的在前。</summary>
    public static List<(string Path, DateTime At)> List() => List(Directory);

    /// <summary>
    /// Collects archives under each known prefix. A name whose remainder does not parse exactly as
    /// TimeFormat is skipped, so other zips in the folder are ignored. The time comes from the file
    /// name, not from file timestamps or the manifest.
    /// </summary>
    private static List<(string Path, DateTime At)> List(string dir)
    {
        var result = new List<(string Path, DateTime At)>();
        if (!System.IO.Directory.Exists(dir)) return result;

        foreach (var prefix in Prefixes)
        {
            foreach (var file in System.IO.Directory.GetFiles(dir, prefix + "*" + Extension))
            {
                var stamp = Path.GetFileNameWithoutExtension(file)[prefix.Length..];
                if (DateTime.TryParseExact(stamp, TimeFormat,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var at))
                {
                    result.Add((file, at));
                }
            }
        }

        // Newest first; Prune keeps the leading entries and StartSchedule reads the first one, so
        // both depend on this order.
        return result.OrderByDescending(x => x.At).ToList();
    }

    /// <summary>启动时调一次，之后每小时看一眼，超过一天没备份就备一份。</summary>
    public static void StartSchedule()
    {
        // Fire-and-forget loop that runs for the life of the process. Exceptions are logged and
        // the loop goes on.
        _ = Task.Run(async () =>
        {
            // The first check runs one minute after start.
            await Task.Delay(TimeSpan.FromMinutes(1));
            while (true)
            {
                try
                {
                    var latest = List().FirstOrDefault();
                    // A default tuple has a null Path, which means no archive exists yet. If
                    // Create returns null because another backup holds the mutex, the next hourly
                    // pass tries again.
                    if (latest.Path == null || DateTime.Now - latest.At >= Interval)
                        Create();
                }
                catch (Exception ex) { Logger.LogError("定期备份失败", ex); }

                await Task.Delay(TimeSpan.FromHours(1));
            }
        });
    }

    /// <summary>
    /// 备份现在的数据，返回备份文件路径；这台机上已经有一份在做时返回 null。
    /// </summary>
    public static string? Create(string? label = null) => Create(Directory, label);

    /// <summary>
    /// Returns null when the mutex is taken or there was nothing to copy. Any other failure,
    /// including a failed integrity check, throws after the finally block has removed the work
    /// folder and released the mutex.
    /// </summary>
    private static string? Create(string dir, string? label)
    {
        // 同一时刻只允许一份备份——启动后台跑的和手动点的不能同时开。
        // 等 0 秒：抢不到就放弃，远比排队可靠。
        using var mutex = new Mutex(initiallyOwned: false, MutexName);
        bool owned;
        // An abandoned mutex means the previous owner exited without releasing it; WaitOne still
        // grants ownership, so it counts as owned.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        // This return is outside the try, so ReleaseMutex only runs when ownership was taken.
        if (!owned) return null;

        // 在临时目录里快照再打包。直接在数据目录里操作会跟正在读写的程序撞上。
        var work = Path.Combine(Path.GetTempPath(), "orchidnote-backup-" + Guid.NewGuid().ToString("N"));
        try
        {
            System.IO.Directory.CreateDirectory(dir);
            System.IO.Directory.CreateDirectory(work);

            var now = DateTime.Now;
            // The stamp has one-second resolution. Two backups in the same second get the same
            // name, and the later one replaces the earlier at the move.
            var target = Path.Combine(dir, Prefix + now.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture) + Extension);
            var part = target + ".part";

            var included = new List<string>();

            foreach (var name in Databases)
            {
                var source = Path.Combine(AppPaths.DataDir, name);
                // A missing source is skipped rather than failing the backup.
                if (!File.Exists(source)) continue;
                // Any exception here stops the whole backup, so a database that fails its
                // integrity check never produces an archive.
                Snapshot(source, Path.Combine(work, name));
                included.Add(name);
            }

            // 文件名就是恢复时放回数据目录的名字，zip entry 用同一个名字。
            foreach (var file in Files)
            {
                var source = Path.Combine(AppPaths.DataDir, file);
                if (!File.Exists(source)) continue;

                // 允许在被 app 打开、写锁正在设置的文件也能拷。FileShare.ReadWrite 不卡备份，
                // 只是拷的内容和"这一秒在写"撞上时可能得到一份旧内容——反正恢复时还进待恢复目录、重启 app
                // 才替换活文件，所以内容落地不会丢数据，只会差几秒落地的写。
                using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var dst = File.Create(Path.Combine(work, file));
                src.CopyTo(dst);
                included.Add(file);
            }

            // Nothing existed to back up, so no manifest and no archive are written.
            if (included.Count == 0) return null;

            var manifest = new Manifest
            {
                CreatedAt = now,
                Label = label,
                AppVersion = typeof(LocalBackup).Assembly.GetName().Version?.ToString(),
                Files = included
            };
            File.WriteAllText(Path.Combine(work, ManifestName),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

            // 先写到 .part，写完再改名。刚打包完还没写进去就被复制，得到的是个坏 zip。
            File.Delete(part);
            // includeBaseDirectory false puts entries at the archive root, under the bare names
            // that StageRestore matches.
            ZipFile.CreateFromDirectory(work, part, CompressionLevel.Optimal, includeBaseDirectory: false);
            // The archive only appears under its .zip name once it is complete, and .zip is the
            // only pattern List matches.
            File.Move(part, target, overwrite: true);

            Logger.Log($"本机数据已备份：{target}（{new FileInfo(target).Length:N0} 字节）");
            // Pruning runs only after a successful backup, and the new archive counts among the
            // ones kept.
            Prune(dir);
            return target;
        }
        finally
        {
            // A failed cleanup is ignored, so it cannot hide the real result or skip releasing the
            // mutex.
            try { System.IO.Directory.Delete(work, recursive: true); } catch { }
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// 把一个数据库拷成独立文件。拷完做完整性校验，
    /// 拿到坏的就抛出来——调用方会中止备份，而不是把坏掉的当成这次的备份。
    /// </summary>
    private static void Snapshot(string source, string target)
    {
        // The target connection has pooling off, so disposing it really closes the file before
        // CheckIntegrity opens it again.
        using (var from = new SQLiteConnection($"Data Source={source};Version=3;"))
        using (var to = new SQLiteConnection($"Data Source={target};Version=3;Pooling=False;"))
        {
            from.Open();
            to.Open();
            // A page count of -1 copies the whole database in one step, which gives a consistent
            // copy even while the app writes through its own connections.
            from.BackupDatabase(to, "main", "main", -1, null, 0);
            // Switches the copy to rollback journaling, so it is one standalone file with no -wal
            // or -shm companions when it is zipped and later restored.
            using var journal = new SQLiteCommand("PRAGMA journal_mode=DELETE;", to);
            journal.ExecuteNonQuery();
        }

        CheckIntegrity(target);
    }

    private static void CheckIntegrity(string path)
    {
        using var conn = new SQLiteConnection($"Data Source={path};Version=3;Pooling=False;Read Only=True;");
        conn.Open();
        using var cmd = new SQLiteCommand("PRAGMA integrity_check;", conn);
        // A healthy file yields the single row ok. Otherwise ExecuteScalar returns only the first
        // problem row, and that row goes into the exception message.
        var result = Convert.ToString(cmd.ExecuteScalar()) ?? "";
        if (result != "ok")
            throw new InvalidDataException(Loc.F("{0} 完整性校验失败：{1}", Path.GetFileName(path), result));
    }

    /// <summary>
    /// 留最近 7 天的，以及每周留一份直到够 4 份。
    /// 所以一个月里会有 11 份左右。
    /// </summary>
    private static void Prune(string dir)
    {
        // Example with 20 archives: the 7 newest are kept however many fall on one day. The rest
        // are walked newest first, and the first archive seen in each new Monday-based week is
        // kept until 4 weeks are collected. So at most 11 archives survive.
        var all = List(dir);
        var keep = new HashSet<string>(all.Take(KeepDaily).Select(x => x.Path));

        var weeks = new HashSet<DateTime>();
        foreach (var (path, at) in all.Skip(KeepDaily))
        {
            var week = GetWeekStart(at);
            // The count is checked before Add, so at most KeepWeekly weekly archives are kept, and
            // the walk stops once that many weeks are held.
            if (weeks.Count >= KeepWeekly) break;
            if (weeks.Add(week)) keep.Add(path);
        }

        foreach (var (path, _) in all)
        {
            if (keep.Contains(path)) continue;
            // A failed delete is logged and skipped; the same archive is tried again at the next
            // prune.
            try { File.Delete(path); }
            catch (Exception ex) { Logger.LogError("删除旧备份失败：" + path, ex); }
        }
    }

    /// <summary>是否有别的 OrchidNote 窗口开着。那份窗口会一直占着数据库，恢复没法做。</summary>
    public static bool OtherInstancesRunning()
    {
        using var self = Process.GetCurrentProcess();
        // Instances are matched by process name only. Every returned Process object is disposed in
        // the finally block.
        var others = Process.GetProcessesByName(self.ProcessName);
        try
        {
            return others.Any(p => p.Id != self.Id);
        }
        finally
        {
            foreach (var p in others) p.Dispose();
        }
    }

    /// <summary>只读取备份里写着的时间，不解压、也不打开数据库。读不出来就返回 null，由调用方处理。</summary>
    public static DateTime? ReadTime(string zipPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            if (zip.GetEntry(ManifestName) is not { } entry) return null;
            using var stream = entry.Open();
            // Returns null when the zip cannot be read, the manifest is missing or the JSON is
            // malformed.
            return JsonSerializer.Deserialize<Manifest>(stream)?.CreatedAt;
        }
        catch { return null; }
    }

    /// <summary>
    /// 放到下次启动时才换。恢复的不是一个普通的数据文件，它是看得见、摸得着的数据库——
    /// 只要还有别的 OrchidNote 窗口开着，这个恢复就不能做。
    /// </summary>
    public static void StageRestore(string zipPath)
    {
        var dir = PendingDir;
        // Any earlier staging, finished or not, is discarded first, so only one archive is pending
        // at a time.
        if (System.IO.Directory.Exists(dir))
        {
            System.IO.Directory.Delete(dir, recursive: true);
        }

        try
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // 不是 OrchidNote 备份就到这里为止。别解压别人的文件到待恢复目录。
                if (zip.GetEntry(ManifestName) is null || !Databases.Any(d => zip.GetEntry(d) != null))
                {
                    throw new InvalidDataException(Loc.T("这不是 OrchidNote 的数据备份文件"));
                }

                System.IO.Directory.CreateDirectory(dir);
                // Only entries whose full name matches a known database or file name are
                // extracted, ignoring case. Entries in subfolders or with other names are skipped.
                var allowed = new HashSet<string>(
                    Databases.Concat(Files),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var entry in zip.Entries)
                {
                    if (!allowed.Contains(entry.FullName)) continue;
                    // ExtractToFile without overwrite throws if a name is already present. The
                    // exception lands in the catch, which removes the staging folder.
                    ZipFileExtensions.ExtractToFile(entry, Path.Combine(dir, entry.FullName));
                }
            }

            // 解出来不等于能用。坏的库到下次启动替换时再发现就晚了。
            foreach (var name in Databases)
            {
                var path = Path.Combine(dir, name);
                // A corrupt database throws here, before the ready marker exists, so
                // ApplyPendingRestore never acts on this staging.
                if (File.Exists(path)) CheckIntegrity(path);
            }

            // 解出来的文件到这里就完了。提前断开并清空连接池，手里还有零点几秒在关句柄
            // 的话，下次启动的开库会被拦下来，只能猜成"数据库被占用"。
            SQLiteConnection.ClearAllPools();

            // ready 标记写在最后：程序看到它的时候，这个目录里的东西已经都好了。
            File.WriteAllText(Path.Combine(dir, "ready"), zipPath);
            Logger.Log("备份已解到待恢复目录，重启后生效：" + zipPath);
        }
        catch
        {
            // 解坏了就清掉，别留着一份不上不下的待恢复目录，下次启动会被它坑一次。
            SQLiteConnection.ClearAllPools();
            // The original exception is rethrown after cleanup so the caller can report it.
            try { System.IO.Directory.Delete(dir, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>启动的时候、任何数据库打开之前调。恢复完返回提示，没有待恢复的返回 null。</summary>
    public static string? ApplyPendingRestore()
    {
        var dir = PendingDir;
        // Without the marker, a leftover or half-written pending folder is ignored.
        if (!File.Exists(Path.Combine(dir, "ready"))) return null;

        // The staged folder is kept, so the restore is tried again at the next start.
        if (OtherInstancesRunning())
        {
            Logger.Log("还有其他 OrchidNote 窗口开着，本次不恢复备份");
            return Loc.T("还有其他 OrchidNote 窗口开着，备份没有恢复。关闭所有 OrchidNote 窗口后重新打开即可完成恢复。");
        }

        try
        {
            // The before-restore archive goes to the folder set in the freshly loaded settings, or
            // to DefaultDirectory when that setting is blank.
            var backupDir = ResolveDirectory(AppSettings.Load().BackupDirectory);

            // 替换前再备份一次，替换前的状态一定能恢复出来。
            try { Create(backupDir, "before-restore"); }
            catch (Exception ex)
            {
                // 备份失败不在这里把恢复也拦死，兜底直接复制一次现数据。
                Logger.LogError("恢复前备份失败，改为直接复制文件", ex);
                // The fallback folder uses the same stamp format, but it is a directory, so List
                // and Prune never see or delete it.
                var raw = Path.Combine(backupDir, "before-restore-raw-" + DateTime.Now.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture));
                System.IO.Directory.CreateDirectory(raw);
                // Each database is copied together with its -wal and -shm files, because a raw
                // copy of the main file alone can miss committed pages that are still in the WAL.
                foreach (var name in Databases.SelectMany(d => new[] { d, d + "-wal", d + "-shm" })
                                             .Concat(Files))
                {
                    var s = Path.Combine(AppPaths.DataDir, name);
                    if (File.Exists(s)) File.Copy(s, Path.Combine(raw, name), overwrite: true);
                }
            }

            // Clearing the pools and running pending finalizers releases lingering SQLite handles
            // in this process, so the live files can be deleted and replaced.
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            var files = System.IO.Directory.GetFiles(dir)
                             .Where(f => Path.GetFileName(f) != "ready")
                             .ToList();
            // Stale -wal and -shm files are removed only for databases being replaced. Left in
            // place, SQLite could apply an old WAL to the restored file.
            var stagedDbNames = files.Select(Path.GetFileName).Where(n => Databases.Contains(n)).ToList();
            foreach (var name in stagedDbNames)
            {
                var live = Path.Combine(AppPaths.DataDir, name!);
                File.Delete(live + "-wal");
                File.Delete(live + "-shm");
            }

            foreach (var from in files)
            {
                // Move with overwrite replaces each live file. Plain files that are not in the
                // archive stay as they are in the data directory.
                File.Move(from, Path.Combine(AppPaths.DataDir, Path.GetFileName(from)), overwrite: true);
            }

            // Deleting the folder also removes the marker, so a given staging is applied once.
            System.IO.Directory.Delete(dir, recursive: true);
            Logger.Log("已从备份恢复本机数据");
            return Loc.T("已从备份恢复数据。恢复前的数据也备份了一份，在备份文件夹里。");
        }
        catch (Exception ex)
        {
            // On failure the pending folder and its marker stay in place, so the next start tries
            // again.
            Logger.LogError("恢复备份失败", ex);
            return Loc.F("恢复备份失败：{0}", ex.Message);
        }
    }

    /// <summary>
    /// Returns the Monday of the week. Sunday goes back (0+6)%7 = 6 days, Wednesday (3+6)%7 = 2
    /// days, and Monday 0.
    /// </summary>
    private static DateTime GetWeekStart(DateTime at)
        => at.Date.AddDays(-(((int)at.DayOfWeek + 6) % 7));
}
