/*
 * Identifiers stored in JobConfig.Type to select the job kind.
 */
namespace OutputBooksCommon
{
    public static class JobTypes
    {
        public const string WebUrl = "webUrl";
        public const string Download = "download";
        public const string MysqlDump = "mysqlDump";
    }
}
