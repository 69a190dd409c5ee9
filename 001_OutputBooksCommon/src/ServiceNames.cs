/*
 * Service names used by the program.
 */
namespace OutputBooksCommon
{
    public static class ServiceNames
    {
        public const string Apache = "OutputBooksApache";
        public const string MariaDB = "OutputBooksMariaDB";
        public const string Scheduler = "OutputBooksScheduler";
        /// <summary>
        /// All holds only the three current names. The older names are kept apart in
        /// LegacyServices.
        /// </summary>
        public static readonly string[] All = { Apache, MariaDB, Scheduler };
        // 이전 버전 서비스 이름
        public static readonly string[] LegacyServices = { "OutputBooksCronService", "OutputBooksBackupService" };
    }
}
