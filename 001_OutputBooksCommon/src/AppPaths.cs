/*
 * Resolves the file and directory locations the program uses from one root directory. RootDir is
 * found once, by searching upward from the base directory, and then cached. Directory settings
 * come from AppConfig on each access and pass through Resolve. Binary and config-file paths are
 * built on top of those.
 */
using System;
using System.IO;

namespace OutputBooksCommon
{
    public static class AppPaths
    {
        private static string _rootDirCache = null;

        public static string RootDir
        {
            get
            {
                if (_rootDirCache != null)
                    return _rootDirCache;

                string appDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory)
                                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // bin/Debug/net8.0 ~ common/OutputBooksCommon 디렉터리를 따라 올라가며
                // OutputBooksManager.exe 가 있는 곳을 루트로 인식한다 (최대 4단계).
                string current = appDir;
                // The loop checks the base directory and at most three parents. From
                // root\bin\Debug\net8.0 it tests net8.0, Debug, bin, then root.
                for (int i = 0; i < 4 && !string.IsNullOrEmpty(current); i++)
                {
                    if (File.Exists(Path.Combine(current, "OutputBooksManager.exe")))
                    {
                        _rootDirCache = current;
                        return current;
                    }
                    current = Path.GetDirectoryName(current);
                }
                // 못 찾으면 BaseDirectory 그대로 루트로 사용
                _rootDirCache = appDir;
                return appDir;
            }
        }

        public static string ConfigFile => Path.Combine(RootDir, "OutputBooksManager.json");
        public static string ServicesDir => Path.Combine(RootDir, "services");
        public static string TempDir => Path.Combine(RootDir, "temp");

        /// <summary>
        /// These call AppConfig.Load on every access, so new settings take effect after Save or
        /// InvalidateCache.
        /// </summary>
        public static string ApacheDir => Resolve(AppConfig.Load().ApacheDir);
        public static string MariaDbDir => Resolve(AppConfig.Load().MariaDbDir);
        public static string PhpDir => Resolve(AppConfig.Load().PhpDir);
        public static string AppDir => Resolve(AppConfig.Load().AppDir);
        public static string LogsDir => Resolve(AppConfig.Load().LogsDir);
        public static string ConfDir => Resolve(AppConfig.Load().ConfDir);
        public static string DataDir => Resolve(AppConfig.Load().DataDir);
        public static string BackupDir => Resolve(AppConfig.Load().BackupDir);

        /// <summary>
        /// These are derived from ConfDir, so changing ConfDir also moves the runtime folder and
        /// version.json.
        /// </summary>
        public static string RuntimeConfDir => Path.Combine(ConfDir, "runtime");
        public static string VersionFile => Path.Combine(ConfDir, "version.json");

        public static string ApacheBin => Path.Combine(ApacheDir, "bin", "httpd.exe");
        public static string MariaDbBin => Path.Combine(MariaDbDir, "bin", "mariadbd.exe");
        public static string MysqlBin => Path.Combine(MariaDbDir, "bin", "mysql.exe");
        public static string MysqlDump => Path.Combine(MariaDbDir, "bin", "mysqldump.exe");

        private static string Resolve(string path)
        {
            // Relative settings are joined to RootDir, so the default "logs" becomes RootDir\logs.
            // Rooted paths are only normalized by GetFullPath.
            if (!Path.IsPathRooted(path))
                return Path.GetFullPath(Path.Combine(RootDir, path));
            return Path.GetFullPath(path);
        }
    }
}
