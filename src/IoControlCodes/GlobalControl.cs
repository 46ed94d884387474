// ------------------------------------------------------------------------------
//  GlobalControl.cs
//  
//  IO Control Constants distributed at the DLL level
//  
//  
//  Exposing various hardware access IOCTL commands interfacing
//
// ------------------------------------------------------------------------------
namespace HwMgr.IoControlCodes
{
   /// <summary>
   /// Control codes that are negotiated with the HwMgrDelegate object. These are common
   /// to many administrating HwMgrs.
   /// </summary>
    public class GlobalControl
    {
        ///All reads and writes of IO Reg Addresses are CRFS Type
        public const int IoRegisterCtrl        = 0x00;
        ///Control of serial Bus access type while stream active
        public const int CRFSSerialRegisterType = 0x1;  ///< Type of register read/write
        ///Control whether to start of stop the stream
        public const int CRFSSerialStreamState = 0x2;

        ///Get the value of the hardware shadow registers
        public const int GetShadowVal = 0x3;

        ///Get the value of the analog-to-digital converter without using RTRQ from the source synth controlled via serial.
        public const int DirectADCRead = 0x4;

        // -------------------- enhanced deferred write buffer ---------------------- //
        public const int IlbBufferEnable   = 0xD040001;          ///< Enables transfer to SdtSub
        /// <summary>
        /// The ILB codes share one prefix and differ only in the low bits: 1 enables, 2 disables, 3
        /// queries.
        /// </summary>
        public const int IlbBufferDisable  = 0xD040002;          ///< Disables transfer to SdtSub
        public const int IlbBufferQuery    = 0xD040003;          ///< Gets state of transfer

				// -------------------- notify MTCA handler that acquisition should be aborted ---------------------- //
				public const int AbortIoCtrl = (0x15BC << 16) + 1;
        // ------------------------------------------------------------------------------ //
        // ------------------------------------------------------------------------------ //
        // This functionality is implemented through the use of read/write to the IoControlCode
        // IO_Register_Ctrl. This is done to provide some ability to abort sweeps already in progress
        // that wish to terminate early. In the event that hardware can be clearly demonstrated to
        // improve the abort scenario, this could be replaced by an IO_Control_Code. The need for
        // a second thread is not really avoidable, except with very tricky thread culling to force 
        // updating before the sweep culls spin lock thread. In addition, there is no known way of
        // finding spinning threads in PHYSICS, so the thread can't be located regardless.
        public const int CRFSSerial8    = 0x00000000;           ///< Full setup available until effect
        /// <summary>
        /// These mode values start at zero and do not overlap the codes 0x0 to 0x4 above, because
        /// they are values written through IoRegisterCtrl, not control codes.
        /// </summary>
        public const int CRFSSerial16   = 0x00000001;           ///< Full setup available until effect
        public const int CRFSSerial32   = 0x00000002;           ///< Full setup available until effect
        public const int CRFSPresto     = 0x00000003;           ///< Not as predictable, use with care
        public const int CRFSPresto64   = 0x00000004;           ///< Not as predictable, use with care
    }

   /// <summary>
   /// Control codes for IDT carrier board temperature monitor and control
   /// </summary>
   public class Ad7417Control
   {
      /// <summary>
      /// Read the current temperature value of the board
      /// </summary>
      public const int TempValueCtrl        = 0x74170000;
      /// <summary>
      /// Write/Read the device configuration
      /// </summary>
      public const int ConfigCtrl           = 0x74170001;
      /// <summary>
      /// Write/Read thermal hysteresis high limit value 
      /// </summary>
      public const int ThystSetpointCtrl    = 0x74170002;
      /// <summary>
      /// Write/Read thermal overtemperature shutdown threshold high limit value 
      /// </summary>
      public const int TotiSetpointCtrl     = 0x74170003;
      /// <summary>
      /// Read the current value of the internal ADC's 10bit digital value
      /// </summary>
      public const int ADCvalueCtrl         = 0x74170004;
      /// <summary>
      /// Write additional configuration for the device
      /// </summary>
      public const int Config2Ctrl          = 0x74170005;
      
      /// <summary>
      /// Power Up PDB's in a "Safe" Manner
      /// </summary>
      public const int PowerUpInit          = 0x74170006;    
  }

   /// <summary>
   /// Single-byte operation codes: the high nibble groups them, 0x0 for timing, 0x1 for TMS
   /// transmit and 0x2 for buffer work.
   /// </summary>
   public class DeviceProgramControl
   {
      public const byte TimeToClocks = 0x01;
      public const byte TransmitTmsData = 0x11;
      public const byte TransmitTmsDataWait = 0x12;
      public const byte CalculateTmsBytes = 0x21;
      public const byte CalculateTdiBytes = 0x22;
      public const byte CalculateIoBytes = 0x23;
      public const byte AllocateIoBuffer = 0x24;
      public const byte BufferTmsData = 0x25;
      public const byte BufferTdiData = 0x26;
      public const byte BufferWriteData = 0x27;
      public const byte WriteBuffer = 0x28;
      public const byte FreeBuffer = 0x29;
   }

}
