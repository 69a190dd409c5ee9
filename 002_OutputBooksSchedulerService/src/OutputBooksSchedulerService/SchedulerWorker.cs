using Microsoft.Extensions.Hosting;
using NCrontab;
using OutputBooksCommon;
using OutputBooksSchedulerService.Handlers;

namespace OutputBooksSchedulerService;

/// <summary>
/// Wakes once a minute, reloads config, and starts every due job without waiting for it.
/// </summary>
public class SchedulerWorker : BackgroundService
{
    private readonly SchedulerState _state;
    private readonly JobRunner      _runner;
    private readonly AppLogger      _logger = new("scheduler.log");
    private readonly HashSet<string> _runningJobs = new();
    private readonly object         _runningJobsLock = new();

    public SchedulerWorker()
    {
        _state  = new SchedulerState(_logger);
        _runner = new JobRunner(_logger);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.Log("OutputBooks Scheduler started.");
        LogStartupDiagnostics();

        // Align to next minute boundary so we don't fire twice in the
        // first tick when the service starts.
        var now  = DateTime.Now;
        // At 12:00:45 this waits 15 seconds, so ticks land near the start of each minute.
        var wait = 60 - now.Second;
        try { await Task.Delay(TimeSpan.FromSeconds(wait), stoppingToken); }
        catch (TaskCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Config is re-read each tick so settings changes apply without restarting the
                // service.
                AppConfig.InvalidateCache();
                var config = AppConfig.Load();
                var current = DateTime.Now;

                foreach (var job in EnumerateJobs(config))
                {
                    // ShouldFire also reserves the job in _runningJobs; FireJobAsync must release
                    // it.
                    if (ShouldFire(job, current, out var firedAt))
                    {
                        // Fire in background; do not block the tick.
                        _ = FireJobAsync(job, config, firedAt, stoppingToken);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Scheduler tick failed", ex);
            }

            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (TaskCanceledException) { break; }
        }

        _logger.Log("OutputBooks Scheduler stopping.");
    }

    // Emits the synthetic default-backup job (when a schedule is configured),
    // the synthetic default-cron job, then any enabled user-added jobs from
    // the Jobs array.
    private static IEnumerable<JobConfig> EnumerateJobs(AppConfig config)
    {
        // Order is default-backup, default-cron, then user jobs; disabled or null user jobs are
        // dropped.
        var defaultBackup = BuildDefaultBackupJob(config);
        if (defaultBackup != null)
            yield return defaultBackup;

        yield return BuildDefaultCronJob(config);

        if (config.Jobs != null)
        {
            foreach (var job in config.Jobs)
            {
                if (job != null && job.Enabled)
                    yield return job;
            }
        }
    }

    private static JobConfig? BuildDefaultBackupJob(AppConfig config)
    {
        if (string.Equals(config.BackupSchedule, "Disabled", StringComparison.OrdinalIgnoreCase))
            return null;

        // Backup is only meaningful if there is at least one place to put
        // the dump: either LocalBackupEnabled or BackupPath1/Path2 must qualify.
        var hasPaths = !string.IsNullOrWhiteSpace(config.BackupPath1)
                    || !string.IsNullOrWhiteSpace(config.BackupPath2);
        // LocalBackupEnabled alone is enough, because the dump always goes to AppPaths.BackupDir
        // as well.
        if (!config.LocalBackupEnabled && !hasPaths)
            return null;

        // An empty or unparseable BackupTime falls back to 02:00.
        var (hh, mm) = ParseHhMm(config.BackupTime, 2, 0);

        // Hourly variants ignore BackupTime; "EveryDay" at "3:15" gives "15 3 * * *". Matching is
        // case-sensitive, so other spellings become daily.
        var cron = config.BackupSchedule switch
        {
            "Every3Hr"   => "0 */3 * * *",
            "Every4Hr"   => "0 */4 * * *",
            "Every6Hr"   => "0 */6 * * *",
            "Every12Hr"  => "0 */12 * * *",
            "EveryDay"   => $"{mm} {hh} * * *",
            "EveryWeek"  => $"{mm} {hh} * * 0",       // Sunday
            "EveryMonth" => $"{mm} {hh} 1 * *",       // 1st of each month
            _            => $"{mm} {hh} * * *"          // unknown -> daily
        };

        // Name matters: SchedulerState keys off type+name+url+schedule.
        return new JobConfig
        {
            Type     = JobTypes.MysqlDump,
            Name     = "default-backup",
            Schedule = cron,
            Path1    = config.BackupPath1,
            Path2    = config.BackupPath2,
            Enabled  = true
        };
    }

    private static JobConfig BuildDefaultCronJob(AppConfig config)
    {
        // Name matters: SchedulerState keys off type+name+url+schedule.
        return new JobConfig
        {
            Type     = JobTypes.WebUrl,
            Name     = "default-cron",
            Url      = $"http://127.0.0.1:{config.Port}/index.php/cron/jobs",
            Schedule = "* * * * *",
            Enabled  = true
        };
    }

    /// <summary>
    /// Accepts "7:05" or "07:05"; an hour of 24 or more fails both formats and uses the defaults.
    /// </summary>
    private static (int Hour, int Minute) ParseHhMm(string? text, int defaultHour, int defaultMinute)
    {
        if (!string.IsNullOrWhiteSpace(text)
            && TimeSpan.TryParseExact(text.Trim(), @"h\:mm", null, out var t1))
            return (t1.Hours, t1.Minutes);
        if (!string.IsNullOrWhiteSpace(text)
            && TimeSpan.TryParseExact(text.Trim(), @"hh\:mm", null, out var t2))
            return (t2.Hours, t2.Minutes);
        return (defaultHour, defaultMinute);
    }

    // Returns true when the job's cron schedule has a missed fire time since
    // the last recorded run, AND we are not already running this job.
    private bool ShouldFire(JobConfig job, DateTime now, out DateTime occurrence)
    {
        occurrence = default;
        if (string.IsNullOrWhiteSpace(job.Schedule))
            return false;

        CrontabSchedule schedule;
        try
        {
            schedule = CrontabSchedule.Parse(job.Schedule);
        }
        catch (Exception ex)
        {
            _logger.LogError($"Invalid cron expression '{job.Schedule}' for job '{JobLabel(job)}'", ex);
            return false;
        }

        var key   = JobKey(job);
        var last  = _state.GetLastFired(key);
        // A never-run job is treated as done at midnight, so a daily 02:00 job installed at 09:00
        // fires on the first tick.
        if (last == DateTime.MinValue)
        {
            // First run after a fresh install: pretend the job completed
            // at the start of today.
            last = now.Date;
        }

        // Only the first missed occurrence is returned, so several missed runs collapse into one
        // catch-up fire.
        var next = schedule.GetNextOccurrence(last);
        if (next > now)
            return false;

        // The check and add happen under one lock so two ticks cannot both start the same job.
        lock (_runningJobsLock)
        {
            if (_runningJobs.Contains(key))
                return false;       // already running; skip this tick
            _runningJobs.Add(key);
        }

        occurrence = next;
        return true;
    }

    private async Task FireJobAsync(JobConfig job, AppConfig config, DateTime occurrence, CancellationToken token)
    {
        var key   = JobKey(job);
        var label = JobLabel(job);
        try
        {
            // An occurrence more than two minutes old is logged as catch-up.
            var catchUp = (DateTime.Now - occurrence) > TimeSpan.FromMinutes(2);
            _logger.Log(catchUp ? $"Job fired (catch-up for {occurrence:yyyy-MM-dd HH:mm}): {label}" : $"Job fired: {label}");
            await _runner.RunAsync(job, config, token);
            // Mark the success timestamp. Using DateTime.Now (not occurrence)
            // so back-to-back ticks during a slow run don't immediately
            // re-fire when the next tick lands.
            _state.MarkFired(key, DateTime.Now);
            _logger.Log($"Job ok: {label}");
        }
        catch (JobSkippedException skipEx)
        {
            // Not an error — the handler declined to run (e.g. another
            // backup is still in progress). Do not mark fired: the next
            // tick will retry as soon as the condition clears.
            _logger.Log($"Job skipped: {label} — {skipEx.Message}");
        }
        catch (Exception ex)
        {
            // Mark anyway on failure to avoid a tight retry loop on a
            // permanently broken job; the next scheduled tick will retry.
            _state.MarkFired(key, DateTime.Now);
            _logger.LogError($"Job failed: {label}", ex);
        }
        finally
        {
            lock (_runningJobsLock)
            {
                // Always released, including on cancellation, so a job can never stay blocked
                // after it finishes.
                _runningJobs.Remove(key);
            }
        }
    }

    private static string JobLabel(JobConfig job) =>
        !string.IsNullOrEmpty(job.Name) ? $"{job.Name} ({job.Type})" : $"{job.Type}:{job.Url}";

    /// <summary>
    /// Changing any of these four fields gives a new key, so the job loses its history and is
    /// treated as never run.
    /// </summary>
    private static string JobKey(JobConfig job)
    {
        // Identity: type + name + url + schedule.
        return $"{job.Type}|{job.Name}|{job.Url}|{job.Schedule}";
    }

    // Logs the resolved paths and configuration values so scheduling can be
    // reasoned about from the log file.
    private void LogStartupDiagnostics()
    {
        try
        {
            _logger.Log($"RootDir resolved to: {AppPaths.RootDir}");
            _logger.Log($"ConfigFile: {AppPaths.ConfigFile} (exists: {File.Exists(AppPaths.ConfigFile)})");
            AppConfig.InvalidateCache();
            var config = AppConfig.Load();
            _logger.Log($"Config: BackupSchedule='{config.BackupSchedule}', BackupTime='{config.BackupTime}', " +
                        $"LocalBackupEnabled={config.LocalBackupEnabled}, BackupPath1='{config.BackupPath1}', " +
                        $"BackupPath2='{config.BackupPath2}', MariaDbPort={config.MariaDbPort}, " +
                        $"DatabaseName='{config.DatabaseName}', Jobs.Count={config.Jobs?.Count ?? 0}");

            var defaultBackup = BuildDefaultBackupJob(config);
            if (defaultBackup == null)
            {
                // Mirrors the two null returns in BuildDefaultBackupJob; keep them in step.
                var reason = string.Equals(config.BackupSchedule, "Disabled", StringComparison.OrdinalIgnoreCase)
                    ? "BackupSchedule is 'Disabled'"
                    : (config.LocalBackupEnabled == false
                       && string.IsNullOrWhiteSpace(config.BackupPath1)
                       && string.IsNullOrWhiteSpace(config.BackupPath2))
                       ? "Local Backup is unchecked and no BackupPath1/BackupPath2 configured"
                       : "unknown reason";
                _logger.Log($"default-backup: NOT scheduled ({reason}). Check Backup tab settings.");
            }
            else
            {
                _logger.Log($"default-backup: scheduled with cron='{defaultBackup.Schedule}', " +
                            $"key='{JobKey(defaultBackup)}'");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Startup diagnostics failed", ex);
        }
    }
}
