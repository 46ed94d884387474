//-----------------------------------------------------------------------------
// EepromShadowLatch.cs
//  
//  This class is a EepromLatch with an optional shadow with in the HardwareManager
//  
//-----------------------------------------------------------------------------
using System;

using HwMgr.Addresses;
using HwMgr.Addresses.Eeprom;

namespace HwMgr.Latches
{
   /// <summary>
   /// Reads and writes EEPROM like its base class, but can also mirror a second EepromLatch, the
   /// shadow, which it finds by name through HardwareManager.
   /// </summary>
   public class EepromShadowLatch : EepromLatch
   {
      private EepromLatch m_ShadowedLatch;
      private System.String m_ShadowLatchName;

      public EepromShadowLatch(string nameIn, IEepromAddress[] addrIn, uint byteOffsetIn, uint byteCountIn, bool isHeaderIn, object lockIn )
         : base(nameIn, addrIn, byteOffsetIn, byteCountIn, isHeaderIn, lockIn)
      {
         m_ShadowedLatch = null;
      }

      public string ShadowName
      {
          get { return m_ShadowLatchName; }
          set { m_ShadowLatchName = value; }
      }

      public override bool Get(int byteCount, Byte[] trgtPtr, int startOffset = 0)
      {
         // The shadow serves the read only when the address status at startOffset differs from the
         // default EepromAddress.Status and a shadow latch can be bound; otherwise the base read
         // runs. Get returns true in every case without passing on the inner result.
         if (GetAddressStatus(startOffset) != default(EepromAddress.Status) && BindShadow())
         {
            m_ShadowedLatch.Get(byteCount, trgtPtr, startOffset);
         }
         else
         {
            base.Get(byteCount, trgtPtr, startOffset);
         }
         return true;
      }

      public override bool Set(int byteCount, Byte[] srcPtr, int startOffset = 0)
      {
         // The base write always runs first, and the shadow receives the same bytes only if it can
         // be bound.
         base.Set(byteCount, srcPtr, startOffset);
         if (BindShadow())
         {
            m_ShadowedLatch.Set(byteCount, srcPtr, startOffset);
         }
         return true;
      }

      protected bool BindShadow()
      {
         if (this.m_ShadowedLatch == null)
         {
            // The lookup name is ShadowName followed by the first address's ExtensionString, so a
            // name X with extension _2 gives X_2.
            String lName = m_ShadowLatchName + m_Addr[0].ExtensionString;
            LatchBase tLtch;

            tLtch = HardwareManager.Instance.GetEepromLatch(lName);
            // A latch that is not an EepromLatch counts as not found. A failed lookup leaves the
            // field null, so the lookup is repeated on the next call.
            this.m_ShadowedLatch = tLtch as EepromLatch;
         }
         return (this.m_ShadowedLatch != null);
      }
   }
}
