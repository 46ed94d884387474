/*
 * Exposes the Windows RtlMoveMemory routine from kernel32 as CopyMemory, which copies len bytes
 * from src to dest between raw pointers.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace HwMgr.Addresses.Serial {
    [SuppressUnmanagedCodeSecurity]
    public static class SpieDataHelper {

        #region "Public Methods"

        [DllImport ("kernel32.dll", EntryPoint = "RtlMoveMemory", SetLastError = false)]
        public static extern void CopyMemory ([In] IntPtr dest, [In] IntPtr src, [In] uint len);
        #endregion
    }
}
