/*
 * Describes one job entry in AppConfig.Jobs. A new or partly specified entry defaults to an
 * enabled web-URL job with empty name, URLs, schedule and paths.
 */
using System;

namespace OutputBooksCommon
{
    public class JobConfig
    {
        public string Type { get; set; } = JobTypes.WebUrl; // "webUrl" | "download" | "mysqlDump"
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public string AckUrl { get; set; } = "";
        public string Schedule { get; set; } = "";
        public string Path1 { get; set; } = "";
        public string Path2 { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }
}
