using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    [XmlType("OneShotSb2NonStd")]
    [SimulationType(typeof(RamAddress))]
    public class OneShotSb2NonStdAddress : Sb2NonStdAddress
    {
        // This class inherits from the Sb2NonStdAddress class.
        // It is essentially the same as the Sb2NonStd class, except
        // that it doesn't really write to the address. There is no
        // hardware frame for this address, only a software frame
        // for pacing. HardwareManager.SubAddress can only be
        // used with one-shot style addresses where every sub address
        // control sub address value maps to a unique instance of a one-shot 
        // address. To so do, the following changes are made to
        // the class:
        //      1. The value is set to the InitialValue on every update.
        //      2. A delay field is added and used.
        //
        // In summary, these special purpose one-shot style addresses
        // are inherited from Sb2NonStd to implement the method calls
        // that support sub addressing, then the value is set to the Initial
        // value in every method that writes.

        private double m_delay;


        /// <summary>
        /// Seconds to wait before every read or write; 0 or less means no wait.
        /// </summary>
        [XmlProperty("delay")]
        public double Delay
        {
            get
            {
                return (m_delay);
            }
            set
            {
                m_delay = value;
            }
        }

		 public OneShotSb2NonStdAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            m_delay = 0;
        }

        ///////////////////////////////////////////////
        // Virtual Functions
        // Write to the DAC.
        //
        protected override void vwrite(byte value)
        {
            if (0 < m_delay)
            {
                // The delay is added to the bus stream before the base access, so it paces the
                // access that follows.
                this.DoSbusDelay(m_delay, true);
            }
            // The update is called by vwrite().  Since we don't want to modify the
            // value parameter, calling vwrite() with the InitialValue will set
            // the shadow to the proper value.
            base.vwrite(value);

            return;
        }// protected override void vwrite(byte)

        protected override void vwrite(ushort value)
        {
            if (0 < m_delay)
            {
                this.DoSbusDelay(m_delay, true);
            }
            base.vwrite(value);

            return;
        }// protected override void vwrite(ushort)

        protected override void vwrite(uint value)
        {
            if (0 < m_delay)
            {
                this.DoSbusDelay(m_delay, true);
            }
            base.vwrite(value);

            return;
        }// protected override void vwrite()

        protected override void vwrite(ulong value)
        {
            if (0 < m_delay)
            {
                this.DoSbusDelay(m_delay, true);
            }
            // The update is called by vwrite().  Since we don't want to modify the
            // value parameter, calling vwrite() with the InitialValue will set
            // the shadow to the proper value.
            base.vwrite(value);

            return;
        }// protected override void vwrite()



        // Read from the DAC
        // Returns the same value written to the address
        protected override void vread(out byte rtrn)
        {

            if (0 < m_delay)
            {
                this.DoSbusDelay(m_delay, true);
            }
            // The read returns what the base class holds, which after any write is InitialValue.
            base.vread(out rtrn);

            return;
        }// protected override void vread(out )	

        protected override void vread(out ushort rtrn)
        {

            if (0 < m_delay)
            {
                this.DoSbusDelay(m_delay, true);
            }
            base.vread(out rtrn);

            return;
        }// protected override void vread(out ushort )	

        protected override void vread(out uint rtrn)
        {

            if (0 < m_delay)
            {
                this.DoSbusDelay(m_delay, true);
            }
            base.vread(out rtrn);

            return;
        }// protected override void vread(out uint )	

        protected override void vread(out ulong rtrn)
        {

            if (0 < m_delay)
            {
                this.DoSbusDelay(m_delay, true);
            }
            base.vread(out rtrn);

            return;
        }// protected override void vread(out ulong )	

        protected override void update(byte value)
        {
            // Every update stores InitialValue, cut to the update width, whatever the caller
            // wrote.
            base.update((byte)this.InitialValue);
        }// protected override void Update()
        
        protected override void update(ushort value)
        {
            base.update((ushort)this.InitialValue);
        }// protected override void Update()
        
        protected override void update(uint value)
        {
            base.update((uint)this.InitialValue);
        }// protected override void Update()

        protected override void update(ulong value)
        {
            
            base.update(this.InitialValue);
        }// protected override void Update()
     

        
    }
}
