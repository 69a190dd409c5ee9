/*
 * Downloads a job's URL into memory and writes the bytes to Path1, Path2 and the default backup
 * directory, then optionally calls an acknowledgement URL. The file name comes from the
 * Content-Disposition header, or else from the job name, a local timestamp and an extension
 * guessed from the content type. A failed save is logged and doesn't stop the other writes;
 * request and HTTP status failures reach the caller.
 */
using OutputBooksCommon;

namespace OutputBooksSchedulerService.Handlers;

public static class DownloadHandler
{
    public static async Task RunAsync(JobConfig job, HttpClient http, AppLogger logger, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(job.Url))
            throw new InvalidOperationException("download job is missing 'Url'.");

        using var response = await http.GetAsync(job.Url, HttpCompletionOption.ResponseHeadersRead, token);
        // A non-success status throws here, before any file is written or the acknowledgement is
        // sent.
        response.EnsureSuccessStatusCode();

        var fileName = BuildFileName(job, response);
        // The whole body is buffered once, and the same array is written to every destination.
        var bytes = await response.Content.ReadAsByteArrayAsync(token);

        var savedAny = false;
        savedAny |= TrySave(job.Path1, fileName, bytes, logger);
        savedAny |= TrySave(job.Path2, fileName, bytes, logger);

        var fallback = AppPaths.BackupDir;
        Directory.CreateDirectory(fallback);
        // The backup directory copy is written whether or not Path1/Path2 succeeded, and its
        // result does not count toward savedAny.
        TrySave(fallback, fileName, bytes, logger);

        // savedAny stays false when neither path is set and also when every configured path failed
        // to save.
        if (!savedAny)
            logger.Log($"download {job.Url}: no Path1/Path2 configured, saved only to default backup dir.");

        if (!string.IsNullOrWhiteSpace(job.AckUrl))
        {
            try
            {
                // An error status is only logged, and exceptions from the call are caught, so the
                // download still counts as done.
                using var ack = await http.GetAsync(job.AckUrl, token);
                logger.Log($"ack {job.AckUrl} -> {(int)ack.StatusCode} {ack.StatusCode}");
            }
            catch (Exception ex)
            {
                logger.LogError($"ack call failed for {job.AckUrl}", ex);
            }
        }
    }

    private static bool TrySave(string? dir, string fileName, byte[] bytes, AppLogger logger)
    {
        if (string.IsNullOrWhiteSpace(dir))
            return false;
        try
        {
            Directory.CreateDirectory(dir);
            var full = Path.Combine(dir, fileName);
            File.WriteAllBytes(full, bytes);
            logger.Log($"download saved: {full} ({bytes.Length} bytes)");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError($"download save failed for {dir}", ex);
            return false;
        }
    }

    private static string BuildFileName(JobConfig job, HttpResponseMessage response)
    {
        var fromHeader = response.Content.Headers.ContentDisposition?.FileNameStar
                      ?? response.Content.Headers.ContentDisposition?.FileName;
        if (!string.IsNullOrWhiteSpace(fromHeader))
            return SanitizeFileName(fromHeader.Trim('"'));

        var baseName = string.IsNullOrEmpty(job.Name)
            ? "download"
            : SanitizeFileName(job.Name);

        var ext = GuessExtension(response.Content.Headers.ContentType?.MediaType);
        var ts  = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        return $"{baseName}_{ts}{ext}";
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so any other or missing media type gives .bin; job
    /// "report" with application/json becomes report_yyyyMMdd_HHmmss.json.
    /// </summary>
    private static string GuessExtension(string? mediaType) => mediaType switch
    {
        "application/zip"  => ".zip",
        "application/sql"  => ".sql",
        "application/json" => ".json",
        "text/plain"       => ".txt",
        _                  => ".bin"
    };

    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }
}
