/*
 * Reads and writes the version record stored as version.json in the conf directory. Unlike
 * AppConfig, Load reads the file again on every call and does not create it when it is missing.
 */
using System;
using System.IO;

namespace OutputBooksCommon
{
    public class VersionInfo
    {
        public string Version { get; set; } = "2.0.0";
        /// <summary>
        /// This is set to the current local date whenever an instance is built, so a missing file
        /// or field reports today.
        /// </summary>
        public string BuildDate { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");
        public string LatestVersion { get; set; }
        public string UpdateUrl { get; set; }
        public string ReleaseNotes { get; set; }

        public static VersionInfo Load()
        {
            string path = AppPaths.VersionFile;
            if (!File.Exists(path)) return new VersionInfo();
            var json = File.ReadAllText(path);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<VersionInfo>(json) ?? new VersionInfo();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.VersionFile));
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(AppPaths.VersionFile, json);
        }
    }
}
