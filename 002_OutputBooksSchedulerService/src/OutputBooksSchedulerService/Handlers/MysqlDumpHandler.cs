/*
 * Dumps the configured database with mysqldump into a temporary .sql file, zips it, and copies the
 * zip to the backup directory and then to optional Path1/Path2. A run is refused with
 * JobSkippedException when BackupLock.TryAcquire returns null, or when the last successful run in
 * this process finished less than 30 minutes ago. Temporary files are deleted whether the run
 * succeeds or fails.
 */
using System.Diagnostics;
using System.IO.Compression;
using OutputBooksCommon;

namespace OutputBooksSchedulerService.Handlers;

public static class MysqlDumpHandler
{
    // Anti-spam: refuse a run if the last run completed within the past
    // _minGap. The lock is in-memory because the scheduler service is a
    // single process; it does not survive service restarts.
    private static readonly TimeSpan _minGap = TimeSpan.FromMinutes(30);
    /// <summary>
    /// MinValue means no run has completed since the process started, which disables the gap check.
    /// </summary>
    private static DateTime          _lastCompletion = DateTime.MinValue;
    private static readonly object   _completionLock = new object();

    public static async Task RunAsync(JobConfig job, AppConfig config, AppLogger logger, CancellationToken token)
    {
        // The using block disposes the acquired lock when the block exits, including when a skip
        // or a dump failure throws; a null value is allowed by using.
        using (var backupLock = BackupLock.TryAcquire())
        {
            if (backupLock == null)
                throw new JobSkippedException("another backup is in progress; will retry next tick.");

            // Read last completion under lock so concurrent runs don't tear
            // the value.
            DateTime last;
            lock (_completionLock)
            {
                last = _lastCompletion;
            }

            var now = DateTime.Now;
            var gap = now - last;
            // For example, a finish 12.4 minutes ago gives "12min ago", and a remaining 17.6
            // minutes rounds up to "~18min before retry".
            if (last != DateTime.MinValue && gap < _minGap)
            {
                var remainingWait = _minGap - gap;
                throw new JobSkippedException(
                    $"last scheduled backup completed {(int)gap.TotalMinutes}min ago; " +
                    $"min gap is {(int)_minGap.TotalMinutes}min, " +
                    $"~{(int)Math.Ceiling(remainingWait.TotalMinutes)}min before retry.");
            }

            await RunDumpAndCopy(job, config, logger, token);

            // This is reached only after RunDumpAndCopy succeeds, so a failed dump leaves the old
            // time and doesn't block a prompt retry.
            lock (_completionLock)
            {
                _lastCompletion = DateTime.Now;
            }
        }
    }

    private static async Task RunDumpAndCopy(JobConfig job, AppConfig config, AppLogger logger, CancellationToken token)
    {
        var mysqldump = AppPaths.MysqlDump;
        // This check runs before the temp directory or any temp file is touched.
        if (!File.Exists(mysqldump))
            throw new FileNotFoundException($"mysqldump.exe not found at: {mysqldump}");

        // The .sql and .zip names share one timestamp, to the second, so both names change
        // together on each run.
        var ts       = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var baseName = string.IsNullOrEmpty(job.Name) ? "outputbooks_backup" : SanitizeFileName(job.Name);
        var sqlFile  = Path.Combine(AppPaths.TempDir, $"{baseName}_{ts}.sql");
        var zipName  = $"{baseName}_{ts}.zip";
        var zipFile  = Path.Combine(AppPaths.TempDir, zipName);

        Directory.CreateDirectory(AppPaths.TempDir);

        try
        {
            await RunMysqlDump(config, sqlFile, logger, token);

            // ZipArchiveMode.Create refuses to open an existing file, so a leftover zip with the
            // same name is removed first.
            if (File.Exists(zipFile))
                File.Delete(zipFile);
            // Disposing the archive finishes writing the zip before it is copied.
            using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(sqlFile, Path.GetFileName(sqlFile), CompressionLevel.Optimal);
            }

            Directory.CreateDirectory(AppPaths.BackupDir);
            // A failure here is not caught, so the run fails and Path1/Path2 are not attempted.
            File.Copy(zipFile, Path.Combine(AppPaths.BackupDir, zipName), overwrite: true);
            logger.Log($"mysqlDump saved: {Path.Combine(AppPaths.BackupDir, zipName)}");

            TryCopy(job.Path1, zipFile, zipName, logger);
            TryCopy(job.Path2, zipFile, zipName, logger);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace an exception already thrown by
            // the dump or copy.
            try { if (File.Exists(sqlFile)) File.Delete(sqlFile); } catch { /* ignored */ }
            try { if (File.Exists(zipFile)) File.Delete(zipFile); } catch { /* ignored */ }
        }
    }

    private static async Task RunMysqlDump(AppConfig config, string outputFile, AppLogger logger, CancellationToken token)
    {
        var psi = new ProcessStartInfo
        {
            FileName               = AppPaths.MysqlDump,
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true
        };

        // Arguments are passed one by one so values with spaces or quotes
        // stay intact and cannot add further options.
        psi.ArgumentList.Add("-u");
        psi.ArgumentList.Add($"{config.DatabaseUser}");
        // The password is attached to -p with no space, as the MySQL client requires; a separate
        // argument would not be read as the password.
        psi.ArgumentList.Add($"-p{config.DatabasePassword}");
        psi.ArgumentList.Add($"--port={config.MariaDbPort}");
        psi.ArgumentList.Add($"--result-file={outputFile}");
        psi.ArgumentList.Add("--single-transaction");
        psi.ArgumentList.Add("--routines");
        psi.ArgumentList.Add("--triggers");
        var databaseName = $"{config.DatabaseName}";
        // A blank database name adds no positional argument.
        if (!string.IsNullOrWhiteSpace(databaseName))
            psi.ArgumentList.Add(databaseName);

        using var process = Process.Start(psi) ?? throw new Exception("Failed to start mysqldump process.");

        // Drain stderr (mysqldump writes its warnings/errors there) while waiting for exit, so a
        // full pipe cannot block the child. The token overload lets the drain honour cancellation.
        var stderrTask = process.StandardError.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        var stderr = await stderrTask;

        // A non-zero exit logs and throws with stderr; the caller's finally removes any partial
        // .sql file.
        if (process.ExitCode != 0)
        {
            logger.LogError($"mysqldump exit {process.ExitCode}: {stderr}");
            throw new Exception($"mysqldump failed (exit {process.ExitCode}): {stderr}");
        }
    }

    /// <summary>
    /// A blank directory is skipped and a copy error is only logged, so one failed destination does
    /// not stop the other.
    /// </summary>
    private static void TryCopy(string? dir, string source, string fileName, AppLogger logger)
    {
        if (string.IsNullOrWhiteSpace(dir))
            return;
        try
        {
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, fileName);
            File.Copy(source, dest, overwrite: true);
            logger.Log($"mysqlDump copied: {dest}");
        }
        catch (Exception ex)
        {
            logger.LogError($"mysqlDump copy failed for {dir}", ex);
        }
    }

    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }
}
