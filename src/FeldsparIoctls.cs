/*
 * Holds Windows I/O control codes and one-byte command values for a driver interface. Each IOCTL
 * is built with the standard Windows CTL_CODE layout: the device type shifted to bit 16, the
 * required access to bit 14, a function number to bit 2, and the transfer method in the low two
 * bits. All of these are compile-time constants and carry no state.
 */
using System;
namespace HwMgr
{
    public class FeldsparIoctls
    {
        public const UInt32 FILE_DEVICE_UNKNOWN = 0x00000022;
        public const UInt32 METHOD_BUFFERED = 0;
        public const UInt32 METHOD_OUT_DIRECT = 2;

        /// <summary>
        /// These fill the two-bit required-access field. A code that asks for read access differs
        /// from the same function with write access only in bit 14 versus bit 15.
        /// </summary>
        public const UInt32 FILE_READ_DATA = (0x0001);    // file & pipe
        public const UInt32 FILE_WRITE_DATA = (0x0002);   // file & pipe

        /// <summary>
        /// The command values are single bytes, and the list jumps from 0x8 to 0x10 with nothing in
        /// between.
        /// </summary>
        public const byte feldsparWBDIFReceiverId = 0;
        public const byte feldsparWBDIFNopCommand = 0;
        public const byte feldsparWBDIFReadRegistersCommand = 0x1;
        public const byte feldsparWBDIFWriteRegistersCommand =0x2;
        public const byte feldsparWBDIFWaitCommand =            0x3;
        public const byte feldsparWBDIFReadDataCommand =        0x4;
        public const byte feldsparWBDIFSetVersion =             0x5;
        public const byte feldsparWBDIFWriteDataCommand =       0x6;
        public const byte feldsparWBDIFReadEepromCommand =      0x7;
        public const byte feldsparWBDIFWriteEepromCommand =     0x8; 
        public const byte feldsparWBDIFFlushDataCommand =       0x10;
        public const byte feldsparWBDIFDataAvailCommand =       0x11;

        /// <summary>
        /// Worked value: 0x22 &lt;&lt; 16 is 0x220000, 0xA01 &lt;&lt; 2 is 0x2804, write access 2
        /// &lt;&lt; 14 is 0x8000, and METHOD_BUFFERED adds nothing, giving 0x22A804.
        /// </summary>
        public const UInt32 FELDSPAR_WBDIF_IOCTL_RESET = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA01)<< 2) | ( METHOD_BUFFERED << 0) | (FILE_WRITE_DATA << 14));
        public const UInt32 FELDSPAR_WBDIF_IOCTL_START_LOAD = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA02)<< 2) | ( METHOD_BUFFERED << 0) | (FILE_READ_DATA << 14));
        public const UInt32 FELDSPAR_WBDIF_IOCTL_LOAD = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA03)<< 2) | ( METHOD_BUFFERED << 0) | (FILE_WRITE_DATA << 14));
        public const UInt32 FELDSPAR_WBDIF_IOCTL_END_LOAD = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA04)<< 2) | ( METHOD_BUFFERED << 0) | (FILE_WRITE_DATA << 14));
        public const UInt32 FELDSPAR_WBDIF_IOCTL_PING = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA05)<< 2) | ( METHOD_BUFFERED << 0) | (FILE_WRITE_DATA << 14));

        public const UInt32 FELDSPAR_WBDIF_IOCTL_BIND = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA06)<< 2) | (METHOD_BUFFERED << 0) | (FILE_WRITE_DATA << 14));
        public const UInt32 FELDSPAR_WBDIF_IOCTL_WAIT_FOR_IDLE = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA07)<< 2) | (METHOD_BUFFERED << 0) | (FILE_WRITE_DATA << 14));
        public const UInt32 FELDSPAR_WBDIF_IOCTL_SEND_IOB_MESSAGE = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA08)<< 2) | (METHOD_BUFFERED << 0) | (FILE_WRITE_DATA << 14));

        public const UInt32 FELDSPAR_WBDIF_IOCTL_GET_IOB_MESSAGE = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA09)<< 2) | (METHOD_BUFFERED << 0) | (FILE_READ_DATA << 14));
        public const UInt32 FELDSPAR_WBDIF_IOCTL_NUM_READ=((FILE_DEVICE_UNKNOWN << 16) | ((0xA0A)<< 2) | (METHOD_BUFFERED << 0) | (FILE_READ_DATA << 14));
        public const UInt32 FELDSPAR_WBDIF_IOCTL_GET_PATH = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA0B)<< 2) | (METHOD_BUFFERED << 0) | (FILE_READ_DATA << 14));
        /// <summary>
        /// Only this code uses METHOD_OUT_DIRECT, so the driver gets the output buffer directly
        /// rather than through a copied system buffer.
        /// </summary>
        public const UInt32 FELDSPAR_WBDIF_IOCTL_DMA = ((FILE_DEVICE_UNKNOWN << 16) | ((0xA0C)<< 2) | (METHOD_OUT_DIRECT << 0) | (FILE_READ_DATA << 14));
        public const UInt32 FeldsparIobReset=(1);
    }
}
