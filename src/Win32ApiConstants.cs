/*
 * Collects Win32 numeric values used for opening files, waiting and checking errors: CreateFile
 * access, share, creation and flag values, wait results and system error codes.
 */
using System;

namespace HwMgr
{
    public class Win32ApiConstants
    {
        public const int WAIT_STATUS_0 = 0;
        public const int WAIT_TIMEOUT = 0x00000102;
        /// <summary>
        /// As signed ints, WAIT_FAILED and Infinite are both -1, the same bits as the unsigned
        /// 0xFFFFFFFF that the Windows API uses.
        /// </summary>
        public const int WAIT_FAILED = -1;

        public const int ERROR_SEM_TIMEOUT = 0x79;

        public const int Infinite = -1;

        public const UInt32 FILE_FLAG_WRITE_THROUGH = 0x80000000;
        /// <summary>
        /// FILE_FLAG_OVERLAPPED opens a handle for asynchronous I/O, where a call that has not yet
        /// finished reports Error_Io_Pending.
        /// </summary>
        public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        public const UInt32 FILE_FLAG_NO_BUFFERING = 0x20000000;
        public const UInt32 FILE_FLAG_RANDOM_ACCESS = 0x10000000;
        public const UInt32 FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
        public const UInt32 FILE_FLAG_DELETE_ON_CLOSE = 0x04000000;
        public const UInt32 FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        public const UInt32 FILE_FLAG_POSIX_SEMANTICS = 0x01000000;
        public const UInt32 FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        public const UInt32 FILE_FLAG_OPEN_NO_RECALL = 0x00100000;
        public const UInt32 FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;

        public const UInt32 FILE_ATTRIBUTE_NORMAL = 0x00000080;

        public const int Error_Success = 0;
        public const int Error_File_Not_Found = 0x2;
        public const int Error_Bad_Command = 0x16;
        public const int Error_Gen_Failure = 0x1F;
        public const int Error_Operation_Aborted = 0x000003E3;
        public const int Error_Io_Incomplete = 0x000003E4;     
        public const int Error_Io_Pending = 0x3E5;
        public const int Error_Device_Not_Connected = 0x0000048F;

        public const UInt32 OPEN_EXISTING = 3;
        /// <summary>
        /// GENERIC_READ has the same value as FILE_FLAG_WRITE_THROUGH, but the two go into
        /// different CreateFile parameters: the access mode and the flags.
        /// </summary>
        public const UInt32 GENERIC_READ = 0x80000000;
        public const UInt32 GENERIC_WRITE = 0x40000000;
        public const UInt32 FILE_SHARE_READ = 0x00000001;
        public const UInt32 FILE_SHARE_WRITE = 0x00000002;
    }
}
