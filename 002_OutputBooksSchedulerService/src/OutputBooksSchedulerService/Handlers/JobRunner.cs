/*
 * Sends each job to its handler by job type and throws InvalidOperationException for an unknown
 * type. One HttpClient with a ten-minute timeout is created per runner and shared by the web and
 * download handlers. The dump handler gets the AppConfig instead.
 */
using OutputBooksCommon;

namespace OutputBooksSchedulerService.Handlers;

public class JobRunner
{
    private readonly AppLogger _logger;
    private readonly HttpClient _http;

    public JobRunner(AppLogger logger)
    {
        _logger = logger;
        _http   = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    public async Task RunAsync(JobConfig job, AppConfig config, CancellationToken token)
    {
        switch (job.Type)
        {
            case JobTypes.WebUrl:
                await WebUrlHandler.RunAsync(job, _http, _logger, token);
                break;
            case JobTypes.Download:
                await DownloadHandler.RunAsync(job, _http, _logger, token);
                break;
            case JobTypes.MysqlDump:
                await MysqlDumpHandler.RunAsync(job, config, _logger, token);
                break;
            default:
                throw new InvalidOperationException($"Unknown job type: {job.Type}");
        }
    }
}
