using System;
using System.Linq;
using System.Threading;
using HwMgr.Devices;
using Agilent.Physics.Timing;
using HwMgr.Latches;
using Agilent.Physics.Logging;

namespace HwMgr.Addresses.Serial
{
    /// <summary>
    /// ADT7461 temperature reads through two secondary latches, one for control and one for
    /// reading, looked up by name on first use.
    /// </summary>
    [XmlType("MuxADT7461")]
    public class MuxADT7461Address : SerialAddress
    {
        int m_ReadReg;
        int m_MuxSelect;

        Latch m_CtrlLatch;
        Latch m_ReadLatch;

        uint m_ReadControlTemplate;
        uint m_WriteControlTemplate;

        public MuxADT7461Address (HardwareDevice devIn, EventWaitHandle abortHandle) : base (devIn, abortHandle)
        {
            this.WriteReg = 0;
        }

        public override uint Size
        {
            // The size is fixed at one byte, and setting it has no effect.
            get { return 1;}
            set {}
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

        [XmlProperty("writeregister")]
        public int WriteReg {get; set;}

        [XmlProperty("muxselect")]
        public int MuxSelect
        {
            get
            {
                return (m_MuxSelect);
            }
            set
            {
                m_MuxSelect = value;
            }
        }

        [XmlProperty("register")]
        public int ReadRegister
        {
            get
            {
                return (m_ReadReg);
            }
            set
            {
                m_ReadReg = value;
            }
        }

        public override void Init()
        {
            
            // Call the base class Initializer
            base.Init();

            m_CtrlLatch = null;
            m_ReadLatch = null;
            // A mux select of 0 means unset and becomes 5, the default mux position.
            if (m_MuxSelect == 0)
            {
                m_MuxSelect = 5;
            }

            // The Create the control word templates to be used when the 
            // control word needs to be formed
            // Form control words for reading and writing
            m_ReadControlTemplate = (uint)((m_MuxSelect << 17) + (1<<16) + (m_ReadReg << 8));
            m_WriteControlTemplate = (uint)((m_MuxSelect << 17) + (WriteReg << 8));

            return;

        }// public override Init()



        // Write to the DAC.
        //
        protected override void vwrite(byte value)
        {
			// A write through a read-only access is dropped without any error.
			if (this.Access == AccessType.ReadOnly)
				return;

            WriteControl(false, value);
            
            // Anything less than .7 msec hasn't been tested on 4 parallel sessions in 2007.11.08
            DoSbusDelay(0.001, true);
            
            return;
        }// protected override void vwrite(byte)

        protected override void vwrite(ushort value)
        {
            vwrite((byte)value);
            return;
        }// protected override void vwrite(ushort)

        protected override void vwrite(uint value)
        {
            vwrite((byte)value);
            return;
        }// protected override void vwrite()

        protected override void vwrite(ulong value)
        {
            vwrite((byte)value);
            return;
        }// protected override void vwrite()



        // Read from a Spie MUX. It should be feasible to provide a number of
        // read word functions and strike a common algorithm
        protected override void vread(out byte rtrn)
        {
            rtrn = 0;

            int numberOfReads = 1;
            // Register 1 is read twice and only the second value is kept.
            if (m_ReadReg == 1)
            {
                numberOfReads = 2;
            }
            for (int ii = 0; ii < numberOfReads; ii++)
            {
                WriteControl(true, 0);
                // Waits 100 ms between selecting the register and reading the result.
                DoSbusDelay (100e-3, true);
                rtrn = ReadReg();
            }

            // Return the MUX back to the default read value IF this is a
            // temperature-2 read command to tell the call the temp-sense chip
            // to go into a conversion mode.
            // Hack until the SA group assumes responsiblity for using their
            // HwMgr.Dll properly.
            if (m_ReadReg == 1 && m_MuxSelect != 5)
            {
                m_CtrlLatch.Set(5 << 17);
                DoSbusDelay(1e-3, true);
            }

            return;
        }// protected override void vread(out byte )	

        protected override void vread(out ushort rtrn)
        {
            byte u8;

            vread(out u8);

            rtrn = u8;

            return;
        }// protected override void vread(out ushort )	

        protected override void vread(out uint rtrn)
        {
            byte u8;

            vread(out u8);

            rtrn = u8;

            return;
        }// protected override void vread(out uint )	

        protected override void vread(out ulong rtrn)
        {
            byte u8;

            vread(out u8);

            rtrn = u8;

            return;
        }// protected override void vread(out ulong )	

        private void WriteControl(bool read, byte value)
        {

            uint controlWord;

            if (read)
            {
                controlWord = m_ReadControlTemplate;
            }
            else
            {
                // The write data byte takes the low 8 bits of the template.
                controlWord = m_WriteControlTemplate + value;        
            }


            if (m_CtrlLatch == null)
            {
                string latchName = "LO_DB TEMP_SENSOR_CTRL" + m_SerialDevice.ExtensionString;
                m_CtrlLatch = HardwareManager.Instance.GetLatch(latchName);
    
                // A missing latch is only traced; the Set call below then throws a null reference.
                if (m_CtrlLatch == null)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "MuxADT7461Address - Cannot find secondary latch: " + latchName);
                }
            }

            m_CtrlLatch.Set(controlWord);

            return;

        }// private void WriteControl(bool read)


        private byte ReadReg()
        {
            ushort temp = 0;

            DelayTimer readTimer = new DelayTimer();
            bool firstPass;

            if (m_ReadLatch == null)
            {
                string latchName = "LO_DB TEMP_SENSOR_READ" + m_SerialDevice.ExtensionString;
                m_ReadLatch = HardwareManager.Instance.GetLatch(latchName);
                if (m_ReadLatch == null)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "MuxADT7461Address - Cannot find secondary latch: " + latchName);
                }
            }

            // Polls for up to 2 s; a latch value above 255 means the result is not ready yet.
            readTimer.SetDelay(2.0);

            firstPass = false;
            do
            {
                if (readTimer.DelayDone())
                {
                    // Once the timer has run out, one more poll is made before the loop stops.
                    firstPass = true;
                }

                DoSbusDelay(1 * 1e-3, true);
                m_ReadLatch.Get(ref temp);

            } while ((temp > 255) && (!firstPass));

            if (temp > 255)
            {
                // Still not ready after the timeout is an exception, not a logged error.
                throw new System.Exception("MuxADT7461Address::ReadReg. ADT7461 Timeout");
            }


            return ((byte)temp);
        }

    }// public class MuxADT7461Address : SerialAddress
}
