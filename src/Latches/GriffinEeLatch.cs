//-----------------------------------------------------------------------------
// GriffinEeLatch.cs
//  
//  This class is an EepromLatch that puts the RTCM select latch into a safe
//  state around every Eeprom read and write.
//  
//-----------------------------------------------------------------------------
using System;

using HwMgr.AddressHandles;
using HwMgr.Addresses;
using HwMgr.Addresses.Eeprom;

namespace HwMgr.Latches
{
   /// <summary>
   /// An EEPROM latch that moves the RTCM select latch into EEPROM access mode around every read
   /// and write, then returns it to real time control.
   /// </summary>
   public class GriffinEeLatch : EepromLatch
   {
      private const byte EepromReadWrite = 0;
      private const byte RealTimeControl = 1;
      private const byte SafeState = 3;

      private Latch m_RtcmLatch;
      private String m_RtcmLatchName;

      public GriffinEeLatch(string nameIn, IEepromAddress[] addrIn, uint byteOffsetIn, uint byteCountIn, bool isHeaderIn, object lockIn )
         : base(nameIn, addrIn, byteOffsetIn, byteCountIn, isHeaderIn, lockIn)
      {
          // Default latch name, used unless RtcmLatchName replaces it before the first access.
          m_RtcmLatchName = "LO_DB CTRL_RTCM_SELECT";

         m_RtcmLatch = null;
      }

      [XmlProperty( "RtcmLatchName" )]
      public string RtcmLatchName
      {
          get { return m_RtcmLatchName; }
          set { m_RtcmLatchName = value; }
      }

      public override bool Set(int byteCount, Byte[] srcPtr, int startOffset = 0)
      {
         // Set the RTCM to safe state before modifying Eeprom via serial
         SetRtcmLatchBeforeReadWrite();

         // The finally block restores real time mode even when the EEPROM access throws.
         try
         {
            base.Set(byteCount, srcPtr, startOffset);
         }
         finally
         {
            // After done modifying Eeprom, set RTCM back to Real Time (RT) mode
            SetRtcmLatchAfterReadWrite();
         }


         return true;
      }

      public override bool Get(int byteCount, Byte[] trgtPtr, int startOffset = 0)
      {
         // Set the RTCM to safe state before reading from Eeprom via serial
         SetRtcmLatchBeforeReadWrite();

         try
         {
            base.Get(byteCount, trgtPtr, startOffset);
         }
         finally
         {
            // After done reading from Eeprom, set RTCM back to Real Time (RT) mode
            SetRtcmLatchAfterReadWrite();
         }

         return true;
      }

      protected void SetRtcmLatchBeforeReadWrite()
      {
         // Bind the latch if this is the first time around
         if (null == this.m_RtcmLatch)
         {
            // The lookup is kept once it succeeds; while it is null, it is tried again on each
            // access.
            m_RtcmLatch = HardwareManager.Instance.GetLatch(m_RtcmLatchName + m_Addr[0].ExtensionString);
         }

         // If its there... set it to safe state before Reading/Writing from/to Eeprom
         if (null != m_RtcmLatch)
         {
            // Every mode change passes through SafeState first, never going directly from one
            // active mode to the other.
            m_RtcmLatch.Set(SafeState);
            m_RtcmLatch.Set(EepromReadWrite);
         }
      }

      protected void SetRtcmLatchAfterReadWrite()
      {
         // If we have a handle, set it back to Real Time mode when done with the Read/Write Transaction
         if (null != m_RtcmLatch)
         {
            m_RtcmLatch.Set(SafeState);
            m_RtcmLatch.Set(RealTimeControl);
         }
      }

   }
}
