using System.Collections.Generic;

namespace HwMgr.Devices
{
    /// <summary>
    /// The serial (ILB) side of a PCI-to-ILB bridge card, the extension of its PCI device. Its
    /// registers sit in the card's memory region at their ILB address: 8- and 16-bit registers and
    /// 16- and 64-bit "Presto" transfers. In simulation the values are kept by ILB address.
    /// </summary>
    public class CrfsSerialDevice : HardwareDevice
    {
        private readonly PciDevice m_Bridge;
        private readonly Dictionary<uint, ulong> m_SimulatedValues = new Dictionary<uint, ulong>();

        public CrfsSerialDevice(PciDevice bridge)
            : base(bridge.Name, bridge.AssemblyId)
        {
            m_Bridge = bridge;
        }

        /// <summary>
        /// In simulation value gets what was written at the address; before any write it keeps
        /// what it was handed.
        /// </summary>
        public void readRegister(uint ilbAddress, ref byte value)
        {
            if (!Simulated)
            {
                value = m_Bridge.MemReadByte((int)ilbAddress);
            }
            else if (m_SimulatedValues.ContainsKey(ilbAddress))
            {
                value = (byte)m_SimulatedValues[ilbAddress];
            }
        }

        /// <summary>
        /// In simulation value gets what was written at the address; before any write it keeps
        /// what it was handed.
        /// </summary>
        public void readRegister(uint ilbAddress, ref ushort value)
        {
            if (!Simulated)
            {
                value = (ushort)m_Bridge.MemReadShort((int)ilbAddress);
            }
            else if (m_SimulatedValues.ContainsKey(ilbAddress))
            {
                value = (ushort)m_SimulatedValues[ilbAddress];
            }
        }

        public void writeRegister(uint ilbAddress, byte value)
        {
            if (Simulated)
            {
                m_SimulatedValues[ilbAddress] = value;
            }
            else
            {
                m_Bridge.MemWriteByte(value, (int)ilbAddress);
            }
        }

        public void writeRegister(uint ilbAddress, ushort value)
        {
            if (Simulated)
            {
                m_SimulatedValues[ilbAddress] = value;
            }
            else
            {
                m_Bridge.MemWriteShort(value, (int)ilbAddress);
            }
        }

        public uint readPresto(uint ilbAddress)
        {
            if (Simulated)
            {
                return (uint)SimulatedValue(ilbAddress);
            }
            return (uint)m_Bridge.MemReadInt((int)ilbAddress);
        }

        public void writePresto(uint ilbAddress, ushort value)
        {
            if (Simulated)
            {
                m_SimulatedValues[ilbAddress] = value;
            }
            else
            {
                m_Bridge.MemWriteShort(value, (int)ilbAddress);
            }
        }

        public ulong readPresto64(uint ilbAddress)
        {
            if (Simulated)
            {
                return SimulatedValue(ilbAddress);
            }
            return (ulong)m_Bridge.MemReadLong((int)ilbAddress);
        }

        public void writePresto64(uint ilbAddress, ulong value)
        {
            if (Simulated)
            {
                m_SimulatedValues[ilbAddress] = value;
            }
            else
            {
                m_Bridge.MemWriteLong(value, (int)ilbAddress);
            }
        }

        /// <summary>
        /// The last value written at the address, 0 before any write.
        /// </summary>
        private ulong SimulatedValue(uint ilbAddress)
        {
            ulong value;
            m_SimulatedValues.TryGetValue(ilbAddress, out value);
            return value;
        }
    }
}
