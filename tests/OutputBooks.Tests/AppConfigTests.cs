/*
 * Checks that Load writes a default config file when none exists, with MariaDbPort 3377, and that
 * values saved afterwards, including a job, come back after the cache is cleared.
 */
using OutputBooksCommon;
using Xunit;

namespace OutputBooks.Tests;

public class AppConfigTests
{
    [Fact]
    public void Load_creates_defaults_and_returns_what_was_saved()
    {
        File.Delete(AppPaths.ConfigFile);
        AppConfig.InvalidateCache();

        Assert.Equal(3377, AppConfig.Load().MariaDbPort);
        Assert.Contains("\"MariaDbPort\": 3377", File.ReadAllText(AppPaths.ConfigFile));

        new AppConfig { Port = 9100, Jobs = { new JobConfig { Name = "nightly" } } }.Save();
        AppConfig.InvalidateCache();
        var reloaded = AppConfig.Load();
        Assert.Equal(9100, reloaded.Port);
        Assert.Equal("nightly", reloaded.Jobs.Single().Name);
    }
}
