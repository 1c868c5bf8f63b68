/*
 * Owns a Toolhelp snapshot handle. Interop marshaling builds it through the private constructor,
 * zero and -1 count as invalid, and ReleaseHandle closes the handle with CloseHandle when it is
 * disposed or finalized.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace HFCopyOperation
{
    /// <summary>
    /// The snapshot handle that CreateToolhelp32Snapshot returns, released through CloseHandle.
    /// </summary>
    public sealed class SafeToolhelpHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private SafeToolhelpHandle() : base(true)
        {
        }

        public IntPtr Handle
        {
            get { return handle; }
        }

        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
