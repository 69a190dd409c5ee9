/*
 * Sends a GET to the job's URL and logs the numeric and named status. It then throws on a
 * non-success status, so the caller sees the failure; a missing Url throws before any request.
 */
using OutputBooksCommon;

namespace OutputBooksSchedulerService.Handlers;

public static class WebUrlHandler
{
    public static async Task RunAsync(JobConfig job, HttpClient http, AppLogger logger, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(job.Url))
            throw new InvalidOperationException("webUrl job is missing 'Url'.");

        using var response = await http.GetAsync(job.Url, token);
        logger.Log($"webUrl {job.Url} -> {(int)response.StatusCode} {response.StatusCode}");

        response.EnsureSuccessStatusCode();
    }
}
