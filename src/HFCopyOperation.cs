/*
 * Copies a signed update package into a destination folder as one step of a hotfix transaction,
 * with backup, install, rollback and commit handlers. The package path comes from the main module
 * of the parent process, with a "packedpath" setting as the fallback, and is discarded unless its
 * signature check passes. Construction checks that the source exists and compares file versions
 * unless that check is turned off. Only when a replacement is needed are the handlers attached to
 * the base class's operation events. Backup moves the current destination file to a name with a
 * per-instance GUID suffix, install copies the package over it, rollback moves the backup back,
 * and commit writes the destination path into an optional registry value, deletes the backup and
 * can delete other files in the destination folder tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HFCopyOperation.Properties;
using Microsoft.Win32;
using VBR.Infrastructure.SignatureChecker;

namespace HFCopyOperation
{
    /// <summary>
    /// Finds a process's parent by walking a Toolhelp process snapshot; GetHFPath uses it to locate
    /// the package that launched this process.
    /// </summary>
    public class ParentProcessWrp
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern SafeToolhelpHandle CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessId);

        [DllImport("kernel32.dll")]
        static extern bool Process32First(IntPtr hSnapshot, ref Processentry32 lppe);

        [DllImport("kernel32.dll")]
        static extern bool Process32Next(IntPtr hSnapshot, ref Processentry32 lppe);

        /// <summary>
        /// Returns the parent id recorded in the snapshot entry whose process id equals childPid,
        /// or 0 when the snapshot fails or no entry matches. The loop stops at the first match
        /// because result becomes non-zero, so later entries are not read.
        /// </summary>
        public static int GetParentProcessId(int childPid)
        {
            int result = 0;
            using (SafeToolhelpHandle handle = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0))
            {
                if (!handle.IsInvalid)
                {
                    Processentry32 entry = new Processentry32();
                    // The native enumeration functions require dwSize to hold the struct's size
                    // before the first call; without it Process32First fails and the method
                    // returns 0.
                    entry.dwSize = (uint)Marshal.SizeOf(typeof (Processentry32));
                    if (Process32First(handle.Handle, ref entry))
                    {
                        do
                        {
                            if (childPid == entry.th32ProcessID)
                            {
                                result = (int) entry.th32ParentProcessID;
                            }
                        }
                        while (result == 0 && Process32Next(handle.Handle, ref entry));
                    }
                    handle.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Snapshot flag that asks for the process list only.
        /// </summary>
        private static uint TH32CS_SNAPPROCESS = 0x00000002;
        /// <summary>
        /// Mirrors the native process entry that Process32First and Process32Next fill in; the
        /// fields must keep this order and these types so the marshaled layout matches, even though
        /// only the id fields are read.
        /// </summary>
        private struct Processentry32
        {
            public uint dwSize;
            private readonly uint cntUsage;
            public readonly uint th32ProcessID;
            private readonly IntPtr th32DefaultHeapID;
            private readonly uint th32ModuleID;
            private readonly uint cntThreads;
            public readonly uint th32ParentProcessID;
            private readonly int pcPriClassBase;
            private readonly uint dwFlags;
            /// <summary>
            /// The executable name is a fixed 260-character buffer held inline in the struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst =260)]
            private readonly string szExeFile;
        }
    };
}

namespace HotFix
{
    public class HfCopyOperation : HotFixOperation
    {
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool MoveFileExW(string strSrc, string strDst, uint flag);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string libraryName);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// Reading this retries GetHFPath once when the stored path is empty, and throws with the
        /// IDS_FAIL_GET_HF_PATH resource text if it is still empty, so a missing or rejected
        /// package surfaces here as an exception rather than as an empty path.
        /// </summary>
        public string SrcFilePath
        {
            get
            {
                // A null path is returned as is; only an empty string triggers the retry.
                if (sSrcFilePath!=null && sSrcFilePath.Length == 0)
                {
                    sSrcFilePath = GetHFPath();
                    if (sSrcFilePath.Length == 0)
                    {
                        WriteLine("Update package full path is empty.");
                        throw new Exception(Resources.IDS_FAIL_GET_HF_PATH);
                    }
                }
                return sSrcFilePath;
            }
        }

        /// <summary>
        /// Registry location (hive first, value name last, separated by backslashes) that receives
        /// DstFilePath at commit; when it is empty, no registry write happens.
        /// </summary>
        private readonly string sRegValue = string.Empty;

        public string DstFilePath
        {
            get { return sDstFilePath; }
        }

        private string sSrcFilePath;
        /// <summary>
        /// Full destination path; set only by constructors, and left null if a constructor returns
        /// before computing it.
        /// </summary>
        private readonly string sDstFilePath;
        /// <summary>
        /// Lazily created GUID suffix, shared by backup, rollback and cleanup so that all three
        /// address the same backup file.
        /// </summary>
        private string sStrSuffix;
        private bool bRemoveOldFiles;
        /// <summary>
        /// Full paths, separated by '|', that are kept back from old-file deletion.
        /// </summary>
        private string sRemoveExcludeFiles;
        /// <summary>
        /// List of files to delete, taken by MakeOldFilesArray during backup and consumed by
        /// DeleteOldFiles at commit.
        /// </summary>
        private List<string> lstOldFiles;

        /// <summary>
        /// The destination name is the package's own file name inside sDstFolder, and version
        /// checking is on. The delegates are stored before GetHFPath runs because it reads the
        /// "packedpath" setting through GetSetting, and Init logs through WriteLine.
        /// </summary>
        public HfCopyOperation(LoggerFunc logFunc, ProgressEventFunc progEventFunc, GetSettingFunc getSetting, string sDstFolder)
        {
            // For now we assume that the update file is the parent of the current process.
            GetSetting = getSetting;
            WriteLine = logFunc;
            status = progEventFunc;
            sSrcFilePath = GetHFPath();

            if (SrcFilePath.Length == 0)
                return;

            var srcFileInfo = new FileInfo(SrcFilePath);
            sDstFilePath = Path.Combine(sDstFolder, srcFileInfo.Name);

            Init(DstFilePath, false);
            bRemoveOldFiles = false;
        }

        /// <summary>
        /// Same as above, but bDoesNotCheckVersion set to true installs even when the destination
        /// has a newer version.
        /// </summary>
        public HfCopyOperation(LoggerFunc logFunc, ProgressEventFunc progEventFunc, GetSettingFunc getSetting, string sDstFolder, bool bDoesNotCheckVersion)
        {
            // For now we assume that the update file is the parent of the current process.
            GetSetting = getSetting;
            WriteLine = logFunc;
            status = progEventFunc;
            sSrcFilePath = GetHFPath();

            if (SrcFilePath.Length == 0)
                return;

            var srcFileInfo = new FileInfo(SrcFilePath);
            sDstFilePath = Path.Combine(sDstFolder, srcFileInfo.Name);

            Init(DstFilePath, bDoesNotCheckVersion);
            bRemoveOldFiles = false;
        }

        /// <summary>
        /// Adds a registry value that SetRegValue fills with the destination path at commit.
        /// </summary>
        public HfCopyOperation(LoggerFunc logFunc, ProgressEventFunc progEventFunc, GetSettingFunc getSetting, string sDstFolder, bool bDoesNotCheckVersion, string regValue)
        {
            GetSetting = getSetting;
            WriteLine = logFunc;
            status = progEventFunc;
            sSrcFilePath = GetHFPath();

            if (SrcFilePath.Length == 0)
                return;

            var srcFileInfo = new FileInfo(SrcFilePath);
            sDstFilePath = Path.Combine(sDstFolder, srcFileInfo.Name);

            Init(DstFilePath, bDoesNotCheckVersion);
            sRegValue = regValue;
            bRemoveOldFiles = false;
        }

        /// <summary>
        /// Uses sDstFileName as the destination name instead of the package name, so the copy can
        /// be renamed.
        /// </summary>
        public HfCopyOperation(LoggerFunc logFunc, ProgressEventFunc progEventFunc, GetSettingFunc getSetting, string sDstFolder, bool bDoesNotCheckVersion, string regValue, string sDstFileName)
        {
            GetSetting = getSetting;
            WriteLine = logFunc;
            status = progEventFunc;
            sSrcFilePath = GetHFPath();

            if (SrcFilePath.Length == 0)
                return;

            sDstFilePath = Path.Combine(sDstFolder, sDstFileName);

            Init(DstFilePath, bDoesNotCheckVersion);
            sRegValue = regValue;
            bRemoveOldFiles = false;
        }

        /// <summary>
        /// With bRemoveOldFiles, commit also deletes the other files under the destination folder;
        /// the exclusion list is empty, so only the destination file itself is spared.
        /// </summary>
        public HfCopyOperation(LoggerFunc logFunc, ProgressEventFunc progEventFunc, GetSettingFunc getSetting, string sDstFolder, bool bDoesNotCheckVersion, string regValue, string sDstFileName, bool bRemoveOldFiles)
        {
            GetSetting = getSetting;
            WriteLine = logFunc;
            status = progEventFunc;
            sSrcFilePath = GetHFPath();

            if (SrcFilePath.Length == 0)
                return;

            sDstFilePath = Path.Combine(sDstFolder, sDstFileName);

            Init(DstFilePath, bDoesNotCheckVersion);
            sRegValue = regValue;
            this.bRemoveOldFiles = bRemoveOldFiles;
            sRemoveExcludeFiles = string.Empty;
        }

        /// <summary>
        /// Same as above, with sRemoveExcludeFiles naming full paths, separated by '|', that
        /// survive the cleanup.
        /// </summary>
        public HfCopyOperation(LoggerFunc logFunc, ProgressEventFunc progEventFunc, GetSettingFunc getSetting, string sDstFolder,
            bool bDoesNotCheckVersion, string regValue, string sDstFileName, bool bRemoveOldFiles, string sRemoveExcludeFiles)
        {
            GetSetting = getSetting;
            WriteLine = logFunc;
            status = progEventFunc;
            sSrcFilePath = GetHFPath();

            if (SrcFilePath.Length == 0)
                return;

            sDstFilePath = Path.Combine(sDstFolder, sDstFileName);

            Init(DstFilePath, bDoesNotCheckVersion);
            sRegValue = regValue;
            this.bRemoveOldFiles = bRemoveOldFiles;
            this.sRemoveExcludeFiles = sRemoveExcludeFiles;
        }

        /// <summary>
        /// Validates the source and decides whether this operation does any work. A missing source
        /// throws FileNotFoundException; an empty destination path is only logged. The five
        /// handlers are attached only when the version check calls for a replacement or the check
        /// is turned off; otherwise the operation has no backup, install, rollback or commit work.
        /// </summary>
        void Init(string strDstFilePath, bool bDoesNotCheckVersion)
        {
            WriteLine("Creating HFCopy operation. Src='" + SrcFilePath + "', Dst='" + DstFilePath + "'.");
            if (!File.Exists(SrcFilePath))
            {
                FileInfo fileInfo = new FileInfo(SrcFilePath);
                string strMsg = string.Format("Source file '{0}' doesn't exist.", fileInfo.Name);
                WriteLine(strMsg);
                throw new FileNotFoundException(strMsg);
            }

            if (DstFilePath.Length == 0)
            {
                WriteLine("Information about destination file path does not exist.");
                return;
            }
            // The comparison runs and logs both versions even when bDoesNotCheckVersion already
            // forces the replacement.
            bool bupdateNeeded = IsFileNeedToBeReplaced();
            if (bDoesNotCheckVersion || bupdateNeeded)
            {
                WriteLine("Destination file will be replaced.");

                BackupOperation += BackupOldFile;
                InstallOperation += InstallNewFile;
                RollbackBackupOperation += RestoreOldFile;
                CommitOperation += CleanupBackup;
                GetFileToCheckOp += GetFileToCheck;
            }
        }

        /// <summary>
        /// Handed to the base class through GetFileToCheckOp; returns the destination path.
        /// </summary>
        public string GetFileToCheck()
        {
            return DstFilePath;
        }

        /// <summary>
        /// Example: destination C:\App\a.dll becomes C:\App\a.dll.&lt;guid&gt;. The GUID is
        /// generated on the first call and reused for the lifetime of the instance.
        /// </summary>
        string GetBackupFileName()
        {
            if (String.IsNullOrEmpty(sStrSuffix))
            {
                sStrSuffix = "." + Guid.NewGuid();
            }
            return DstFilePath + sStrSuffix;
        }

        /// <summary>
        /// Backup step. A stale backup is removed only when a destination file exists to take its
        /// place, so File.Move does not fail on an existing target. The old-file list is built
        /// before the move, so the backup created by the move is not in it. With no destination
        /// file nothing is moved, and rollback later finds no backup.
        /// </summary>
        void BackupOldFile()
        {
            if (status!=null)
                status(new ProgressEvent(string.Format(Resources.IDS_FMT_FILE_BACKUP, DstFilePath)));
            else
            {
                WriteLine("HfCopyOperation.BackupOldFile: status is null.");
            }

            if (File.Exists(GetBackupFileName()))
            {
                if (File.Exists(DstFilePath))
                {
                    File.Delete(GetBackupFileName());
                }
            }

            MakeOldFilesArray();

            if (File.Exists(DstFilePath))
            {
                File.Move(DstFilePath, GetBackupFileName());
            }
        }

        /// <summary>
        /// Lists every file under the destination folder, recursively, then drops the destination
        /// file and any path equal, ignoring case, to an exclusion entry. Entries must be full
        /// paths in the form Directory.GetFiles returns, since the comparison is exact apart from
        /// case. Example: with exclusions "C:\App\cfg.xml|C:\App\log.txt", the listed file
        /// C:\App\Cfg.xml is removed from the list and stays on disk.
        /// </summary>
        private void MakeOldFilesArray()
        {
            if (bRemoveOldFiles)
            {
                FileInfo installFileInfo = new FileInfo(DstFilePath);
                // On a first install the folder may not exist yet; then there are no old files.
                lstOldFiles = Directory.Exists(installFileInfo.DirectoryName)
                    ? Directory.GetFiles(installFileInfo.DirectoryName, "*", SearchOption.AllDirectories).ToList()
                    : new List<string>();
                var excludeFiles = sRemoveExcludeFiles.Split('|');
                for (int i = 0; i < lstOldFiles.Count; i++)
                {
                    bool bExcludeFile = false;
                    foreach (var excludeFile in excludeFiles)
                    {
                        if (lstOldFiles[i].Equals(excludeFile, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Stepping i back after RemoveAt makes the next element, which shifted
                            // into slot i, get checked instead of skipped.
                            lstOldFiles.RemoveAt(i);
                            i--;
                            bExcludeFile = true;
                            break;
                        }
                    }

                    // An excluded entry was already removed at this index, so the destination-file
                    // check is skipped for it.
                    if (!bExcludeFile && lstOldFiles[i].Equals(sDstFilePath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        lstOldFiles.RemoveAt(i);
                        i--;										
				    }
                }
            }
        }

        /// <summary>
        /// Install step. Any remaining destination file is deleted, then the folder is created (a
        /// no-op if it already exists) so that a first install into a new folder works, and the
        /// package is copied over with overwrite allowed.
        /// </summary>
        void InstallNewFile()
        {
            if (status != null)
                status(new ProgressEvent(string.Format(Resources.IDS_FMT_FILE_INSTALL, DstFilePath)));
            else
            {
                WriteLine("HfCopyOperation.InstallNewFile: status is null.");
            }

            if (File.Exists(DstFilePath))
            {
                File.Delete(DstFilePath);
            }

            WriteLine("HfCopyOperation.InstallNewFile: creating FileInfo object for '" + DstFilePath + "'.");
            FileInfo fileInfo = new FileInfo(DstFilePath);
            WriteLine("HfCopyOperation.InstallNewFile: creating DirectoryInfo object for '" + fileInfo.DirectoryName + "'.");
            if (fileInfo.DirectoryName != null)
            {
                var dir = new DirectoryInfo(fileInfo.DirectoryName);
                WriteLine("HfCopyOperation.InstallNewFile: creating '" + fileInfo.DirectoryName + "' folder.");
                dir.Create();
            }
            File.Copy(SrcFilePath, DstFilePath, true);
        }

        /// <summary>
        /// Commit step. The registry value is written first, then the backup is deleted. If
        /// deleting the backup is refused, the file is marked for deletion at the next restart and
        /// an OutOfOrder progress event is raised. Old files are removed last.
        /// </summary>
        void CleanupBackup()
        {
            SetRegValue();

            if (status != null)
                status(new ProgressEvent(string.Format(Resources.IDS_FMT_FILE_CLEANUP, DstFilePath)));
            else
            {
                WriteLine("HfCopyOperation.CleanupBackup: status is null.");
            }

            if (File.Exists(GetBackupFileName()))
            {
                try
                {
                    File.Delete(GetBackupFileName());
                }
                catch (UnauthorizedAccessException)
                {
                    WriteLine("Schedule deletion while reboot.");
                    // Flag 0x4 is MOVEFILE_DELAY_UNTIL_REBOOT; with a null destination, the file
                    // is deleted on restart rather than moved.
                    MoveFileExW(GetBackupFileName(), null, 0x00000004);
                    if (status != null)
                        status(new ProgressEvent(ProgressEvent.ProgressEventFlags.OutOfOrder));
                }


            }
            DeleteOldFiles();
        }

        /// <summary>
        /// Each file's attributes are reset to Normal so that read-only files can be deleted.
        /// Failures are logged and the loop moves on, so one locked file does not stop the rest.
        /// Afterwards, empty directories under the destination folder are pruned; the folder itself
        /// holds the new file and stays.
        /// </summary>
        void DeleteOldFiles()
        {
            if (bRemoveOldFiles)
            {
                WriteLine("Deleting old files...");

                foreach (var item in lstOldFiles)
                {
                    try
                    {
                        WriteLine($"    deleting '{item}'...");
                        File.SetAttributes(item, FileAttributes.Normal);
                        File.Delete(item);
                    }
                    catch (Exception ex)
                    {
                        WriteLine($"File couldn't be deleted: '{ex.Message}'...");
                    }
                }

                try
                {
                    var fileInfo = new FileInfo(DstFilePath);
                    WriteLine($"    clearing folder '{fileInfo.DirectoryName}'...");
                    DeleteDirIfEmpty(fileInfo.DirectoryName);
                }
                catch (Exception ex2)
                {
                    WriteLine($"File couldn't be deleted: '{ex2.Message}'...");
                }
            }
        }

        /// <summary>
        /// Removes empty directories bottom-up. Children are processed first, then the listing is
        /// taken again because subfolders may just have been deleted; a folder is removed only when
        /// it then has neither subfolders nor files.
        /// </summary>
        private void DeleteDirIfEmpty(string dir)
        {
            var dirs = Directory.GetDirectories(dir);
            if (dirs.Length > 0)
            {
                foreach (var innerDir in dirs)
                {
                    DeleteDirIfEmpty(innerDir);
                }
            }

            dirs = Directory.GetDirectories(dir);
            if (dirs.Length == 0)
            {
                var files = Directory.GetFiles(dir);
                if (files.Length==0)
                {
                    Directory.Delete(dir);
                }
            }
        }

        /// <summary>
        /// Rollback step. The installed file is deleted only when a backup exists to replace it, so
        /// if there was no previous file, the newly copied one stays. The backup is then moved back
        /// to the destination name.
        /// </summary>
        void RestoreOldFile()
        {
            if (status != null)
                status(new ProgressEvent(string.Format(Resources.IDS_FMT_FILE_RESTORE, DstFilePath)));
            else
            {
                WriteLine("HfCopyOperation.RestoreOldFile: status is null.");
            }

            if (File.Exists(DstFilePath))
            {
                if (File.Exists(GetBackupFileName()))
                {
                    File.Delete(DstFilePath);
                }
            }

            if (File.Exists(GetBackupFileName()))
            {
                File.Move(GetBackupFileName(), DstFilePath);
            }
        }

        bool IsFileNeedToBeReplaced()
        {
            bool bNeedsReplacement = false;
            var srcVersionInfo = FileVersionInfo.GetVersionInfo(SrcFilePath);

            FileVersionInfo existanceVersionInfo = null;
            try
            {
                // GetVersionInfo throws FileNotFoundException for a missing file; that case is a
                // first install and needs no version comparison.
                existanceVersionInfo = FileVersionInfo.GetVersionInfo(DstFilePath);
            }
            catch (FileNotFoundException)
            {
                bNeedsReplacement = true;
            }

            if (!bNeedsReplacement)
            {
                long srcVersion = srcVersionInfo.FilePrivatePart;
                srcVersion += ((long)srcVersionInfo.FileBuildPart) << 16;
                srcVersion += ((long)srcVersionInfo.FileMinorPart) << 32;
                srcVersion += ((long)srcVersionInfo.FileMajorPart) << 48;

                WriteLine($"{SrcFilePath}: FileVersion: {srcVersionInfo.FileVersion}");

                long existVersion = existanceVersionInfo.FilePrivatePart;
                existVersion += ((long)existanceVersionInfo.FileBuildPart) << 16;
                existVersion += ((long)existanceVersionInfo.FileMinorPart) << 32;
                existVersion += ((long)existanceVersionInfo.FileMajorPart) << 48;

                WriteLine($"{DstFilePath}: FileVersion: {existanceVersionInfo.FileVersion}");

                bNeedsReplacement = (existVersion <= srcVersion);
            }
            return bNeedsReplacement;
        }

        /// <summary>
        /// Resolves the package path from the parent process's main module. Any failure there falls
        /// back to the "packedpath" setting, and if that is empty too, the original exception is
        /// rethrown. The resulting path becomes an empty string unless the signature check accepts
        /// it, and callers treat an empty path as failure.
        /// </summary>
        private string GetHFPath()
        {
            string hFPath;
            try
            {
                // Enables the debug privilege so the parent process can be opened to read its main
                // module path, and revokes it again whether or not the lookup succeeds.
                Process.EnterDebugMode();
                try
                {
                    Process proc = Process.GetCurrentProcess();
                    var parentId = HFCopyOperation.ParentProcessWrp.GetParentProcessId(proc.Id);
                    hFPath = Process.GetProcessById(parentId).MainModule.FileName;
                }
                finally
                {
                    Process.LeaveDebugMode();
                }
            }
            catch (Exception)
            {
                hFPath = GetSetting("packedpath");
                if (hFPath.Length == 0)
                {
                    throw;
                }
            }

            if (!SignatureChecker.IsCylenoSignatureExistsAndCorrect(hFPath))
            {
                hFPath = string.Empty;
            }

            return hFPath;
        }

        /// <summary>
        /// A 64-bit process implies a 64-bit OS; a 32-bit process asks IsWow64Process whether it
        /// runs under emulation on a 64-bit system.
        /// </summary>
        public static bool Is64BitOs()
        {
            return IntPtr.Size == 8 || (IntPtr.Size == 4 && Is32BitProcessOn64BitProcessor());
        }

        /// <summary>
        /// Looks up IsWow64Process at run time, so the code still works where kernel32 does not
        /// export it; in that case it returns null.
        /// </summary>
        private static IsWow64ProcessDelegate GetIsWow64ProcessDelegate()
        {
            IntPtr handle = LoadLibrary("kernel32");

            if (IntPtr.Zero != handle)
            {
                IntPtr fnPtr = GetProcAddress(handle, "IsWow64Process");

                if (IntPtr.Zero != fnPtr)
                {
                    return (IsWow64ProcessDelegate)Marshal.GetDelegateForFunctionPointer(fnPtr, typeof(IsWow64ProcessDelegate));
                }
            }

            return null;
        }

        /// <summary>
        /// A missing export or a failed call both count as not running under WOW64, so the OS is
        /// then treated as 32-bit.
        /// </summary>
        private static bool Is32BitProcessOn64BitProcessor()
        {
            using (Process proc = Process.GetCurrentProcess())
            {
                // identifying windows 64-bit
                bool retVal;

                IsWow64ProcessDelegate fnDelegate = GetIsWow64ProcessDelegate();

                if (null == fnDelegate)
                {
                    retVal = false;
                }
                else
                {
                    if (!fnDelegate(proc.Handle, out retVal))
                    {
                        retVal = false;
                    }
                }
                return retVal;
            }
        }

        /// <summary>
        /// Writes DstFilePath as a string value. sRegValue needs at least five backslash-separated
        /// parts: the hive, at least three keys and the value name. Example:
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\A\B\Path" opens or creates SOFTWARE\A\B in the machine hive
        /// and sets Path. Shorter paths or an unknown hive name write nothing.
        /// </summary>
        void SetRegValue()
        {
            if (!string.IsNullOrEmpty(sRegValue))
            {
                string[] tokens = sRegValue.Split('\\');
                int length = tokens.Length;
                if (length > 4)
                {
                    var view = RegistryView.Default;
                    if (Is64BitOs())
                    {
                        // On a 64-bit OS the 64-bit view is used, so a 32-bit process writes to
                        // the native keys rather than the redirected ones.
                        view = RegistryView.Registry64;
                    }
                    RegistryKey root = null;
                    switch (tokens[0])
                    {
                        case "HKEY_LOCAL_MACHINE":
                            root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                            break;
                        case "HKEY_CURRENT_USER":
                            root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                            break;
                        case "HKEY_CLASSES_ROOT":
                            root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
                            break;
                        case "HKEY_USERS":
                            // HKEY_USERS uses the static key, not a view-specific base key.
                            root = Registry.Users;
                            break;
                        default:
                            break;
                    }

                    if (root != null)
                    {
                        // Walks every token between the hive and the value name. CreateSubKey
                        // opens each key or creates it if missing; each parent key is closed once
                        // its child is open, and the last key once the value is written.
                        var valueKey = new ArraySegment<string>(tokens, 1, tokens.Length - 2).Aggregate(root, (current, part) => { using (current) return current.CreateSubKey(part); });

                        using (valueKey)
                        {
                            // The value name is the last token.
                            valueKey.SetValue(tokens[length - 1], DstFilePath, RegistryValueKind.String);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the runtime type's full name, "HotFix.HfCopyOperation" for this class.
        /// </summary>
        public override string GetTypeString()
        {
            return GetType().ToString();
        }

        /// <summary>
        /// Signature of IsWow64Process, used to call it through the function pointer found at run
        /// time.
        /// </summary>
        private delegate bool IsWow64ProcessDelegate([In] IntPtr handle, [Out] out bool isWow64Process);
    }
}
