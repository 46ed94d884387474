using System;

namespace HwMgr
{
    public class DeviceDriverControlCodes
    {
        public const UInt32 SpieID = 2252856;
        public const UInt32 SpieLSRQSet = 0x22A010;  //  2269200;
        public const UInt32 SpieLSRQWait = 2252815;

        public const UInt32 Agilent_Pci_Ioctrl_Interrupt_Signal = 2252820;   // used by AgtIo, AgtMsg addresses
        public const UInt32 Agilent_Pci_Ioctrl_WBDIF_Bind = 2271256;         // used by AgtIo, AgtMsg addresses 
        public const UInt32 Agilent_Pci_Ioctrl_Clear_Interrupts = 2252824;   // not used
        public const UInt32 Agilent_Pci_Ioctrl_Dma_Channel = 0x22A018;          //  2269208; // used by AgtDma address
        
        /// <summary>
        /// Decimal form of FeldsparIoctls.FELDSPAR_WBDIF_IOCTL_GET_IOB_MESSAGE (0x226824). The next
        /// line is NUM_READ (0x226828). Keep the two in step.
        /// </summary>
        public const UInt32 Feldspar_Wbdif_Ioctrl_Get_Iob_Message = 2254884; // used by Rc4, Rc8 addresses
        public const UInt32 Feldspar_Wbdif_Ioctrl_Num_Read = 2254888; // used by Rc4, Rc8 addresses
    }
}
