using System;

namespace HotFix
{
    public delegate void LoggerFunc(string line);

    public delegate void ProgressEventFunc(ProgressEvent progressEvent);

    /// <summary>
    /// Returns the value of the named setting, or "" when it is unset.
    /// </summary>
    public delegate string GetSettingFunc(string name);

    public class ProgressEvent
    {
        [Flags]
        public enum ProgressEventFlags
        {
            None = 0,
            // The backup could only be scheduled for deletion at the next restart.
            OutOfOrder = 1
        }

        public ProgressEvent(string message)
        {
            Message = message;
        }

        public ProgressEvent(ProgressEventFlags flags)
        {
            Flags = flags;
        }

        public string Message { get; }

        public ProgressEventFlags Flags { get; }
    }

    /// <summary>
    /// One operation of a hotfix installer. The installer drives its phases: Backup, Install,
    /// then Commit or Rollback. A phase with no handler attached does nothing.
    /// </summary>
    public abstract class HotFixOperation
    {
        protected LoggerFunc WriteLine;
        protected ProgressEventFunc status;
        protected GetSettingFunc GetSetting;

        public event Action BackupOperation;
        public event Action InstallOperation;
        public event Action RollbackBackupOperation;
        public event Action CommitOperation;
        public event Func<string> GetFileToCheckOp;

        public abstract string GetTypeString();

        public void Backup()
        {
            BackupOperation?.Invoke();
        }

        public void Install()
        {
            InstallOperation?.Invoke();
        }

        public void Rollback()
        {
            RollbackBackupOperation?.Invoke();
        }

        public void Commit()
        {
            CommitOperation?.Invoke();
        }

        /// <summary>
        /// The path of the file the installer checks after the install, or null when none.
        /// </summary>
        public string GetFileToCheckPath()
        {
            return GetFileToCheckOp?.Invoke();
        }
    }
}
