/*
 * Wait result codes. WaitTimeout has the same value as Win32ApiConstants.WAIT_TIMEOUT.
 */
namespace HwMgr
{
    public class WaitConstants
    {
        public const int WaitStatus0 = 0;
        public const int WaitStatus1 = 1;
        public const int WaitStatus2 = 2;
        public const int WaitTimeout = 0x00000102;
    }
}
