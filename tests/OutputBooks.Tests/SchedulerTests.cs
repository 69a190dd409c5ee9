/*
 * Runs the scheduler against a real config file, a loopback TestServer and a MariaDB database. The
 * tests cover the worker's startup log and first tick, web URL success and failure, download jobs
 * copied to three folders with an acknowledgement, and the dump job's lock, failure, archive and
 * repeat behaviour. Each test first saves its config through SaveConfig, because the code under
 * test reads that file. Most checks read back the scheduler.log the jobs write.
 */
using System.IO.Compression;
using System.Text;
using OutputBooksCommon;
using OutputBooksSchedulerService;
using OutputBooksSchedulerService.Handlers;
using Xunit;

namespace OutputBooks.Tests;

public class SchedulerTests
{
    /// <summary>
    /// Reads the same scheduler.log the worker and JobRunner write, which is how most assertions
    /// see what happened.
    /// </summary>
    private readonly AppLogger _logger = new("scheduler.log");

    // The database, user and table that .ci/mariadb-setup.sh creates.
    private static AppConfig SaveConfig(Action<AppConfig>? edit = null)
    {
        // The "Disabled" schedule keeps the default-backup job out unless a test changes it. edit
        // runs before Save so its changes reach the file the worker loads.
        var config = new AppConfig
        {
            MariaDbPort      = 3377,
            DatabaseName     = "outputbooks",
            DatabaseUser     = "outputbooks",
            DatabasePassword = "outputbooks",
            BackupSchedule   = "Disabled"
        };
        edit?.Invoke(config);
        config.Save();
        return config;
    }

    private static string NewFolder()
    {
        // The GUID in "N" format is 32 hex digits without dashes, which gives each call its own
        // empty folder.
        var dir = Path.Combine(Path.GetTempPath(), "outputbooks-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Polls every 500 ms until the text appears or the deadline passes, and returns the last log
    /// read either way, so the caller's Assert decides whether the test fails.
    /// </summary>
    private async Task<string> WaitForLog(string text, int seconds)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        string log;
        while (!(log = _logger.ReadAll()).Contains(text) && DateTime.Now < deadline)
            await Task.Delay(500);
        return log;
    }

    [Fact]
    public async Task Worker_fires_due_jobs_on_its_first_tick()
    {
        using var server = new TestServer(context => context.Response.StatusCode = 200);
        File.Delete(Path.Combine(AppPaths.LogsDir, "scheduler.log"));
        // Removing the state file means the check at the end only sees what this run wrote.
        var statePath = Path.Combine(AppPaths.DataDir, ".scheduler-state.json");
        if (File.Exists(statePath))
            File.Delete(statePath);

        // The startup log is written before the worker's first wait, so it stops before any tick.
        SaveConfig(config => { config.BackupSchedule = "EveryDay"; config.BackupTime = "3:15"; });
        // BackupTime "3:15" should become cron '15 3 * * *', meaning minute 15 of hour 3 every
        // day.
        var daily = new SchedulerWorker();
        await daily.StartAsync(CancellationToken.None);
        await daily.StopAsync(CancellationToken.None);
        Assert.Contains("default-backup: scheduled with cron='15 3 * * *'", _logger.ReadAll());

        var url = server.Url + "ping";
        SaveConfig(config =>
        {
            // With Port pointed at the test server, the built-in default-cron request to
            // /index.php/cron/jobs lands there and is checked at the end.
            config.Port = server.Port;
            // "* * * * *" is due every minute, so a 90-second wait always spans at least one
            // minute boundary.
            config.Jobs.Add(new JobConfig { Type = JobTypes.WebUrl, Name = "ping", Url = url, Schedule = "* * * * *" });
        });
        var worker = new SchedulerWorker();
        await worker.StartAsync(CancellationToken.None);
        string log;
        try
        {
            await WaitForLog("Job ok: ping (webUrl)", 90);
            // Only 10 more seconds are allowed because default-cron is expected on the same tick
            // as ping.
            log = await WaitForLog("Job ok: default-cron (webUrl)", 10);
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }

        Assert.Contains("default-backup: NOT scheduled (BackupSchedule is 'Disabled')", log);
        Assert.Contains("Job ok: ping (webUrl)", log);
        Assert.Contains("Job ok: default-cron (webUrl)", log);
        Assert.Contains("/index.php/cron/jobs", server.Requests);
        // The state file records each job as type, name, URL and schedule joined by '|'.
        Assert.Contains($"webUrl|ping|{url}|* * * * *", File.ReadAllText(statePath));
    }

    [Fact]
    public async Task WebUrl_job_fails_on_error_status_and_without_url()
    {
        using var server = new TestServer(context => context.Response.StatusCode = 500);
        var config = SaveConfig();
        var runner = new JobRunner(_logger);

        // A 500 reply makes RunAsync log the URL, the status code and the reason name and then
        // throw HttpRequestException. A job with no Url fails with InvalidOperationException.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            runner.RunAsync(new JobConfig { Type = JobTypes.WebUrl, Url = server.Url + "fail" }, config, CancellationToken.None));
        Assert.Contains($"webUrl {server.Url}fail -> 500 InternalServerError", _logger.ReadAll());

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            runner.RunAsync(new JobConfig { Type = JobTypes.WebUrl }, config, CancellationToken.None));
    }

