/*
 * Represents a device on a serial bus by its bus, serial address and subaddress. It forwards I/O
 * control calls to the bus and rebuilds ExtensionString whenever SubAddress is set. DoSbusDelay
 * turns a pause value into a sequence of WordPack packets and sends them to the bus in one control
 * call.
 */
using System.CodeDom.Compiler;
using System;
using System.Collections.Generic;
using HwMgr.Addresses;
using System.Runtime.InteropServices;
using HwMgr.Addresses.Pci;
using HwMgr.Addresses.Serial;


namespace HwMgr.Devices
{
    public class SerialDevice : HardwareDevice
    {
        private int m_SerialAddress;
        private int m_SubAddress;
        private SerialBusDevice m_Bus;
        private string m_ExtensionString;


        public SerialDevice(string nameIn, SerialBusDevice busIn, int serialAddressIn, string optExtenString = "")
            : base(nameIn, "unknown")
        {
            m_Bus = busIn;
            m_SerialAddress = serialAddressIn;
            // ExtensionString starts as the optional string passed in here and is replaced when
            // SubAddress is set.
            m_ExtensionString = optExtenString;
        }

        public int SubAddress
        {
            get { return m_SubAddress; }
            set
            {
                m_SubAddress = value;
                // For example, bus instance 1, serial address 5 and subaddress 3 give "_1053". The
                // d1 and d2 formats set only a minimum digit count, so larger numbers produce a
                // longer string.
                m_ExtensionString = String.Format("_{0:d1}{1:d2}{2:d1}",
                    m_Bus.Instance, m_SerialAddress, m_SubAddress);
            }
        }

        public SerialAddressBufferMgr SerialBufferManager { get { return m_Bus.SerialBufferManager; } }

        public int DeviceAddress
        {
            // Recomputed on every access from the current serial address and subaddress.
            get { return SerialAddress.SerialBusAddress(m_SerialAddress, m_SubAddress); }
        }

        public byte VirtualMemID { get; set; }

        public string VirtualHeader { get; set; }

        public override string ExtensionString { get { return m_ExtensionString; } }

        public SerialBusDevice SerialBus { get { return m_Bus; } }

        public bool DeviceIoControl(uint cmd, object inBuffer, uint inSize)
        {
            // This overload passes no output buffer, with size 0.
            return m_Bus.DeviceIoControl(cmd, inBuffer, inSize, null, 0);
        }

        public bool DeviceIoControl(uint cmd, object inBuffer, uint inSize, object outBuffer, uint outSize)
        {
            return m_Bus.DeviceIoControl(cmd, inBuffer, inSize, outBuffer, outSize);
        }

        public void SetVirtualInformation(Dictionary<int, Tuple<byte, string>> simulatedInfo)
        {
            // The lookup uses the current SubAddress, so SubAddress must be set before this call.
            // An unknown subaddress gets MemID 15 and an empty header.
            if (simulatedInfo.ContainsKey(m_SubAddress))
            {
                VirtualMemID = simulatedInfo[m_SubAddress].Item1;
                VirtualHeader = simulatedInfo[m_SubAddress].Item2;
            }
            else
            {
                VirtualMemID = 15;
                VirtualHeader = string.Empty;
            }
        }

        #region SPIE SBUS multi packet methods

        /// <summary>
        /// Splits the 32-bit pause into a high 16-bit count of full 0xFFFF pause packets and a low
        /// 16-bit remainder packet, after one leading packet. For example, 0x00020010 gives
        /// loopCount 2 and remainder 0x10, which makes 4 packets. A pause of 0x30000 also makes 4
        /// packets, with no remainder packet. A pause of 0 sends only the leading packet.
        /// </summary>
        public void DoSbusDelay(uint pause, uint devSpeed)
        {
            ushort loopCount = (ushort)(pause >> 16);
            ushort remainder = (ushort)pause;
            int totalPackets = 1 + loopCount;
            if (remainder != 0)
            {
                ++totalPackets;
            }
            int packetCount = 0;

            // packetCount in the header must match the number of entries filled below. Disposal
            // happens after the control call returns.
            using (var spieData = new SpieDataBuffer<WordPack>(totalPackets))
            {
                spieData.head.packetCount = totalPackets;
                spieData.head.packetSize = Marshal.SizeOf(typeof(WordPack));
                spieData.head.useDTL = false;
                spieData.head.useDSCKL = false;
                spieData.head.baudRate = devSpeed;

                spieData.data[packetCount].cmdVal = 0x080E;
                spieData.data[packetCount].dataVal = 0;

                for (int loopPauses = 0; loopPauses < loopCount; ++loopPauses)
                {
                    ++packetCount;

                    spieData.data[packetCount].cmdVal = 0x104F;
                    spieData.data[packetCount].dataVal = 0xFFFF;
                }

                if (remainder != 0)
                {
                    ++packetCount;

                    spieData.data[packetCount].cmdVal = 0x104F;
                    spieData.data[packetCount].dataVal = remainder;
                }

                // The bus result is discarded, so a failed control call is not reported to the
                // caller.
                DeviceIoControl(0x22A004u, spieData, spieData.Size);
            }
        }

        #endregion // SPIE SBUS multi packet methods

    }
}
