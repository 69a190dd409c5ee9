using System;
using System.IO;

namespace OutputBooksCommon
{
    public class BackupBusyException : Exception
    {
        public BackupBusyException(string message) : base(message) { }
    }

    /// <summary>
    /// 백업 실행을 프로세스 간 1개로 제한하는 파일 잠금.
    /// 잠금을 잡은 프로세스가 종료돼도 OS가 핸들을 회수하며,
    /// 비정상 종료로 남는 파일은 다음 획득 시 재사용한다(핸들이 아니라 열린 스트림 기준).
    /// </summary>
    public sealed class BackupLock : IDisposable
    {
        private FileStream _stream;
        private static string LockFile => Path.Combine(AppPaths.TempDir, ".backup.lock");

        private BackupLock(FileStream stream) { _stream = stream; }

        /// <summary>
        /// Returns null instead of throwing when another process or thread holds the lock; callers
        /// must check for null.
        /// </summary>
        public static BackupLock TryAcquire()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.TempDir);
                // FileShare.None → 다른 프로세스(스레드)는 무조건 충돌
                var fs = new FileStream(LockFile, FileMode.Create, FileAccess.Write, FileShare.None);
                // The pid and start time are written so a leftover lock file shows who created it.
                var stamp = System.Text.Encoding.UTF8.GetBytes($"pid={Environment.ProcessId}\nstarted={DateTime.Now:o}\n");
                fs.Write(stamp, 0, stamp.Length);
                fs.Flush();
                return new BackupLock(fs);
            }
            catch (IOException) { return null; }            // 이미 다른 실행이 잡고 있음
            catch (UnauthorizedAccessException) { return null; }
        }

        public void Dispose()
        {
            if (_stream == null) return;
            // Close the stream before deleting, otherwise the delete fails because the file is
            // still open.
            try { _stream.Dispose(); } catch { }
            _stream = null;
            // Failures are ignored; a leftover file does not block later runs, since
            // FileMode.Create reopens it once no handle is held.
            try { File.Delete(LockFile); } catch { }
        }
    }
}
