using System;
using HwMgr.AddressHandles;
using HwMgr.Addresses.Eeprom;
using HwMgr.Latches;
using HwMgr.Addresses;


namespace HwMgr.Latches
{
    /// <summary>
    /// A latch over a run of EEPROM bytes that may span several address blocks, treated as one
    /// continuous range in array order.
    /// </summary>
    public class EepromLatch : LatchBase
    {
        /// <summary>
        /// Offset of the latch's first byte, counted from the start of the first block in m_Addr.
        /// </summary>
        protected uint m_ByteOffset;      // Address offset position of start of latch
        protected uint m_ByteCount;
        protected bool m_IsHeader;
        /// <summary>
        /// Absolute offset of the latch's last byte, inclusive, in the same combined range as
        /// m_ByteOffset.
        /// </summary>
        protected UInt32 m_LastEeByte;             // Ending address offset
        protected HwMgr.Addresses.Eeprom.IEepromAddress[] m_Addr;

        public enum BusType { SerialBus, PciBus, Usb };

        /// <summary>
        /// Ending address offset of the EEPROM latch.
        /// </summary>
        public uint LastEeByte
        {
            get { return m_LastEeByte; }
            set { m_LastEeByte = value; }
        }

        /// <summary>
        /// Offset position of an EEPROM latch located somewhere within an address. 
        /// </summary>
        public uint ByteOffset
        {
            get { return m_ByteOffset; }
            set { m_ByteOffset = value; }
        }


        public EepromLatch(string nameIn, IEepromAddress[] addrIn, UInt32 byteOffsetIn, UInt32 byteCountIn, bool isHeaderIn, object lockIn)
			: base(nameIn, lockIn)
        {
            m_ByteCount = byteCountIn;
            m_ByteOffset = byteOffsetIn;
            m_IsHeader = isHeaderIn;
            m_Addr = addrIn;
            m_LastEeByte = 0;
            // Adds up each block's zero-based MaxAddress; one is added per extra block below so
            // the total is the last combined offset. Example: two blocks with MaxAddress 255 give
            // 255 + 255 + 1 = 511.
            foreach (IEepromAddress addr in m_Addr)
            {
                m_LastEeByte += (uint)addr.MaxAddress;
            }
            m_LastEeByte += (uint) (m_Addr.Length - 1); // Eeprom max addresses are zero based.
            // A byte count of zero, or one that runs past the last block, leaves the latch
            // reaching to the end of the last block.
            if ((byteCountIn > 0) && (m_ByteOffset + byteCountIn - 1) <= m_LastEeByte) // Number of bytes are known.
            {
                // Example: offset 10 and count 4 give a last byte of 13.
                m_LastEeByte = (m_ByteOffset + byteCountIn - 1);
            }
        }

        public bool IsHeader
        {
            get { return m_IsHeader; }
        }

        /// <summary>
        /// Takes the digits after the last underscore in the name, so "X_3" gives 3; a name with no
        /// underscore gives 0, and a non-numeric suffix makes Convert throw.
        /// </summary>
        public virtual int Instance
        {
            get
            {
                int i = 0;
                int j = Name.LastIndexOf("_");
                if (j >= 0)
                {
                    i = Convert.ToInt32(Name.Substring(j + 1));
                }
                return i;
            }
        }

        /// <summary>
        /// Inclusive count from ByteOffset to LastEeByte. Example: 10 through 13 gives 4.
        /// </summary>
        public virtual int NumBytes
        {
            get
            {
                return (int)(m_LastEeByte - m_ByteOffset) + 1;
            }
        }

        public string AssemblyID { get; set; }

