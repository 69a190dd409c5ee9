/*
 * Holds the settings read from the JSON config file and keeps one shared instance behind a lock.
 * Load returns the cached object. On first use it reads the file instead, or writes a default file
 * when none exists. Save writes this instance and makes it the cache, and InvalidateCache makes
 * the next Load read from disk again.
 */
using Newtonsoft.Json;

namespace OutputBooksCommon
{
    public class AppConfig
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Every Load caller gets this same object, so any edit made to it is seen by all callers
        /// even before Save.
        /// </summary>
        private static AppConfig _cached = null;

        public int Port { get; set; } = 8223;
        public int MariaDbPort { get; set; } = 3377;
        public string DatabaseName { get; set; } = "outputbooks";
        public string DatabaseUser { get; set; } = "root";
        public string DatabasePassword { get; set; } = "CHANGE_ME_PASSWORD";
        public bool LocalhostOnly { get; set; } = false;
        public string ApacheDir { get; set; } = "apache";
        public string MariaDbDir { get; set; } = "mariadb";
        public string PhpDir { get; set; } = "php/php-8.5.4";
        public string AppDir { get; set; } = "www";
        public string LogsDir { get; set; } = "logs";
        public string ConfDir { get; set; } = "conf";
        public string DataDir { get; set; } = "data";
        public string BackupDir { get; set; } = "backup";
        public string BackupSchedule { get; set; } = "EveryDay";
        public string BackupTime { get; set; } = "02:00";
        public bool LocalBackupEnabled { get; set; } = true;
        public string BackupPath1 { get; set; } = "";
        public string BackupPath2 { get; set; } = "";
        public System.Collections.Generic.List<JobConfig> Jobs { get; set; } = new System.Collections.Generic.List<JobConfig>();

        public static AppConfig Load()
        {
            lock (_lock)
            {
                if (_cached != null)
                    return _cached;
                string path = AppPaths.ConfigFile;
                if (!System.IO.File.Exists(path))
                {
                    // A missing file is written out from the defaults, so the first Load on a
                    // fresh root leaves a config file behind.
                    _cached = new AppConfig();
                    _cached.SaveInternal(path);
                    return _cached;
                }
                var json = System.IO.File.ReadAllText(path);
                // Fields absent from the JSON keep their initializer defaults. A JSON null literal
                // gives a default instance rather than null.
                _cached = JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
                return _cached;
            }
        }

        public static void InvalidateCache()
        {
            lock (_lock) { _cached = null; }
        }

        public void Save()
        {
            lock (_lock)
            {
                SaveInternal(AppPaths.ConfigFile);
                // Caching this after the write means a later Load returns this instance instead of
                // reading the file again.
                _cached = this;
            }
        }

        private void SaveInternal(string path)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            System.IO.File.WriteAllText(path, json);
        }
    }
}
