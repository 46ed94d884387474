/*
 * A Latch with two extra calls, deferSet and ioInfo, each passing its arguments unchanged to the
 * latch's address handle (DeferWrite and AdrsInfo) and returning that result.
 */
using System;
using HwMgr.AddressHandles;
using System.Collections.Generic;
using HwMgr.Addresses;

namespace HwMgr.Latches
{
   public class ControlLatch : Latch
   {
      public ControlLatch(String lchName, AddressHandle aHandle, 
          object lockPtr = null, bool errRpt = true)
          : base(lchName, aHandle, lockPtr, errRpt)
      {
        
      }

      public int deferSet(ulong value, int pause, List<DataPacket> stream)
      {
        return m_AddrHandle.DeferWrite(value, pause, stream);
      }

      public int ioInfo(ulong value, int pause, out UInt32 width)
      {
        return m_AddrHandle.AdrsInfo(value, pause, out width);
      }
   }
}