        /// <summary>
        /// Returns -1 when there is no first block; otherwise only the first block's slot is used.
        /// </summary>
        public int SlotValue()
        {
            if (m_Addr != null && m_Addr[0] != null)
            {
                return m_Addr[0].SlotValue;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads up to byteCount bytes starting startOffset bytes into the latch. Returns false and
        /// records the message when the read throws; a request past the end is cut short, not
        /// rejected.
        /// </summary>
        public virtual bool Get(int byteCount, byte[] trgtPtr, int startOffset = 0)
        {
            try
            {
                if (ResourceLock != null)
                {
                    lock (ResourceLock)
                    {
                        DoGet(byteCount, trgtPtr, startOffset);
                    }
                }
                else
                {
                    DoGet(byteCount, trgtPtr, startOffset);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes up to byteCount bytes from srcPtr, starting startOffset bytes into the latch,
        /// with the same clipping and error handling as Get.
        /// </summary>
        public virtual bool Set(int byteCount, byte[] srcPtr, int startOffset = 0)
        {
            try
            {
                if (ResourceLock != null)
                {
                    lock (ResourceLock)
                    {
                        DoSet(byteCount, srcPtr, startOffset);
                    }
                }
                else
                {
                    DoSet(byteCount, srcPtr, startOffset);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        public int Ctrl(int function = 0)
        {
            object data = null;
            return Ctrl(function, ref data);
        }

        /// <summary>
        /// Only the first block receives control calls. Exceptions are recorded and then rethrown,
        /// unlike Get and Set, which return false.
        /// </summary>
        public int Ctrl(int function, ref object data)
        {
            try
            {
                if (m_Addr != null && m_Addr[0] != null)
                {
                    return m_Addr[0].Ctrl(function, ref data);
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Maps the first block's bus type onto this class's own enum; with no first block the
        /// result is SerialBus.
        /// </summary>
        public virtual BusType GetBusType()
        {
            EepromAddress.BusType vAddrBusType = EepromAddress.BusType.SerialBus;
            if (m_Addr != null && m_Addr[0] != null)
            {
                vAddrBusType = m_Addr[0].AddressBusType;
            }
            switch (vAddrBusType)
            {
                case EepromAddress.BusType.SerialBus:
                    return EepromLatch.BusType.SerialBus;
                case EepromAddress.BusType.PciBus:
                    return EepromLatch.BusType.PciBus;
                case EepromAddress.BusType.Usb:
                    return EepromLatch.BusType.Usb;
                default:
                    // We'll default to SerialBus if BusType was not properly set.
                    return EepromLatch.BusType.SerialBus;
            }
        }

        /// <summary>
        /// Finds the block that holds the given latch-relative byte and returns that block's
        /// status. Example: with blocks of MaxAddress 255, latch byte 300 falls in block 1 at local
        /// offset 44.
        /// </summary>
        protected EepromAddress.Status GetAddressStatus(int offset = 0)
        {
            if (offset < 0)
                throw new ArgumentException("EepromLatch.getAddressStatus(): offset < 0");
            if ((offset + m_ByteOffset) > m_LastEeByte)
                throw new ArgumentException("EepromLatch::getAddressStatus(): offset beyond end of range");

            int eepromByteOffset = (int)(offset + m_ByteOffset);
            int addrIndex = 0;
            while (eepromByteOffset > m_Addr[addrIndex].MaxAddress)
            {
                // The + 1 turns the zero-based MaxAddress into the block's byte count.
                eepromByteOffset -= (m_Addr[addrIndex].MaxAddress + 1);
                addrIndex++;
            }
            return m_Addr[addrIndex].GetStatus();
        }

        /// <summary>
        /// Bytes from the latch are read into trgtPtr starting at index 0, split into one read per
        /// block.
        /// </summary>
        private void DoGet(int byteCount, byte[] trgtPtr, int startOffset)
        {
            int trgtPtrReadOffset = 0;

            // First, make sure we aren't reading beyond the latch's address resource
            if (startOffset < 0)
                startOffset = 0;

            // Based on the starting offset, calculate the adjusted starting point within the EEPROM, given all of the address ranges
            startOffset += (int)m_ByteOffset;

            // Don't read beyond the end
            if ((startOffset + byteCount - 1) > m_LastEeByte)
            {
                // Clips the count so it ends at LastEeByte. If the start is already past the end,
                // the count becomes zero or negative and the loop below does nothing.
                byteCount = (int)m_LastEeByte + 1 - startOffset;
            }

            if (m_Addr != null && m_Addr[0] != null)
            {
                int addrArrIdx = 0;
                int addrbytes = m_Addr[addrArrIdx].MaxAddress;

                // byteCount is signed since it can become negative; an unsigned count
                // would keep this while loop from ever ending.
                while (byteCount > 0)
                {
                    // Moves to the block that holds startOffset and makes startOffset local to
                    // that block.
                    while (startOffset > addrbytes)
                    {
                        // EEPROM addresses have a Max Address which is number of bytes - 1 or zero based.
                        // Therefore to get the new number of bytes to skip, we have to add
                        // The Max Address of the prior one, plus 1, then add the current Max Address.
                        addrArrIdx++;
                        startOffset -= (addrbytes + 1);
                        addrbytes = m_Addr[addrArrIdx].MaxAddress;
                    }
                    // Bytes left in the current block from startOffset, capped at what is still
                    // needed.
                    int m_Count = addrbytes - startOffset + 1;
                    if (m_Count > byteCount) 
                        m_Count = byteCount;

                    byte[] tempArray = new byte[m_Count];
                    // Copies the caller's bytes in first, so the read only replaces what the block
                    // returns.
                    Buffer.BlockCopy(trgtPtr, trgtPtrReadOffset, tempArray, 0, m_Count);
                    m_Addr[addrArrIdx].read(m_Count, tempArray, startOffset);
                    Buffer.BlockCopy(tempArray, 0, trgtPtr, trgtPtrReadOffset, m_Count);

                    byteCount = byteCount - m_Count;
                    trgtPtrReadOffset = trgtPtrReadOffset + m_Count;
                    // After a full block, startOffset goes past addrbytes, so the inner loop moves
                    // on to the next block.
                    startOffset = startOffset + m_Count;
                }
            }
        }

        /// <summary>
        /// Mirrors DoGet: srcPtr is consumed from index 0 and split into one write per block.
        /// </summary>
        private void DoSet(int byteCount, byte[] srcPtr, int startOffset)
        {
            int trgtPtrReadOffset = 0;

            // First, make sure we aren't writing beyond the latch's address resource
            if (startOffset < 0)
                startOffset = 0;

            // Based on the starting offset, calculate the adjusted starting point within the EEPROM, given all of the address ranges
            startOffset += (int)m_ByteOffset;

            // Don't write beyond the end
            if ((startOffset + byteCount - 1) > m_LastEeByte)
            {
                // Clips so the write never goes past LastEeByte; any bytes beyond that in srcPtr
                // are ignored.
                byteCount = (int)m_LastEeByte + 1 - startOffset;

            }
            // Works on a local copy of the array reference for the rest of the write.
            var tArr = m_Addr;
            if (tArr != null && tArr[0] != null)
            {
                int addrArrIdx = 0;
                int addrbytes = tArr[addrArrIdx].MaxAddress;

                while (byteCount > 0)
                {
                    while (startOffset > addrbytes)
                    {
                        // EEPROM addresses have a Max Address which is number of bytes - 1 or zero based.
                        // Therefore to get the new number of bytes to skip, we have to add
                        // The Max Address of the prior one, plus 1, then add the current Max Address.
                        addrArrIdx++;
                        startOffset -= (addrbytes + 1);
                        addrbytes = tArr[addrArrIdx].MaxAddress;
                    }
                    int m_Count = addrbytes - startOffset + 1;
                    if (m_Count > byteCount)
                        m_Count = byteCount;

                    byte[] tempArray = new byte[m_Count];
                    Buffer.BlockCopy(srcPtr, trgtPtrReadOffset, tempArray, 0, m_Count);
                    tArr[addrArrIdx].write(m_Count, tempArray, startOffset);

                    byteCount = byteCount - m_Count;
                    trgtPtrReadOffset = trgtPtrReadOffset + m_Count;
                    startOffset = startOffset + m_Count;
                }
            }
        }
    }

}