    [Fact]
    public async Task Download_job_saves_the_file_everywhere_and_acknowledges()
    {
        var body = Encoding.UTF8.GetBytes("id,total\n1,42\n");
        using var server = new TestServer(context =>
        {
            // Only /export gets a body and a header; /ack gets an empty 200 when TestServer closes
            // the response.
            if (context.Request.Url!.AbsolutePath != "/export")
                return;
            // The file name report.csv comes from this header, not from the URL.
            context.Response.AddHeader("Content-Disposition", "attachment; filename=\"report.csv\"");
            context.Response.OutputStream.Write(body);
        });
        var config = SaveConfig();
        var folder = NewFolder();
        var job    = new JobConfig
        {
            Type   = JobTypes.Download,
            Name   = "export",
            Url    = server.Url + "export",
            AckUrl = server.Url + "ack",
            Path1  = Path.Combine(folder, "one"),
            Path2  = Path.Combine(folder, "two")
        };

        await new JobRunner(_logger).RunAsync(job, config, CancellationToken.None);

        // The same bytes must appear in Path1, Path2 and AppPaths.BackupDir.
        foreach (var dir in new[] { job.Path1, job.Path2, AppPaths.BackupDir })
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(dir, "report.csv")));
        Assert.Contains("/ack", server.Requests);
    }

    [Fact]
    public async Task MysqlDump_job_zips_the_database_once_per_gap_and_not_while_locked()
    {
        var config = SaveConfig();
        var job    = new JobConfig { Type = JobTypes.MysqlDump, Name = "nightly", Path1 = NewFolder() };
        var runner = new JobRunner(_logger);

        // While the test holds the backup lock, the dump is skipped with JobSkippedException
        // rather than waiting. Leaving the using block releases the lock.
        using (BackupLock.TryAcquire())
        {
            await Assert.ThrowsAsync<JobSkippedException>(() => runner.RunAsync(job, config, CancellationToken.None));
        }

        // A dump that fails with more on stderr than a pipe holds still ends, as a failure.
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.MysqlDump)!);
        File.Delete(AppPaths.MysqlDump);
        File.WriteAllText(AppPaths.MysqlDump, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x >&2\nexit 2\n");
        // The file needs the execute bit before it can be started as a process on Unix.
        File.SetUnixFileMode(AppPaths.MysqlDump, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // xUnit's ThrowsAsync matches the exact type, so this passes only for a plain Exception
        // and not for the TimeoutException that WaitAsync raises after 30 seconds.
        await Assert.ThrowsAsync<Exception>(() =>
            runner.RunAsync(job, config, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30)));

        // Off Windows, <MariaDbDir>/bin/mysqldump.exe is a link to Debian's mysqldump.
        File.Delete(AppPaths.MysqlDump);
        // The fake is swapped for the real binary, so the next run produces an actual dump.
        File.CreateSymbolicLink(AppPaths.MysqlDump, "/usr/bin/mysqldump");

        await runner.RunAsync(job, config, CancellationToken.None);

        // Exactly one archive named nightly_*.zip must exist in Path1, with a copy of the same
        // name in BackupDir.
        var zip = Directory.GetFiles(job.Path1, "nightly_*.zip").Single();
        Assert.True(File.Exists(Path.Combine(AppPaths.BackupDir, Path.GetFileName(zip))));
        using (var archive = ZipFile.OpenRead(zip))
        using (var reader = new StreamReader(archive.Entries.Single().Open()))
        {
            var dump = reader.ReadToEnd();
            // The backup_probe table and its row come from the CI database setup, so their
            // presence shows a real dump.
            Assert.Contains("CREATE TABLE `backup_probe`", dump);
            Assert.Contains("backup probe row", dump);
        }

        // A second run right after a successful dump is skipped too; the test name calls this once
        // per gap.
        await Assert.ThrowsAsync<JobSkippedException>(() => runner.RunAsync(job, config, CancellationToken.None));
        // An unknown job type such as "ftp" is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            runner.RunAsync(new JobConfig { Type = "ftp" }, config, CancellationToken.None));
    }
}
