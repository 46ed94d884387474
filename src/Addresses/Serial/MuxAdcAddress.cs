using System;
using System.Linq;
using System.Threading;
using HwMgr.Devices;
using HwMgr.Addresses;

namespace HwMgr.Addresses.Serial
{
    /// <summary>
    /// Base for mux-selected ADC reads: one packet sets the mux register, one pause, then one read
    /// packet.
    /// </summary>
    [SimulationType(typeof(RamAddress))]
    public abstract class MuxAdcAddress : SerialAddress
    {
        protected ushort m_DataStart;
        protected ushort m_DataWidth;
        protected ushort m_RegStart;
        protected ushort m_RegWidth;
        protected ushort m_RegClearMask;
        protected ushort m_RegSetMask;
        protected ushort m_PacketWidth;
        protected ushort m_Shift;
        protected ushort m_PauseCount;
        protected int m_ReturnDataIndex;

        protected ushort m_PacketShadow;
        protected ushort m_SetMask;
        ushort m_ClearMask;
        
        const int READ_PACKETS = 5;

        public MuxAdcAddress (HardwareDevice hdwIn, EventWaitHandle abortHandle) : base (hdwIn, abortHandle)
        {
            // Reply word 4 is the read packet after the 2 setup words, the mux word and the pause
            // word.
            m_ReturnDataIndex = 4;
        }

         // DefaultAccess conversions
        // This address supports Read and Write methods, but
        // converts them all to read-only.
        public override AccessType DefaultAccess
        {
            get
            {
                return (AccessType.ReadOnly);
            }
        }

        protected int m_RegNum = 0;
        [XmlProperty("register")]
        public int Register
        {
            get
            {
                return (m_RegNum);
            }
            set
            {
                m_RegNum = value;
            }
        }

        public override void Init()
        {
            base.Init();

            // The register field is not put into the shadow here; SetupMasksForData must be called
            // after Init or the register bits and the data mask stay unset.
            m_PacketShadow = (ushort)(this.InitialValue);
            
            m_DataStart = 0;
            m_DataWidth = 12;
            m_RegStart = 12;
            m_RegWidth = 4;
            // The register word is masked with ILB_MAX_PAUSE_COUNT.
            m_RegClearMask = ILB_MAX_PAUSE_COUNT;
            m_RegSetMask = 0x0;
            m_PacketWidth = 16;
            m_Shift = m_DataStart;
            m_PauseCount = 1;

        }// public override Init()

        protected void SetupMasksForData()
        {
            int ii = 0;
            m_SetMask = 0;
            for (; ii < m_DataWidth; ii++)
            {
                // This builds a mask of m_DataWidth ones: a width of 12 gives 0xFFF.
                m_SetMask = (ushort)((m_SetMask << 0x1) | 0x1);
            }

            m_ClearMask = (ushort) ~(m_SetMask << m_Shift);

            ii = 0;
            ushort regMask = 0;
            for (; ii < m_RegWidth; ii++)
            {
                regMask = (ushort)((regMask << 0x1) | 0x1);
            }

            // The register number is cut to m_RegWidth bits, so with width 4 a value of 17 becomes
            // 1.
            m_RegNum &= regMask;

            // Clear out the register bits and replace with the new register value
            // These bits are part of the packet that has to be sent for EVERY data transaction
            m_PacketShadow &= (ushort)~(regMask << m_RegStart);
            // With RegStart 12, register 3 sets bits 12-13, giving 0x3000.
            m_PacketShadow |= (ushort)(m_RegNum << m_RegStart);


            return;

        }// SetupMasksForData()


		


		// Read a word from DAC in various widths.
        protected override void vread(out byte rtrn)
        {
            ushort u16;
            
            // Read through blocking calls.
            vread(out u16);
            
            // Convert to correct type.
            rtrn = (byte)u16;

            return;

        }// protected override void vread(out byte)	

        protected override void vread(out uint rtrn)
        {
            ushort u16;
            
            // Read through blocking calls.
            vread(out u16);
            
            // Convert to correct type.
            rtrn = u16;

            return;

        }// protected override void vread(out uint)	

        protected override void vread(out ulong rtrn)
        {
            ushort u16;
            
            // Read through blocking calls.
            vread(out u16);
            
            // Convert to correct type.
            rtrn = u16;

            return;

        }// protected override void vread(out ulong)	

        protected override void vread(out ushort rtrn)
        {
            ushort[] IoBufr = new ushort[READ_PACKETS];

            using (SpieDataBuffer<WordPack> bufr = new SpieDataBuffer<WordPack>(READ_PACKETS))
            {
                // Construct the header
                SetupHeader(bufr, READ_PACKETS);

                // Construct the part of the transaction that sets the mux.
                SetupAddressAndDirection(bufr, m_PacketWidth, true, false);

                // Set the dac address
				
				if (Access == AccessType.WriteOnly || Access == AccessType.WriteRead)
				{
					// Writable access sends the last written shadow value instead of the register
					// packet.
					rtrn = this.Shadow.u16;
				}
				else
				{
                
				    rtrn = m_PacketShadow;
                    rtrn &= m_RegClearMask;
                    rtrn |= m_RegSetMask;
				}
                    
				
                bufr.data[0 + 2].dataVal = rtrn;

                // Growed out delay specified in ILB_MAX_PAUSE_COUNT increments
                bufr.data[1 + 2].cmdVal = 0x104f;
                bufr.data[1 + 2].dataVal = m_PauseCount;

                // Set the read enable, latch next address, packet width and sample on clock modes
                // And read the address that has been previously set.
                bufr.data[2 + 2].cmdVal = (ushort)((m_PacketWidth << 8) | 0x1B);
                if (SerialAddress.DataOrder.LsbFirst == Order)
                        bufr.data[2 + 2].cmdVal |= 0x20;

				if (Access == AccessType.WriteOnly || Access == AccessType.WriteRead)
				{
					rtrn = this.Shadow.u16;
				}
				else
				{

					rtrn = m_PacketShadow;
					rtrn &= m_RegClearMask;
					rtrn |= m_RegSetMask;
				}

				bufr.data[2 + 2].dataVal = rtrn;

                SetupBlockingIo();
                try
                {
                    BufferMgr.ReadWait(bufr, bufr.Size, IoBufr, (uint)(2*IoBufr.Length), BufferIoCtrl, InfiniteWait);
                }
                catch (Exception e)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("MuxAdcAddress.vRead, " + e.Message);
                }
            }

            rtrn = IoBufr[m_ReturnDataIndex];

            // Shift the data down to the MSB and mask-off extraneous bits if needed.
            rtrn >>= m_Shift;
            // Without SetupMasksForData m_SetMask is zero and every read returns 0.
            rtrn &= m_SetMask;

            return;

        }// protected override void vread(out ushort)	

		

        // We have no need to write to the mux/adc! Get out.
        //
		
        protected override void vwrite(byte value)
        {
            vwrite((ushort) value);
			return;
        }// protected override void vwrite(byte)

        protected override void vwrite(uint value)
        {
            vwrite((ushort) value);
			return;
        }// protected override void vwrite(uint)

        protected override void vwrite(ulong value)
        {
            vwrite((ushort) value);
			return;
        }// protected override void vwrite(ulong)

        /// <summary>
        /// Writes do nothing at any width.
        /// </summary>
        protected override void vwrite(ushort value)
        {
			return;
        }// protected override void vwrite(ushort)
	}
}
